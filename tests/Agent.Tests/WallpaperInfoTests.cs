/*
 * Checks the wallpaper program's text builder against a settings file and a local metadata server.
 * BuildDisplayText writes the settings XML and an app.config into a temp folder, then runs
 * BuildInDomain inside a new AppDomain whose configuration file is that app.config. The two
 * domains exchange the settings path, the result text and any error name through SetData and
 * GetData. BuildInDomain loads the settings and puts them into Program's private static field by
 * reflection. It then calls the private buildDisplayText. The test serves instance-type and
 * instance-id from LocalServer and fixes COMPUTERNAME so that the expected text is known.
 */
using System;
using System.IO;
using System.Reflection;
using Ec2WallpaperInfo;
using Xunit;

namespace Agent.Tests
{
    public class WallpaperInfoTests
    {
        /// <summary>
        /// Builds the text in an application domain of its own whose config file points the metadata
        /// handler at the given address, as the program's own config file would.
        /// </summary>
        static string BuildDisplayText(string settingsXml, string metadataAddress)
        {
            var dir = Path.Combine(Path.GetTempPath(), "wallpaper-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "WallpaperSettings.xml"), settingsXml);
            File.WriteAllText(Path.Combine(dir, "app.config"), "<configuration><appSettings><add key=\"MetadataBaseAddress\" value=\""
                + metadataAddress + "\" /></appSettings></configuration>");
            // A domain's configuration file is set when the domain is created, so each address
            // needs a new domain. ApplicationBase stays the test folder so the program's assembly
            // can load.
            var domain = AppDomain.CreateDomain("wallpaper", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(dir, "app.config")
            });
            try
            {
                domain.SetData("settings", Path.Combine(dir, "WallpaperSettings.xml"));
                // DoCallBack runs this static method inside the new domain. Data crosses over only
                // as the string values passed through SetData and GetData.
                domain.DoCallBack(BuildInDomain);
                var error = (string) domain.GetData("error");
                // Only the inner exception's type name comes back, rethrown here as a plain
                // Exception whose message is that name.
                if (error != null)
                    throw new Exception(error);
                return (string) domain.GetData("text");
            }
            finally
            {
                // The domain is unloaded before the temp folder is deleted.
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }

        static void BuildInDomain()
        {
            var domain = AppDomain.CurrentDomain;
            var config = new WallpaperSettings();
            config.ReadXml((string) domain.GetData("settings"));
            // buildDisplayText takes no arguments, so the settings reach it through the static
            // m_Config field.
            typeof(Program).GetField("m_Config", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, config);
            try
            {
                domain.SetData("text", typeof(Program).GetMethod("buildDisplayText", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, null));
            }
            catch (TargetInvocationException e)
            {
                // Invoke wraps the method's own exception in TargetInvocationException; only the
                // inner exception's type name is kept.
                domain.SetData("error", e.InnerException.GetType().Name);
            }
        }

        /// <summary>
        /// "Metadata" with a capital M still resolves, as the Instance ID row shows. With AddECU
        /// false no ECU row appears, while AddMemory and AddIO each add a row derived from the
        /// instance type.
        /// </summary>
        const string Settings = @"<WallpaperSettings>
  <GlobalSettings><AddMemory>true</AddMemory><AddECU>false</AddECU><AddIO>true</AddIO></GlobalSettings>
  <WallpaperInformation><name>Hostname</name><source>built-in</source><identifier>hostname</identifier></WallpaperInformation>
  <WallpaperInformation><name>Uptime</name><source>built-in</source><identifier>uptime</identifier></WallpaperInformation>
  <WallpaperInformation><name>Instance ID</name><source>Metadata</source><identifier>meta-data/instance-id</identifier></WallpaperInformation>
  <WallpaperInformation><name>Public IP</name><source>metadata</source><identifier>meta-data/public-ipv4</identifier></WallpaperInformation>
  <WallpaperInformation><name>Architecture</name><source>environmentvariable</source><identifier>PROCESSOR_ARCHITECTURE</identifier></WallpaperInformation>
</WallpaperSettings>";

        [Fact]
        public void DisplayTextComesFromSettingsRowsAndInstanceType()
        {
            var server = Path.Combine(Path.GetTempPath(), "wallpaper-server-" + Guid.NewGuid().ToString("N"));
            var instanceType = Path.Combine(server, "metadata", "meta-data", "instance-type");
            Directory.CreateDirectory(Path.GetDirectoryName(instanceType));
            // With m1.small, the program writes "1.7 GB" as the Total Memory row and "Moderate" as
            // the I/O Performance row.
            File.WriteAllText(instanceType, "m1.small");
            File.WriteAllText(Path.Combine(server, "metadata", "meta-data", "instance-id"), "i-0123456789abcdef0");
            var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            // Sets a known Hostname value. The earlier value is saved first and restored in the
            // finally block.
            Environment.SetEnvironmentVariable("COMPUTERNAME", "web01");
            var port = AgentSettings.FreePort();
            // Requests under /latest/ are answered from server/metadata. For example,
            // /latest/meta-data/instance-id reads metadata/meta-data/instance-id.
            var address = string.Format("http://127.0.0.1:{0}/latest/", port);
            using (var localServer = new LocalServer.LocalServer(port, server))
            {
                localServer.Start();
                // Each label plus "  :  " is right-aligned to 35 characters and followed by its
                // value and "\n". The Architecture value is read from the machine-level
                // environment, not the process's.
                try
                {
                    // Rows in file order; a metadata entry the service lacks and an unknown built-in drop out.
                    Assert.Equal(
                        "Hostname  :  ".PadLeft(35) + "web01\n" +
                        "Instance ID  :  ".PadLeft(35) + "i-0123456789abcdef0\n" +
                        "Architecture  :  ".PadLeft(35) +
                        Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine) + "\n" +
                        "Total Memory  :  ".PadLeft(35) + "1.7 GB\n" +
                        "I/O Performance  :  ".PadLeft(35) + "Moderate\n",
                        BuildDisplayText(Settings, address));

                    // Without the instance type no text (and no wallpaper) is made.
                    File.Delete(instanceType);
                    // With instance-type gone the metadata request fails, so buildDisplayText
                    // throws WebException and no text is returned.
                    Assert.Equal("WebException", Assert.Throws<Exception>(() => BuildDisplayText(Settings, address)).Message);
                }
                finally
                {
                    // Restored even when an assertion fails, so later tests see the real computer
                    // name.
                    Environment.SetEnvironmentVariable("COMPUTERNAME", computerName);
                    Directory.Delete(server, true);
                }
            }
        }
    }
}
