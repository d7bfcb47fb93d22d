/*
 * Runs one monitoring cycle. It loads the config, lets the service monitor check and restart
 * services, then saves the config so start counters persist between runs. A machine and a service
 * monitor can be supplied, and anything not supplied is built with defaults.
 */
using log4net;
using Amazon.ZalraLor.Config.Monitor.Utils;
using Amazon.ZalraLor.Config.Monitor.Model;

namespace Amazon.ZalraLor.Config.Monitor.Monitoring
{
    public class MonitorAgent
    {
        readonly ILog log = LogManager.GetLogger(typeof (MonitorAgent));
        /// <summary>
        /// Injection point; a null argument is replaced with a default by ResolveDependencies.
        /// </summary>
        internal MonitorAgent(IServiceMonitor serviceMonitor, IMachine machine)
        {
            ServiceMonitor = serviceMonitor;
            Machine = machine;
            ResolveDependencies();
        }

        public MonitorAgent()
        {
            ResolveDependencies();
        }

        IServiceMonitor ServiceMonitor { get; set; }

        IMachine Machine { get; set; }

        IConfigDao ConfigDao { get; set; }

        /// <summary>
        /// ConfigDao is always created here since no constructor takes one; ServiceMonitor is built
        /// last so it shares this Machine and ConfigDao.
        /// </summary>
        void ResolveDependencies()
        {
            log.Debug("Resolving Dependencies");

            if (Machine == null)
            {
                Machine = new Machine();
            }

            if (ConfigDao == null)
            {
                ConfigDao = new ConfigDao();
            }

            if (ServiceMonitor == null)
            {
                ServiceMonitor = new ServiceMonitor(Machine, ConfigDao);
            }
        }

        internal void Monitor()
        {
            try
            {
                //load the config
                ConfigDao.LoadConfig(Constants.Instance.MonitorConfigFilePath);

                //evaluate status and start the service if required
                ServiceMonitor.Monitor();
            }
            finally
            {
                //save the config - for persistance 
                if (ConfigDao != null)
                {
                    // Runs in finally, so counter changes made before a failure, such as the throw
                    // on an Unknown status, still reach the file.
                    ConfigDao.SaveConfig(Constants.Instance.MonitorConfigFilePath);
                }
            }
        }
    }
}
