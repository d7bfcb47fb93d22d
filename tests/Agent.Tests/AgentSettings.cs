using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Agent.Tests
{
    /// <summary>
    /// App settings for the agent's tests, set in memory, with the data folder in a new temporary folder.
    /// </summary>
    internal static class AgentSettings
    {
        /// <summary>
        /// Sets an app setting of this process (Mono builds AppSettings anew on each read from the cached
        /// configuration's section, so the section is changed).
        /// </summary>
        internal static void Set(string key, string value)
        {
            // Repeated until read back: the configuration may be built twice when other tests first read it
            // at the same time.
            for (var attempt = 0; attempt < 50 && ConfigurationManager.AppSettings[key] != value; attempt++)
            {
                var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
                var configuration = (Configuration) system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system, null);
                var settings = ((AppSettingsSection) configuration.GetSection("appSettings")).Settings;
                settings.Remove(key);
                if (value != null)
                    settings.Add(key, value);
                System.Threading.Thread.Sleep(attempt);
            }
        }

        internal static string NewDataDirectory()
        {
            var folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Set("DataDirectory", folder);
            Set("OverrideInstanceId", "i-0123456789abcdef0");
            Set("OverrideInstanceRegion", "us-east-1");
            Environment.SetEnvironmentVariable("LOG_DIR", Path.Combine(folder, "Logs"));
            Environment.SetEnvironmentVariable("BELLATIA_LOCAL_STORE", Path.Combine(folder, "store"));
            Constants.Instance.Init();
            return folder;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
