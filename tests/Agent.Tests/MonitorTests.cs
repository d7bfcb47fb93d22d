/*
 * Tests the service monitor against a FakeMachine that reports a chosen status and records start
 * requests, with the monitor's JSON state file moved into a temporary folder by the static
 * constructor. Each run writes a ConfigDto holding one service and a start limit of five, calls
 * MonitorAgent.Monitor, and reads the saved state back to check the attempt count, hourly window
 * and last start time. The restart cases also check the registry flag that FakeMachine sets
 * through the real Machine. Each test locks the shared folder path, so only one at a time touches
 * the state file and registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Monitor.Model;
using Amazon.ZalraLor.Config.Monitor.Monitoring;
using Amazon.ZalraLor.Config.Monitor.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Agent.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// One folder per process, shared by every test here; the Guid keeps separate runs from
        /// colliding.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "monitor-tests-" + Guid.NewGuid().ToString("N"));

        static MonitorTests()
        {
            // Under Mono the registry is emulated in files, so unless the variable is already set
            // it is pointed into the temporary folder.
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
            // The state file lives under ProgramData; the runs here keep it in a temporary folder.
            typeof(Constants).GetProperty("MonitorConfigFilePath")
                .SetValue(Constants.Instance, Path.Combine(Dir, "MonitorState.json"));
        }

        /// <summary>Reports a fixed status, records starts and writes the flag as the real machine does.</summary>
        class FakeMachine : IMachine
        {
            /// <summary>
            /// Returned for every service name, so this one field drives each case.
            /// </summary>
            public ServiceStatusType Status;
            public readonly List<string> Started = new List<string>();
            public ServiceStatusType GetServiceStatus(string serviceName) => Status;
            public bool TryStartService(string serviceName) { Started.Add(serviceName); return true; }
            public void SetEc2ConfigMonitorState() => new Machine().SetEc2ConfigMonitorState();
            /// <summary>
            /// Stop and running checks throw, so a call to either from the monitor fails the test.
            /// </summary>
            public bool TryStopService(string serviceName) => throw new NotSupportedException();
            public bool IsServiceRunning(string serviceName) => throw new NotSupportedException();
        }

        static ServiceDto RunMonitor(FakeMachine machine, ServiceDto service, bool fails = false)
        {
            var path = Constants.Instance.MonitorConfigFilePath;
            Directory.CreateDirectory(Dir);
            File.WriteAllText(path, JsonConvert.SerializeObject(
                new ConfigDto { Services = new[] { service }, StartMaxLimit = 5 }));
            var agent = new MonitorAgent(null, machine);
            if (fails)
                Assert.Throws<InvalidOperationException>(() => agent.Monitor());
            else
                agent.Monitor();
            // Reads back the file the monitor saved; Single also asserts it still holds exactly
            // one service.
            return JsonConvert.DeserializeObject<ConfigDto>(File.ReadAllText(path)).Services.Single();
        }

        static object MonitorFlag()
        {
            // Yields null when the key is missing, and null equals neither 0 nor 1 in the
            // assertion.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Amazon\EC2Config"))
                return key?.GetValue("Ec2ConfigMonitorState");
        }

        /// <summary>
        /// Columns are the reported status, the saved attempt count, minutes since the window
        /// opened, whether a start is expected, and the count saved afterwards. For example, five
        /// attempts with the window opened 61 minutes ago fall outside the hour, so the counter
        /// resets and the restart makes it 1.
        /// </summary>
        [Theory]
        [InlineData(ServiceStatusType.Stopped, 2, 10, true, 3)]      // within the limit: restarted
        [InlineData(ServiceStatusType.Stopped, 5, 10, false, 5)]     // at the hourly limit: left stopped
        [InlineData(ServiceStatusType.Stopped, 5, 61, true, 1)]      // an hour on: window and counter reset
        [InlineData(ServiceStatusType.NotStopped, 0, 10, false, 0)]  // running: left alone
        public void MonitorRestartsStoppedServiceWithinHourlyLimit(ServiceStatusType status, int count,
            int windowMinutesAgo, bool restarted, int savedCount)
        {
            lock (Dir)
            {
                // The flag is set to 0 first, so a 1 afterwards can only come from this run.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Amazon\EC2Config", "Ec2ConfigMonitorState", 0);
                var machine = new FakeMachine { Status = status };
                var saved = RunMonitor(machine, new ServiceDto
                {
                    ServiceName = "Ec2Config", StartAttemptCount = count,
                    HourIntervalTime = DateTimeOffset.UtcNow.AddMinutes(-windowMinutesAgo)
                });

                Assert.Equal(restarted, machine.Started.SequenceEqual(new[] { "Ec2Config" }));
                Assert.Equal(restarted ? 1 : 0, MonitorFlag());
                Assert.Equal(savedCount, saved.StartAttemptCount);
                // A LastStartedTime within the last minute marks a restart; without one it must
                // stay outside that minute.
                Assert.Equal(restarted, DateTimeOffset.UtcNow - saved.LastStartedTime < TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public void UnknownStatusFailsTheRunButStateIsSaved()
        {
            lock (Dir)
            {
                // An unknown status makes Monitor throw InvalidOperationException, and the saved
                // attempt count stays at 1.
                var saved = RunMonitor(new FakeMachine { Status = ServiceStatusType.Unknown },
                    new ServiceDto { ServiceName = "Ec2Config", StartAttemptCount = 1 }, fails: true);
                Assert.Equal(1, saved.StartAttemptCount);
            }
        }

        [Fact]
        public void StateFileRoundTripAndDefaultWhenMissingOrUnreadable()
        {
            lock (Dir)
            {
                var path = Path.Combine(Dir, "round", "state.json");
                var dao = new ConfigDao();
                // A missing file yields the default config of one Ec2Config service and a limit of
                // five.
                dao.LoadConfig(path + ".missing");
                Assert.Equal("Ec2Config", dao.Config.Services.Single().ServiceName);
                Assert.Equal(5, dao.Config.StartMaxLimit);

                var window = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
                dao.Config.Services.Single().StartAttemptCount = 4;
                dao.Config.Services.Single().HourIntervalTime = window;
                dao.SaveConfig(path);
                // Loading the missing path again resets to the defaults, so the next load from the
                // saved file must itself restore the count of 4 and the window.
                dao.LoadConfig(path + ".missing");
                dao.LoadConfig(path);

                Assert.Equal(4, dao.Config.Services.Single().StartAttemptCount);
                Assert.Equal(window, dao.Config.Services.Single().HourIntervalTime);

                // Truncated JSON cannot be parsed, so the load falls back to the default service
                // with a zero count.
                File.WriteAllText(path, "{\"Services\":[{\"ServiceName\":");
                dao.LoadConfig(path);
                Assert.Equal(0, dao.Config.Services.Single().StartAttemptCount);
            }
        }
    }
}
