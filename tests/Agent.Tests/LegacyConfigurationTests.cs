/*
 * Tests the legacy configurator and its services against a local HTTP metadata server and a
 * temporary install folder. The static constructor runs once per test run: it creates the folders,
 * points Mono's registry and event log and ProgramFiles into TempDir, registers an IPC client
 * channel, and starts the server. The instance constructor runs before each test and points
 * MetadataBaseAddress at the server again. Private members are reached by reflection through Call
 * and GetField. Files written under TempDir and the server folder stay in place for later tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Ec2Config.LegacyConfiguration;
using Ec2Config.LegacyConfiguration.Services.EventLogs;
using Ec2Config.LegacyConfiguration.Services.InitializeDrives;
using Ec2Config.LegacyConfiguration.Services.SetPassword;
using Ec2Config.LegacyConfiguration.Services.WindowsActivate;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.Model;
using Microsoft.Win32;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// In the collection of the tests that change app settings, so none changes the metadata address
    /// while these run.
    /// </summary>
    [Collection("Agent settings")]
    public class LegacyConfigurationTests
    {
        /// <summary>
        /// The metadata service, serving the files under metadata/ of its folder; a missing entry gives 404.
        /// </summary>
        private static readonly LocalServer.LocalServer Server;
        /// <summary>
        /// The process id in the name keeps separate test processes apart. Within one process every
        /// test shares this folder.
        /// </summary>
        private static readonly string TempDir = Path.Combine(Path.GetTempPath(), "agent-tests-001-" + Process.GetCurrentProcess().Id);

        static LegacyConfigurationTests()
        {
            Directory.CreateDirectory(Path.Combine(TempDir, "Settings"));
            Directory.CreateDirectory(Path.Combine(TempDir, "eventlog"));
            // Mono keeps its registry emulation under MONO_REGISTRY_PATH, and "local:" with a
            // folder makes its event log file-based, so registry writes and event log entries land
            // in TempDir.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(TempDir, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(TempDir, "eventlog"));
            Environment.SetEnvironmentVariable("ProgramFiles", TempDir);
            // As the service host does: the client channel for the configurator's own IPC server.
            ChannelServices.RegisterChannel(new IpcClientChannel("ipcclient", new BinaryClientFormatterSinkProvider()), false);

            // The port was free when FreePort checked it. The server serves files from
            // TempDir/server.
            Server = new LocalServer.LocalServer(AgentSettings.FreePort(), Path.Combine(TempDir, "server"));
            Server.Start();
        }

        public LegacyConfigurationTests()
        {
            // Set again for each test because other tests in the collection change app settings.
            AgentSettings.Set("MetadataBaseAddress", string.Format("http://127.0.0.1:{0}/latest/", Server.Port));
        }

        /// <summary>
        /// Writes one metadata entry as a file under the server's metadata folder, creating parent
        /// folders. The file is not removed afterwards.
        /// </summary>
        private static void SetMetadata(string path, string value)
        {
            var file = Path.Combine(Server.Folder, "metadata", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, value);
        }

        /// <summary>
        /// A Type target calls a static method and any other object an instance method, public or
        /// not. GetMethod looks up by name only, so the name must match exactly one method.
        /// </summary>
        private static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
            return type.GetMethod(method, flags).Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// InstallDirectory is static and is set on each call. The tests then expect
        /// ConfigConstants.ConfigFile to be TempDir/Settings/config.xml.
        /// </summary>
        private static LegacyConfigurator NewConfigurator()
        {
            var configurator = new LegacyConfigurator();
            ConfigConstants.InstallDirectory = TempDir;
            return configurator;
        }

        [Fact]
        public void PluginStatesAreReadFromAndCommittedToConfigXml()
        {
            // Two plugins, one enabled and one disabled, and ManageShutdown switched off.
            File.WriteAllText(Path.Combine(TempDir, "Settings", "config.xml"),
                "<Ec2ConfigurationSettings><Plugin><Name>Ec2SetPassword</Name><State>Enabled</State></Plugin>" +
                "<Plugin><Name>Ec2EventLog</Name><State>Disabled</State></Plugin>" +
                "<GlobalSettings><ManageShutdown>false</ManageShutdown></GlobalSettings></Ec2ConfigurationSettings>");
            LegacyConfigurator configurator = NewConfigurator();
            // ReadConfig fills the private ec2ConfigurationSettings field, which is read next.
            Call(configurator, "ReadConfig");
            var settings = (Ec2ConfigurationSettings) typeof(LegacyConfigurator)
                .GetField("ec2ConfigurationSettings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configurator);
            Assert.False(settings.GlobalSettings[0].ManageShutdown);
            // WaitForMetaDataAvailable is absent from the XML but reads as true, its default.
            Assert.True(settings.GlobalSettings[0].WaitForMetaDataAvailable);
            Assert.Null(settings.Plugin.FindByName("Ec2NoSuchPlugin"));

            // Ec2SetPassword runs once: its default state Disabled is written back to config.xml.
            Call(configurator, "RunPlugin", settings.Plugin.FindByName("Ec2SetPassword"), typeof(SetPasswordService));

            // Reads the file back from disk to check what was committed, not the object in memory.
            var saved = new Ec2ConfigurationSettings();
            saved.ReadXml(ConfigConstants.ConfigFile);
            Assert.Equal(ConfigConstants.Disabled, saved.Plugin.FindByName("Ec2SetPassword").State);
            // The other plugin's state is kept as it was.
            Assert.Equal(ConfigConstants.Disabled, saved.Plugin.FindByName("Ec2EventLog").State);
            // The test expects no temporary file to be left next to config.xml after the commit.
            Assert.False(File.Exists(ConfigConstants.ConfigFile + ".tmp"));
        }

        [Fact]
        public void IpcRequestsAreQueuedAndCompletedByTakeActionOnQueue()
        {
            // "none" means polling finds no instance action to queue.
            SetMetadata("meta-data/instance-action", "none");
            LegacyConfigurator configurator = NewConfigurator();
            var ipc = new Ec2ConfigIpc();
            // Binds the configurator's private handler to the event, so requests go to its queue.
            ipc.OnActionRequest += (OnActionRequestDelegate) Delegate.CreateDelegate(typeof(OnActionRequestDelegate), configurator,
                typeof(LegacyConfigurator).GetMethod("m_RemoteSingleton_OnActionRequest", BindingFlags.NonPublic | BindingFlags.Instance));

            IpcActionResult poll = ipc.RequestAction(IpcActionRequest.Poll);
            IpcActionResult reboot = ipc.RequestAction(IpcActionRequest.Reboot);
            // The requests are only queued at this point: neither result is complete or signalled.
            Assert.False(poll.IsComplete);
            Assert.False(reboot.SignalHandle.WaitOne(0));

            // Takes the queued requests and completes their results.
            Call(configurator, "TakeActionOnQueue");

            Assert.True(poll.IsComplete);
            Assert.Equal(IpcActionResultCode.Success, poll.ResultCode);
            Assert.Equal("Polling complete.", poll.Message);
            Assert.True(reboot.SignalHandle.WaitOne(0));
            Assert.Equal("Reboot initiated.", reboot.Message);
        }

        [Fact]
        public void IpcRequestWithoutHandlerCompletesAtOnce()
        {
            // With no handler attached, the request completes at once with code Unknown.
            IpcActionResult result = new Ec2ConfigIpc().RequestAction(IpcActionRequest.Shutdown);
            Assert.True(result.IsComplete);
            Assert.Equal(IpcActionResultCode.Unknown, result.ResultCode);
        }

        [Fact]
        public void InitializeDrivesSettingsComeFromUserDataThenSettingsFile()
        {
            var service = new InitializeDrivesService();
            // The private static settings path is read by reflection. Its folder is created, and
            // the finally block deletes the file so later tests find none.
            var settingsFile = (string) typeof(InitializeDrivesService)
                .GetField("SettingsFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            try
            {
                // With no file and no user-data entry, the defaults apply.
                Assert.Equal(InitializeDrivesSettings.GetDefaultSettings(), Call(service, "GetSettings"));

                File.WriteAllText(settingsFile, "<InitializeDrivesSettings><SettingsGroup>FormatWithTRIM</SettingsGroup></InitializeDrivesSettings>");
                Assert.Equal(SettingsGroupDeserializer.GetFormatWithTrimGroupSettings(), Call(service, "GetSettings"));

                // A bad group in the file falls back to the defaults.
                File.WriteAllText(settingsFile, "<InitializeDrivesSettings><SettingsGroup>Other</SettingsGroup></InitializeDrivesSettings>");
                // An unknown group name gives the defaults, not an error.
                Assert.Equal(InitializeDrivesSettings.GetDefaultSettings(), Call(service, "GetSettings"));

                // User data wins over the file.
                File.WriteAllText(settingsFile, "<InitializeDrivesSettings><SettingsGroup>FormatWithTRIM</SettingsGroup></InitializeDrivesSettings>");
                // The settings element follows a script element in the user data, and this group
                // is chosen over the file's group.
                SetMetadata("user-data", "<script>echo hi</script>\n<InitializeDrivesSettings><SettingsGroup>DisableInitializeDrives</SettingsGroup></InitializeDrivesSettings>");
                Assert.Equal(SettingsGroupDeserializer.GetDisableInitializeDrivesGroupSettings(), Call(service, "GetSettings"));
            }
            finally
            {
                File.Delete(settingsFile);
            }
        }

        [Fact]
        public void EventLogFilterMatchesTypeSourceAndTime()
        {
            // The log and its sources are created only once and stay for later runs.
            const string log = "AgentTestLog";
            if (!EventLog.SourceExists("AgentTestSource"))
                EventLog.CreateEventSource("AgentTestSource", log);
            if (!EventLog.SourceExists("OtherSource"))
                EventLog.CreateEventSource("OtherSource", log);
            // LastMessageTime is written in "s" format, which drops fractions of a second.
            // Starting 2 s back keeps the entries written next after it.
            DateTime start = DateTime.Now.AddSeconds(-2);
            EventLog.WriteEntry("AgentTestSource", "disk failed", EventLogEntryType.Error);
            EventLog.WriteEntry("AgentTestSource", "disk slow", EventLogEntryType.Warning);
            EventLog.WriteEntry("OtherSource", "other failed", EventLogEntryType.Error);

            var config = new EventLogConfig();
            // The first filter takes Error entries from AgentTestSource, keeps 3 entries, and
            // takes only entries after start. The second accepts all types, but its time is one
            // hour ahead.
            config.ReadXml(new StringReader("<EventLogConfig><Event><Category>" + log + "</Category><ErrorType>Error</ErrorType>" +
                "<NumEntries>3</NumEntries><LastMessageTime>" + start.ToString("s") + "</LastMessageTime><AppName>AgentTestSource</AppName></Event>" +
                "<Event><Category>" + log + "</Category><ErrorType>All</ErrorType><LastMessageTime>" + DateTime.Now.AddHours(1).ToString("s") +
                "</LastMessageTime></Event></EventLogConfig>"));
            var errorsOfSource = new FilterParameter(config.Event[0]);
            var future = new FilterParameter(config.Event[1]);

            EventLogEntry[] entries = new EventLog(log).Entries.Cast<EventLogEntry>().ToArray();
            // "disk slow" is a Warning and "other failed" comes from the other source. Entries
            // from earlier runs are older than start.
            Assert.Equal(new[] { "disk failed" }, entries.Where(errorsOfSource.ApplyFilter).Select(e => e.Message).ToArray());
            // No entry is newer than the time one hour ahead.
            Assert.DoesNotContain(entries, future.ApplyFilter);
            Assert.Equal(3u, errorsOfSource.NumEntries);
        }

        [Fact]
        public void GoRunsEnabledPluginsAndReportsWindowsIsReady()
        {
            // Marks Windows setup as complete in the registry before Go runs.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "IMAGE_STATE_COMPLETE");
            // SetPassword is disabled and SetENAConfig enabled. Waiting for metadata, adding
            // routes and managing shutdown are all switched off.
            File.WriteAllText(Path.Combine(TempDir, "Settings", "config.xml"),
                "<Ec2ConfigurationSettings><Plugin><Name>Ec2SetPassword</Name><State>Disabled</State></Plugin>" +
                "<Plugin><Name>Ec2SetENAConfig</Name><State>Enabled</State></Plugin><GlobalSettings>" +
                "<WaitForMetaDataAvailable>false</WaitForMetaDataAvailable><ShouldAddRoutes>false</ShouldAddRoutes>" +
                "<ManageShutdown>false</ManageShutdown></GlobalSettings></Ec2ConfigurationSettings>");
            // The marker line makes sure the log file exists before FileInfo.Length reads it; the
            // length then marks where this test's lines begin.
            LogWriter.Instance().WriteToLog("Go test starts");
            long logStart = new FileInfo(LogWriter.LogFilePath).Length;
            var ready = new ManualResetEvent(false);
            // ConfigurationComplete is static, so the handler is removed in finally to keep it
            // away from later tests.
            Action<bool> onReady = status => ready.Set();
            ConfigConstants.ConfigurationComplete += onReady;
            LegacyConfigurator configurator = NewConfigurator();
            // A background thread does not keep the process alive if Go never returns.
            var go = new Thread(configurator.Go) { IsBackground = true };
            go.Start();
            try
            {
                Assert.True(ready.WaitOne(60000));
            }
            finally
            {
                ConfigConstants.ConfigurationComplete -= onReady;
                // Stops the configurator, then waits up to 20 s; the last assertion checks the
                // thread has ended.
                configurator.InitiateStop();
                go.Join(20000);
            }

            string log;
            // FileShare.ReadWrite allows the read while the log writer may still hold the file
            // open for writing.
            using (var stream = new FileStream(LogWriter.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // The reader has not buffered anything yet, so seeking the stream here moves where
                // it starts reading.
                stream.Seek(logStart, SeekOrigin.Begin);
                log = reader.ReadToEnd();
            }
            Assert.Contains("Plugin Ec2SetPassword is disabled.", log);
            Assert.DoesNotContain("Loading plugin Ec2SetPassword", log);
            Assert.Contains("Ec2SetENAConfig: Executing in the same thread", log);
            Assert.Contains("Message: Windows is Ready to use", log);
            Assert.False(go.IsAlive);
        }

        /// <summary>
        /// Each case gives an instance-action value, the AutoSysprep setting and the requests
        /// expected in the queue; "none" queues nothing.
        /// </summary>
        [Theory]
        [InlineData("none", false, "")]
        [InlineData("shutdown", false, "Shutdown")]
        [InlineData("reboot,maintenance", false, "Reboot")]
        [InlineData("shutdown,bundle-pending", true, "Sysprep")]
        public void InstanceActionPollQueuesMatchingRequest(string instanceAction, bool autoSysprep, string expected)
        {
            // The boolean is lower-cased because bool.ToString gives "True" or "False", which XML
            // boolean values do not accept.
            File.WriteAllText(Path.Combine(TempDir, "Settings", "BundleConfig.xml"), "<BundleConfig><GeneralSettings><AutoResponse>true</AutoResponse>" +
                "<AutoSysprep>" + autoSysprep.ToString().ToLowerInvariant() + "</AutoSysprep></GeneralSettings></BundleConfig>");
            SetMetadata("meta-data/instance-action", instanceAction);
            LegacyConfigurator configurator = NewConfigurator();

            Call(configurator, "PollMetaDataAndSubmitAction");

            // Reads the private queue by reflection. DequeueAll empties it, and the requests are
            // joined with commas.
            var queue = (ThreadSafeQueue<IpcActionPairs>) typeof(LegacyConfigurator)
                .GetField("threadSafeActionQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configurator);
            Assert.Equal(expected, string.Join(",", queue.DequeueAll().Select(a => a.Request)));
        }

        [Fact]
        public void WindowsActivateActivatesNothingOnByolInstance()
        {
            // An identity document whose billingProducts is null.
            SetMetadata("dynamic/instance-identity/document", "{\"billingProducts\" : null}");
            // The KMS server name is set only for this call and then removed again.
            AgentSettings.Set("KmsServerName", "kms.test.local");
            new WindowsActivateService().Execute();
            AgentSettings.Set("KmsServerName", null);
            // With no billing products, no KMS server name may be written to the registry.
            Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform", "KeyManagementServiceName", null));
        }
    }
}
