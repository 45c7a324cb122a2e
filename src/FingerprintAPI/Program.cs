/*
 * Builds the web host. Optional appsettings.json, overlaid by command-line arguments, is stored in
 * the static Startup.ConfigurationRoot before the host exists. A console Serilog logger is set,
 * and the Port of the WebApi section decides which port, on all interfaces, the Startup-configured
 * server listens on.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using BrataBex.FingerprintAPI.Models;
using Serilog;

namespace BrataBex.FingerprintAPI
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Added after the JSON file, so command-line values override the file's values for the
            // same key.
            Startup.ConfigurationRoot = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", optional: true)
                .AddCommandLine(args)
                .Build();
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            var config = Startup.ConfigurationRoot.GetSection("WebApi").Get<APIConfiguration>();

            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>()
                        .UseUrls($"http://*:{config.Port}");
                });
        }
    }
}
