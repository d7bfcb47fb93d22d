using System;
using System.Runtime.CompilerServices;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;

namespace BELLATIA.EC2.Windows.CloudWatch
{
    /// <summary>
    /// Provides common functionality for components to provide basic identification and logging
    /// functionality to the derived type.
    /// </summary>
    public abstract class ComponentBase : ILogComponent
    {
        private bool _isImpaired;
        private ComponentType _type;

        /// <summary>
        /// Initializes a new instance of the ComponentBase class.
        /// </summary>
        /// <param name="logger">An ILogger implemenation for logging to the EC2ConfigService log file.</param>
        /// <param name="type">Indicates the type of component this represents.</param>
        public ComponentBase(ILogger logger, ComponentType type)
        {
            if (logger == null)
                throw new ArgumentNullException("logger");
            Logger = logger;
            _type = type;
        }

        /// <summary>Returns the configuration for this component</summary>
        protected IComponentConfiguration Configuration { get; set; }
        /// <summary>Returns the ILogger instance for this component.</summary>
        protected ILogger Logger { get; private set; }

        /// <summary>Returns the unique identifier for this componet instance.</summary>
        public string Id
        {
            get
            {
                // An unconfigured component reports an empty Id, so the impaired message can carry
                // an empty id.
                if (Configuration != null)
                    return Configuration.Id;
                return string.Empty;
            }
        }

        /// <summary>Returns the ComponentType (input, metric, or output) for this component.</summary>
        public ComponentType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Flags the component as being in an impaired state indicating that it should no longer
        /// continue processesing input.
        /// </summary>
        /// <remarks>
        /// As if now the only way for the component to exit the impaired state is for the EC2Config
        /// service to be restarted.
        /// </remarks>
        public bool IsImpaired
        {
            get { return _isImpaired; }
            set
            {
                // Logged only on the transition from false to true, so repeated failures do not
                // flood the log; setting false clears the flag without logging.
                if (value && !_isImpaired)
                {
                    // only log the impaired message once when it's set
                    Logger.LogError("The component with id '{0}' has been flagged as being impaired and will not perform any work until EC2Config is restarted", Id);
                }
                _isImpaired = value;
            }
        }

        /// <summary>
        /// Initializes the component with the specified configuration.
        /// </summary>
        /// <param name="configuration">The configuration to use to initialize the component.</param>
        /// <returns>Returns a value indicating whether the component was initialized.</returns>
        public virtual bool Configure(IComponentConfiguration configuration)
        {
            if (configuration == null)
            {
                Logger.LogError("Configuration is null, could not configure component.");
                return false;
            }
            // Configuration is stored only after these checks pass, so a failed call leaves the
            // earlier configuration in place.
            if (String.IsNullOrEmpty(configuration.Id) || String.IsNullOrEmpty(configuration.FullName))
            {
                Logger.LogWarning("Configuration does not contain Id or FullName parameter, failed to configure the component.");
                return false;
            }
            Configuration = configuration;
            return true;
        }
    }
}
