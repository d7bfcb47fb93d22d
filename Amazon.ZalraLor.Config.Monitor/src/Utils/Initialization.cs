/*
 * Configures logging at most once per process; the flag is set before configuring, so a failed
 * attempt is not retried.
 */
namespace Amazon.ZalraLor.Config.Monitor.Utils
{
    internal class Initialization
    {
        public static bool Initialized { get; private set; }

        public static void Initialize(string log4NetConfig)
        {
            if (!Initialized)
            {
                Initialized = true;
                LoggingConfiguration.ConfigureLogging(log4NetConfig);
            }

        }
    }
}
