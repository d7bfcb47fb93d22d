/*
 * Tests the agent's JSON host configuration, its metric and log outputs, and its engine, running
 * the outputs against the local folder store. CloudWatchTestStore sets the store and registry
 * environment variables once per process, on first use. Tests that read store files call NewFolder
 * first so that the variables are set before Store is read. All tests share one xUnit collection,
 * so they do not run in parallel with other tests of that collection, which change the same
 * process-wide settings. HeldInput keeps static state that spans the engine test's passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using BELLATIA.EC2.Windows.CloudWatch;
using BELLATIA.EC2.Windows.CloudWatch.CloudWatch;
using BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogs;
using BELLATIA.EC2.Windows.CloudWatch.Configuration.Json;
using BELLATIA.EC2.Windows.CloudWatch.CustomLog;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces;
using BELLATIA.EC2.Windows.CloudWatch.Interfaces.Configuration;
using Microsoft.Practices.Unity;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The local folder store and the emulated registry the agent's tests share: set once per process.
    /// </summary>
    internal static class CloudWatchTestStore
    {
        /// <summary>
        /// The Lazy runs its setup once, on the first read of root.Value. A variable that is
        /// already set is kept, so a store chosen earlier by the environment or by another helper
        /// still wins.
        /// </summary>
        private static readonly Lazy<string> root = new Lazy<string>(() =>
        {
            var dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (Environment.GetEnvironmentVariable("BELLATIA_LOCAL_STORE") == null)
                Environment.SetEnvironmentVariable("BELLATIA_LOCAL_STORE", Path.Combine(dir, "store"));
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            return dir;
        });

        internal static string Store
        {
            // The comparison only forces the lazy setup before the variable is read. root.Value is
            // the path of a created folder and never null, so Store always returns the variable.
            get { return root.Value != null ? Environment.GetEnvironmentVariable("BELLATIA_LOCAL_STORE") : null; }
        }

        internal static string NewFolder()
        {
            // Each call makes a fresh subfolder under the shared root. The tests mostly discard it
            // and call it only for its side effect of running the setup.
            var dir = Path.Combine(root.Value, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string[] Events(string group, string stream)
        {
            // The file is store/logs/us-east-1/group/stream/events.log with both names
            // URI-escaped. A missing file gives an empty array, so an assertion sees no events
            // rather than an exception. The callers split each line on tabs and take the message
            // from field 1.
            var path = Path.Combine(Store, "logs", "us-east-1", Uri.EscapeDataString(group), Uri.EscapeDataString(stream), "events.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }

    /// <summary>
    /// Stores each entry as "LEVEL message", so tests can match a level with StartsWith and a text
    /// with Contains.
    /// </summary>
    internal class RecordingLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        private void Add(string level, string message, object[] parameters)
        {
            // The lock is there because the engine may log from several threads at once.
            // Formatting happens only when arguments are given, so LogWarning("a {0}", 5) records
            // "WARN a 5", while a message with braces and no arguments is kept as it is.
            lock (Lines)
                Lines.Add(level + " " + (parameters.Length == 0 ? message : string.Format(message, parameters)));
        }

        public void LogError(string message, params object[] parameters) { Add("ERROR", message, parameters); }
        public void LogWarning(string message, params object[] parameters) { Add("WARN", message, parameters); }
        public void LogInformation(string message, params object[] parameters) { Add("INFO", message, parameters); }
        public void LogDebugging(string message, params object[] parameters) { Add("DEBUG", message, parameters); }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one at a time. These tests share environment
    /// variables and the static HeldInput counters.
    /// </summary>
    [Collection("Agent settings")]
    public class CloudWatchTests
    {
        private class HostInfo : IHostInformation
        {
            public string HostName { get { return "web01"; } }
            public string InstanceId { get { return "i-0123"; } }
            public string IpAddress { get { return "10.0.0.5"; } }
        }

        [Fact]
        public void JsonConfigurationIsParsedWithHostValuesSubstituted()
        {
            const string json = @"{""EngineConfiguration"":{""PollInterval"":""00:00:07"",""Components"":[
                {""Id"":""Logs"",""FullName"":""BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogsOutput"",
                 ""Parameters"":{""LogGroup"":""g-{hostname}"",""LogStream"":""{instance_id}/{ip_address}"",""Region"":""us-east-1""}}],
                ""Flows"":{""Flows"":[""A,Logs""]}}}";

            var config = new HostConfiguration(new RecordingLogger()).ParseHostConfiguration(json, new HostInfo());

            var engine = config.EngineConfiguration;
            Assert.Equal(TimeSpan.FromSeconds(7), engine.PollInterval);
            var component = engine.Components.Single();
            Assert.Equal("Logs", component.Id);
            Assert.Equal("g-web01", component.Parameters["LogGroup"]);
            Assert.Equal("i-0123/10.0.0.5", component.Parameters["LogStream"]);
            Assert.Equal(new[] { "A,Logs" }, engine.Flows.Flows);
        }

        /// <summary>
        /// One case has the wrong top-level key and the other is cut off mid-document. Both must
        /// throw and leave at least one ERROR line.
        /// </summary>
        [Theory]
        [InlineData(@"{""EngineDefinition"":{}}")]
        [InlineData(@"{""EngineConfiguration"":")]
        public void JsonConfigurationWithoutEngineIsRefused(string json)
        {
            var logger = new RecordingLogger();
            Assert.Throws<CloudwatchConfigurationException>(() => new HostConfiguration(logger).ParseHostConfiguration(json, new HostInfo()));
            Assert.Contains(logger.Lines, l => l.StartsWith("ERROR"));
        }

        private static MetricData Datum(string name, double value)
        {
            return new MetricData(new MetricDatum { MetricName = name, Value = value, Unit = new StandardUnit("Count"), Timestamp = DateTime.UtcNow });
        }

        private static ComponentConfiguration Config(string id, Dictionary<string, string> parameters)
        {
            return new ComponentConfiguration { Id = id, FullName = "x", Parameters = parameters };
        }

        [Fact]
        public void MetricsAreSentAtOnceThenInBatchesOfTwenty()
        {
            var ns = "Tests/" + Guid.NewGuid().ToString("N");
            var logger = new RecordingLogger();
            var output = new CloudWatchOutputComponent(logger, new CloudWatchService(logger), new MetricDataSizeCalculator());
            // Configure must succeed with only a namespace and a region given.
            Assert.True(output.Configure(Config("CW", new Dictionary<string, string> { { "NameSpace", ns }, { "Region", "us-east-1" } })));
            CloudWatchTestStore.NewFolder();
            // The slash in the namespace becomes an underscore in the file name: "Tests/abc" is
            // written to "Tests_abc.log".
            var file = Path.Combine(CloudWatchTestStore.Store, "cloudwatch", "us-east-1", ns.Replace('/', '_') + ".log");

            // The first call finds no earlier put, so it sends what it has.
            output.SendMetricData(null, new[] { Datum("First", 1) });
            Assert.Single(File.ReadAllLines(file));

            // Later data wait until twenty are cached; the 21st starts the next batch.
            output.SendMetricData(null, Enumerable.Range(0, 21).Select(i => (IMetricData)Datum("M" + i, i)).ToList());
            var lines = File.ReadAllLines(file);
            Assert.Equal(21, lines.Length);
            Assert.Contains("\tM19\t19\tCount", lines[20]);
            Assert.False(output.IsImpaired);
        }

        [Fact]
        public void RefusedMetricPutIsTriedThreeTimesWithoutImpairing()
        {
            var logger = new RecordingLogger();
            var service = new CloudWatchService(logger) { RegionName = "us-east-1" };
            CloudWatchTestStore.NewFolder();

            // The store refuses a put without a namespace.
            Assert.False(service.TryPutMetricData(new List<MetricDatum> { Datum("X", 1).MetricDatum }, null));
            // A null namespace is refused on every try. The test expects three WARN lines
            // mentioning retrying and no impairment, because a refused put is not counted as an
            // unreachable service.
            Assert.Equal(3, logger.Lines.Count(l => l.StartsWith("WARN") && l.Contains("retrying")));
            Assert.False(service.IsImpaired);
        }

        /// <summary>
        /// Every put fails and is counted. Its impairment flag is set by the test, not by the
        /// failures.
        /// </summary>
        private class RejectingService : ICloudWatchService
        {
            public int Calls;
            public string RegionName { get; set; }
            public bool IsImpaired { get; set; }
            public void SetCredentials(string accessKey, string secretKey) { }
            public bool TryPutMetricData(List<MetricDatum> metrics, string nameSpace) { Calls++; return false; }
        }

        [Fact]
        public void ImpairedMetricServiceImpairsTheOutput()
        {
            var service = new RejectingService();
            var output = new CloudWatchOutputComponent(new RecordingLogger(), service, new MetricDataSizeCalculator());
            output.Configure(Config("CW", new Dictionary<string, string> { { "NameSpace", "N" }, { "Region", "us-east-1" } }));

            output.SendMetricData(null, new[] { Datum("A", 1) });
            Assert.False(output.IsImpaired);

            service.IsImpaired = true;
            output.SendMetricData(null, new[] { Datum("B", 2) });
            Assert.True(output.IsImpaired);
            // Two calls mean both sends reached the service. The output's impairment follows the
            // service's flag, not the failed puts.
            Assert.Equal(2, service.Calls);
        }

        private static ICloudWatchLogData Event(DateTimeOffset time, string message)
        {
            return new CustomLogData(time, message);
        }

        [Fact]
        public void LogUploadCreatesMissingGroupAndStreamAndChainsTokens()
        {
            CloudWatchTestStore.NewFolder();
            var group = "group-" + Guid.NewGuid().ToString("N");
            var service = new CloudWatchLogsService(new RecordingLogger()) { RegionName = "us-east-1" };
            string token = null;

            // Starting from a null token, the first upload has to create the group and stream and
            // hand back a token.
            Assert.True(service.TryUploadLogs(group, "s1", ref token, new[] { Event(DateTimeOffset.Now, "one") }));
            Assert.NotNull(token);
            var first = token;
            Assert.True(service.TryUploadLogs(group, "s1", ref token, new[] { Event(DateTimeOffset.Now, "two") }));
            // Each successful upload gives the next upload a new token.
            Assert.NotEqual(first, token);

            // A stale token is refused by the store; the service fetches the stream's token and tries again.
            var stale = first;
            Assert.True(service.TryUploadLogs(group, "s1", ref stale, new[] { Event(DateTimeOffset.Now, "three") }));
            // The order one, two, three shows that the retried upload was appended after the
            // others and not lost.
            Assert.Equal(new[] { "one", "two", "three" }, CloudWatchTestStore.Events(group, "s1").Select(l => l.Split('\t')[1]));
        }

        [Fact]
        public void EventsOlderThanTheGroupRetentionAreDropped()
        {
            CloudWatchTestStore.NewFolder();
            var group = "group-" + Guid.NewGuid().ToString("N");
            var service = new CloudWatchLogsService(new RecordingLogger()) { RegionName = "us-east-1" };
            string token = null;
            Assert.True(service.TryCreateLogGroupIfNotExist(group));
            Assert.True(service.TryCreateLogStreamIfNotExist(group, "s", ref token));
            // Escaping leaves "group-" plus hex digits unchanged, so the unescaped group name
            // matches the folder that Events reads. The test writes 1 as the retention, expects an
            // event three days old to be dropped and keeps the current one.
            File.WriteAllText(Path.Combine(CloudWatchTestStore.Store, "logs", "us-east-1", group, "retention"), "1");

            Assert.True(service.TryUploadLogs(group, "s", ref token, new[] { Event(DateTimeOffset.Now.AddDays(-3), "old"), Event(DateTimeOffset.Now, "new") }));
            Assert.Equal(new[] { "new" }, CloudWatchTestStore.Events(group, "s").Select(l => l.Split('\t')[1]));
        }

        [Fact]
        public void EngineDropsAFlowWithALoop()
        {
            var logger = new RecordingLogger();
            var container = new UnityContainer();
            // The resolver gets a null container because the flow is refused before any component
            // is resolved.
            container.RegisterInstance<IComponentResolver>(new ComponentResolver(logger, null));
            // "A,B,A" visits A twice, which is the loop that Configure must reject with the exact
            // warning checked below.
            var configuration = new EngineConfiguration(new ComponentConfiguration[0], new FlowDefinitions { Flows = new[] { "A,B,A" } });

            Assert.False(new Engine(container, logger).Configure(configuration));
            Assert.Contains("WARN The data flow definition 'A,B,A' is not valid and will not be used", logger.Lines);
        }

        /// <summary>An input whose runs hold until released, and an output that is never reached.</summary>
        public class HeldInput : ILogInputComponent
        {
            /// <summary>
            /// Both fields are static and shared by every instance. Release is never reset, so
            /// after the test sets it, later waits return at once.
            /// </summary>
            internal static int Runs;
            internal static readonly ManualResetEvent Release = new ManualResetEvent(false);
            public string Id { get; private set; }
            public ComponentType Type { get { return ComponentType.Input; } }
            public bool IsImpaired { get { return false; } }
            public bool Configure(IComponentConfiguration configuration) { Id = configuration.Id; return true; }
            /// <summary>
            /// Each run counts itself and then blocks, keeping the flow busy until Release is set.
            /// </summary>
            public void GetLogData(IContext logContext) { Interlocked.Increment(ref Runs); Release.WaitOne(); }
        }

        public class UnusedOutput : ILogOutputComponent
        {
            public string Id { get; private set; }
            public ComponentType Type { get { return ComponentType.Output; } }
            public bool IsImpaired { get { return false; } }
            public bool Configure(IComponentConfiguration configuration) { Id = configuration.Id; return true; }
            public void SendLogData(IContext context, IEnumerable<ILogData> logData) { }
        }

        [Fact]
        public void EngineStartedAgainWhileRunningDoesNotRunABusyFlowTwice()
        {
            var logger = new RecordingLogger();
            var container = new UnityContainer();
            container.RegisterInstance<IComponentResolver>(new ComponentResolver(logger, container));
            // The components are this test's own classes, named by their assembly-qualified names
            // so they can be resolved by type name.
            var configuration = new EngineConfiguration(new[]
            {
                new ComponentConfiguration { Id = "In", FullName = typeof(HeldInput).AssemblyQualifiedName },
                new ComponentConfiguration { Id = "Out", FullName = typeof(UnusedOutput).AssemblyQualifiedName }
            }, new FlowDefinitions { Flows = new[] { "In,Out" } }) { PollInterval = TimeSpan.FromSeconds(5) };
            var engine = new Engine(container, logger);
            Assert.True(engine.Configure(configuration), engine.ConfigureDiagnosticMessage);
            try
            {
                engine.Start();
                // Waits up to five seconds for the first pass to start the held run.
                Assert.True(SpinWait.SpinUntil(() => HeldInput.Runs == 1, 5000));
                engine.Start();
                // The next pass finds the flow still busy and skips it.
                Thread.Sleep(6000);
                Assert.Equal(1, HeldInput.Runs);
            }
            finally
            {
                engine.Stop();
                // Release is set after Stop so the held thread can finish. Without it, the run
                // would stay blocked after the test ends.
                HeldInput.Release.Set();
            }
        }
    }
}
