/*
 * Base for Startup that builds or accepts an IConfiguration and registers it as a singleton in its
 * own ServiceCollection, which the derived class later copies into the host container. It also
 * exposes a Disconnected event that OnDisconnected raises.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace BrataBex.FingerprintAPI
{
    public class WebApiBase
    {
        protected LoggerFactory m_loggerFactory = new LoggerFactory();
        protected ServiceCollection m_serviceCollection = new ServiceCollection();
        public event EventHandler<EventArgs> Disconnected;
        protected IConfiguration m_configuration;

        protected IConfiguration Configuration => m_configuration;

        protected ILogger<WebApiBase> m_logger;
        protected ILogger<WebApiBase> Logger
        {
            get => m_logger;
            set => m_logger = value;
        }
        
        /// <summary>
        /// Both overloads set up configuration first and then call StartupInternal, which always
        /// returns true.
        /// </summary>
        public bool Startup<ActualType>(string[] args)
        {
            InitConfiguration(args);
            return StartupInternal<ActualType>();
        }

        public bool Startup<ActualType>(IConfiguration configuration)
        {
            InitConfiguration(configuration);
            return StartupInternal<ActualType>();
        }

        private bool StartupInternal<ActualType>()
        {
            return true;
        }


        protected virtual void OnDisconnected()
        {
            Logger.LogError("NATS disconnected");
            // The null-conditional invoke means raising the event with no subscribers does
            // nothing.
            this.Disconnected?.Invoke(this, new EventArgs());
        }

        protected void InitConfiguration(string[] args)
        {
            // Command-line values are added after the optional appsettings.json, so they override
            // file values with the same key, and a missing file is not an error.
            var builder = new ConfigurationBuilder()
                      .AddJsonFile("appsettings.json", optional: true)
                      .AddCommandLine(args);

            m_configuration = builder.Build();
            m_serviceCollection.AddSingleton(m_configuration);
        }

        protected void InitConfiguration(IConfiguration configuration)
        {
            m_configuration = configuration;
            m_serviceCollection.AddSingleton(m_configuration);
        }
    }
}
