/*
 * Keeps one engine in line with the host's XML configuration. Configure parses the XML using a
 * parser and host information resolved from the container, replaces any running engine with a
 * newly resolved one and configures it. Start and Stop then pass through to that engine, and Start
 * has nothing to run until Configure has succeeded.
 */
using System;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Microsoft.Practices.Unity;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// The <see cref="ILogHost"/> implementation that runs under EC2Config.
    /// </summary>
    public class Host : ILogHost
    {
        public Host(IUnityContainer container, ILogger logger)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            Container = container;
            Logger = logger;
        }

        protected ILogger Logger { get; private set; }

        protected IUnityContainer Container { get; private set; }

        protected ICloudWatchConfiguration Configuration { get; private set; }

        protected IEngine Engine { get; private set; }

        /// <summary>
        /// Configures the host with the xml configuration passed from the EC2Config.
        /// </summary>
        /// <param name="configuration">The configuration xml.</param>
        public void Configure(string configuration)
        {
            var configParser = Container.Resolve<IHostConfiguration>();
            var hostInformation = Container.Resolve<IHostInformation>();

            // If parsing throws, the exception leaves Configure before the old engine is touched,
            // so that engine keeps running.
            Configuration = configParser.ParseHostConfiguration(configuration, hostInformation);

            if (Engine != null)
            {
                // The old engine is stopped before the new one is resolved, and nothing here
                // restarts anything; the caller must call Start again.
                Engine.Stop();
                Engine = null;
            }

            Engine = Container.Resolve<IEngine>();
            if (!Engine.Configure(Configuration.EngineConfiguration))
            {
                var errorMessage = @"Could not initialize the CloudWatch plug-in with the provided configuration settings.";
                Logger.LogError(errorMessage);
                ConfigureDiagnosticMessage = errorMessage + Environment.NewLine + Engine.ConfigureDiagnosticMessage;
                // Engine is cleared before the throw, so a later Start only logs an error instead
                // of running an unconfigured engine.
                Engine = null;

                throw new CloudwatchConfigurationException(ConfigureDiagnosticMessage);
            }

            // On success the engine's warnings, such as dropped flows or a raised poll interval,
            // are still kept for the caller.
            ConfigureDiagnosticMessage = Engine.ConfigureDiagnosticMessage;

        }

        public string ConfigureDiagnosticMessage { get; private set; }

        public void Start()
        {
            if (Engine != null)
            {
                Logger.LogInformation("Starting the CloudWatch Logs engine");
                Engine.Start();
            }
            else
            {
                Logger.LogError("Host not configured, no data will be uploaded to CloudWatch");
            }
        }

        public void Stop()
        {
            if (Engine != null)
            {
                Engine.Stop();
            }
        }
    }
}
