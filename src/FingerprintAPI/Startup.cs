/*
 * Wires the web host. The constructor hands the static ConfigurationRoot to WebApiBase.
 * ConfigureServices copies the base class's registrations and adds the TimeCard10 client, an
 * optional door opener client, token validation, CORS, controllers with Newtonsoft JSON, and
 * Swagger generation. Configure builds the pipeline with Swagger UI, CORS, routing, header
 * rewriting and controller endpoints. ConfigurationRoot must be assigned before the host creates
 * Startup, because the constructor reads it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using BrataBex.FingerprintAPI.Security;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.IO.Compression;
using Microsoft.OpenApi.Models;
using TimeCard10Lib;
using Newtonsoft.Json.Converters;
using DoorOpenerLib;
using Serilog;
using System.Reflection;
using System.IO;

namespace BrataBex.FingerprintAPI
{
    public class Startup : WebApiBase
    {
        public const string CorsPolicyName = "BrataBex.FingerprintAPI";
        public const string ProjectDescription = "Fingerprint REST API";

        public static IConfigurationRoot ConfigurationRoot { get; set; }

        public Startup()
        {
            // Stores the configuration and registers it in m_serviceCollection, which
            // ConfigureServices later copies into the host's container.
            Startup<Startup>(ConfigurationRoot);
        }

        /// <summary>
        /// Returns the raw string. When the value is required, a missing, empty or whitespace value
        /// throws an exception that names the key.
        /// </summary>
        string GetSettingValueAsString(string key, bool required = true)
        {
            var value = Configuration.GetValue<string>(key);
            if (required && String.IsNullOrWhiteSpace(value))
                throw new Exception("Missing required parameter " + key);
            return value;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Brings in the IConfiguration singleton that WebApiBase registered during
            // construction.
            foreach (var service in m_serviceCollection)
                services.Add(service);

            TimeCard10API tcService;

            // TimeCard10 settings are mandatory: any missing value or a malformed BaseUrl logs a
            // hint and stops startup.
            try
            {
                var apiUrl = GetSettingValueAsString("WebApi:TimeCard10:BaseUrl");
                var username = GetSettingValueAsString("WebApi:TimeCard10:Username");
                var password = GetSettingValueAsString("WebApi:TimeCard10:Password");
                tcService = new(new Uri(apiUrl),
                           username,
                           password);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Error creating timecard 10 Api. Please verify your settings.");
                throw ex;
            }

            // The door opener is optional. If any of its three settings is missing or the client
            // cannot be built, the exception is swallowed, nothing is registered for it, and
            // startup continues.
            try
            {
                var doorOpenerApiUrl = GetSettingValueAsString("WebApi:DoorOpener:BaseUrl");
                var doorOpenerUsername = GetSettingValueAsString("WebApi:DoorOpener:Username");
                var doorOpenerPassword = GetSettingValueAsString("WebApi:DoorOpener:Password");
                var doorOpenerService = new Interface(new Uri(doorOpenerApiUrl), doorOpenerUsername, doorOpenerPassword);
                services.AddSingleton(doorOpenerService);
            }
            catch    
            {
                Log.Information("Door Opener Api has not been fully configured.");
            }

            services.AddSingleton(Log.Logger)
                .AddSingleton<ISimpleTokenKeyValidation>(new SimpleTokenKeyValidation(Configuration))
                .AddSingleton(tcService)
                .AddMemoryCache()
                .AddHttpClient()
                .AddCors(o => o.AddPolicy(CorsPolicyName, builder =>
                {
                    // Allows any origin, header and method, and exposes all response headers to
                    // browsers.
                    builder.AllowAnyOrigin()
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .WithExposedHeaders("*");
                }))
                .AddControllers()
                .AddControllersAsServices()
                .AddNewtonsoftJson(options =>
                {
                    // Enums are written and read as their names, so RequestResult values in error
                    // bodies appear as text.
                    options.SerializerSettings.Converters.Add(new StringEnumConverter());
                });

            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = ProjectDescription });
                c.DocumentFilter<BasePathFilter>();
                c.OperationFilter<AuthFilter>();
                c.OperationFilter<AuthFilterOpt>();
                c.OperationFilter<SimpleTokenFilter>();
                c.OperationFilter<FileUploadOperation>();
                // Loads WebApi.xml from the directory of the executing assembly so that Swagger
                // shows the XML doc comments.
                var filePath = Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "WebApi.xml");
                c.IncludeXmlComments(filePath);
                c.CustomSchemaIds(x => x.Name);
            });

            services.AddSwaggerGenNewtonsoftSupport();
        }

        /// <summary>
        /// Configure request pipeline
        /// </summary>
        /// <param name="app"></param>
        /// <param name="applicationLifetime"></param>
        public void Configure(IApplicationBuilder app, IHostApplicationLifetime applicationLifetime)
        {
            // Normalises the optional swagger:path setting. For example, "/api/" becomes "api" and
            // then "/api", so the UI fetches /api/swagger/v1/swagger.json, while an empty setting
            // leaves it at /swagger/v1/swagger.json.
            var swaggerPath = ConfigurationRoot.GetValue<string>("swagger:path", "").TrimStart('/').TrimEnd('/');
            if (!String.IsNullOrWhiteSpace(swaggerPath))
                swaggerPath = '/' + swaggerPath;

            app.UseSwagger(c =>
            {
                c.RouteTemplate = "swagger/{documentName}/swagger.json";
            });

            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint(swaggerPath + "/swagger/v1/swagger.json", ProjectDescription);
                c.RoutePrefix = "swagger";
            });

            app.UseExceptionHandler("/error")
                .UseCors(CorsPolicyName)
                .UseRouting()
                .Use((httpContext, next) =>
                {
                    // Runs after routing and before the endpoints. It copies X-Authorization into
                    // the standard Authorization header and adds the Bearer prefix when it is
                    // absent, so "abc" becomes "Bearer abc" and "Bearer abc" is kept as is.
                    if (httpContext.Request.Headers["X-Authorization"].Any())
                    {
                        var token = httpContext.Request.Headers["X-Authorization"].ToString();
                        if(!token.StartsWith("Bearer"))
                            token = "Bearer " + token;
                        httpContext.Request.Headers["Authorization"] = token;
                    }
                    return next();
                })
                .UseEndpoints(endpoints =>
                {
                    endpoints.MapControllers();
                })
                .UseCors(CorsPolicyName);

            Log.Information("Application started.");
        }
    }
}
