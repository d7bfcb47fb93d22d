/*
 * Runs the CloudWatch plugin the way its console host does, against a custom log file in a new
 * folder, and reads the delivered events back by log group and stream. RunAgent builds apply and
 * execution contexts that share one logger, one scheduler and one fixed metadata object. It
 * requires Apply to succeed, runs Execute on a thread of its own, and then requests a soft stop.
 * The test runs the agent twice over the same file: all events delivered after the second run must
 * come once each and in order, which shows the read position survives a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.CloudWatch;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The log and metric agent run the way its console host runs it: Apply with the JSON configuration, then Execute
    /// until a stop is requested.
    /// </summary>
    [Collection("Agent settings")]
    public class CloudWatchAgentTests
    {
        /// <summary>
        /// Schedules nothing; it only hands out a new id for each call.
        /// </summary>
        private class Scheduler : ITaskScheduler
        {
            public Guid ScheduleTask(ISchedule schedule, IWorkerPlugin worker, IContext context, PluginArgs pluginArgs)
            {
                return Guid.NewGuid();
            }
        }

        /// <summary>
        /// Fixed instance data. GetMetadata throws, so any path that needs live metadata fails the
        /// test. The test reads stream "i-agent" and so expects {instance_id} to resolve to
        /// InstanceId.
        /// </summary>
        private class Metadata : IInstanceMetadata, IFrameworkMetadata
        {
            public string HostMachineId { get { return "host"; } }
            public string InstanceId { get { return "i-agent"; } }
            public string InstanceRegion { get { return "us-east-1"; } }
            public string GetMetadata(string relativeMetadataUrl) { throw new NotSupportedException(); }
            public string GetMetadataWithRetry(string relativeMetadataUrl, int retries, TimeSpan timeout) { throw new NotSupportedException(); }
            /// <summary>
            /// All three stop timeouts are 20 s.
            /// </summary>
            public int HardStopTimeoutInSeconds { get { return 20; } }
            public int SoftStopTimeoutInSeconds { get { return 20; } }
            public int NormalStopTimeoutInSeconds { get { return 20; } }
        }

        /// <summary>
        /// Runs the agent, calls <paramref name="whileRunning"/> once it has started, and stops it when
        /// <paramref name="done"/> holds or after 40 s.
        /// </summary>
        private static void RunAgent(string json, Action whileRunning, Func<bool> done)
        {
            var metadata = new Metadata();
            var apply = new PluginApplyContext { Log = LogFactory.GetLogger("CloudWatchAgentTests"), Scheduler = new Scheduler(), InstanceMetadata = metadata, FrameworkMetadata = metadata };
            var execution = new PluginExecutionContext { Log = apply.Log, Scheduler = apply.Scheduler, InstanceMetadata = metadata, FrameworkMetadata = metadata };
            var args = new PluginArgs { PluginConfiguration = json };
            var plugin = new CloudWatchPlugin();

            // On failure the assertion message shows the plugin's standard error.
            var applied = plugin.Apply(apply, args);
            Assert.True(applied.Status == ResultStatus.Success, applied.ResultStandardError);
            Result executed = null;
            // executed is written on the worker thread and read only after Join, which makes the
            // write visible.
            var thread = new Thread(() => executed = plugin.Execute(execution, args));
            thread.Start();
            // Called after the thread starts, so lines are appended while the agent is polling.
            whileRunning();
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 40 s. Running out of time does not fail here; the
            // assertions at the end do.
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(40))
                Thread.Sleep(200);
            // Execute returns only after a stop request, and the Join has no timeout.
            plugin.RequestStop(StopType.SoftStop);
            thread.Join();
            Assert.Equal(ResultStatus.Success, executed.Status);
        }

        [Fact]
        public void CustomLogFlowDeliversJoinedEventsAndKeepsItsPositionAcrossARestart()
        {
            var dir = CloudWatchTestStore.NewFolder();
            // Set only when missing, so a real machine name is kept.
            if (Environment.GetEnvironmentVariable("COMPUTERNAME") == null)
                Environment.SetEnvironmentVariable("COMPUTERNAME", "test-host");
            // The folder name is new on each run, so the group name is too, and no earlier run's
            // events get mixed in.
            var group = "agent-" + Path.GetFileName(dir);
            // Backslashes in the path are doubled to escape them inside the JSON string. The flow
            // sends the file input into the Logs output.
            var json = @"{""EngineConfiguration"":{""PollInterval"":""00:00:05"",""Components"":[
                {""Id"":""Files"",""FullName"":""BELLATIA.EC2.Windows.CloudWatch.CustomLog.CustomLogInputComponent"",
                 ""Parameters"":{""LogDirectoryPath"":""" + dir.Replace("\\", "\\\\") + @""",""TimestampFormat"":""yyyy-MM-dd HH:mm:ss"",""Encoding"":""UTF-8"",""Filter"":""*.log"",""TimeZoneKind"":""UTC""}},
                {""Id"":""Logs"",""FullName"":""BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogsOutput"",
                 ""Parameters"":{""LogGroup"":""" + group + @""",""LogStream"":""{instance_id}"",""Region"":""us-east-1""}}],
                ""Flows"":{""Flows"":[""Files,Logs""]}}}";
            var file = Path.Combine(dir, "app.log");
            // Five minutes back, so stamp(0) to stamp(4) run from five minutes ago up to one
            // minute ago, in the component's TimestampFormat.
            var time = DateTime.UtcNow.AddMinutes(-5);
            Func<int, string> stamp = minutes => time.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss");
            Func<string[]> events = () => CloudWatchTestStore.Events(group, "i-agent");

            // Three events are expected, not four: "  at Main()" has no timestamp, so it is
            // appended to "failed" without the line break.
            RunAgent(json,
                () => File.AppendAllText(file, stamp(0) + " started\n" + stamp(1) + " failed\n  at Main()\n" + stamp(2) + " done\n"),
                () => events().Length >= 3);
            // A line of three-byte characters passes the event size limit with fewer characters than the cut length.
            RunAgent(json,
                () => File.AppendAllText(file, stamp(3) + " restarted\n" + stamp(4) + " " + new string('\u20ac', 90000) + "\n"),
                () => events().Length >= 5);

            // Each event is read back as the ISO time with T and .000Z, a tab, then the message.
            var expected = new[]
            {
                stamp(0).Replace(' ', 'T') + ".000Z\tstarted",
                stamp(1).Replace(' ', 'T') + ".000Z\tfailed  at Main()",
                stamp(2).Replace(' ', 'T') + ".000Z\tdone",
                stamp(3).Replace(' ', 'T') + ".000Z\trestarted"
            };
            // The first four events must be exactly these, so the second run did not resend lines
            // read by the first.
            Assert.Equal(expected, events().Take(4));
            // The long line is cut, so only its start is checked. 90000 euro signs are 270000
            // bytes in UTF-8.
            Assert.StartsWith(stamp(4).Replace(' ', 'T') + ".000Z\t\u20ac", events()[4]);
        }
    }
}
