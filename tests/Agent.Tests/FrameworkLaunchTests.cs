/*
 * Runs the agent framework end to end, each test in a fresh application domain so the framework's
 * process-wide state starts anew. Work arrives through the document repository, a reapply marker
 * in the command folder, a local message server or the offline commands folder. The tests then
 * poll the file system with WaitFor until a completed-state file, status line or server-side file
 * appears. Settings are set before Launch, and the framework is shut down at the end of each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using CommonServiceLocator;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// A document step for the tests ("test:sleep"): sleeps the given seconds or until it is asked to stop, and
    /// first writes the file named by "startedFile" when given; its output file in the working folder tells how it ended.
    /// </summary>
    public class SleepPlugin : IConfigPlugin
    {
        /// <summary>
        /// Set by RequestStop and awaited by Apply, so a stop ends the sleep early. Once signalled
        /// it stays set, so a later Apply on the same instance returns at once as cancelled.
        /// </summary>
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);

        public string FriendlyName
        {
            get { return "test:sleep"; }
        }

        /// <summary>
        /// The stop type is ignored; any stop releases the wait.
        /// </summary>
        public void RequestStop(StopType stopType)
        {
            stopEvent.Set();
        }

        /// <summary>
        /// With seconds 600 and a started file, Apply writes the started file, then "sleeping" to
        /// stdout.txt, then waits. A stop within 600 s appends " stopped" and returns Cancelled;
        /// otherwise it appends " slept" and returns Success. The tests match these words in
        /// results, replies and output files.
        /// </summary>
        public Result Apply(PluginApplyContext context, PluginArgs pluginArgs)
        {
            // The step's properties object. After parameter substitution "seconds" may be a string
            // such as "1", which the int cast converts.
            var properties = JObject.Parse(pluginArgs.PluginConfiguration);
            if ((string) properties["startedFile"] != null)
                File.WriteAllText((string) properties["startedFile"], "started");
            // The working folder may not exist yet when the step starts.
            Directory.CreateDirectory(context.WorkingDirectory);
            var output = Path.Combine(context.WorkingDirectory, "stdout.txt");
            File.WriteAllText(output, "sleeping");
            var stopped = stopEvent.WaitOne(TimeSpan.FromSeconds((int) properties["seconds"]));
            File.AppendAllText(output, stopped ? " stopped" : " slept");
            return new Result { Status = stopped ? ResultStatus.Cancelled : ResultStatus.Success, ResultStandardOut = stopped ? "stopped" : "slept" };
        }
    }

    /// <summary>
    /// The framework as the service launches it, each test in an application domain of its own: the container,
    /// the hard stop and the scheduler live once per process.
    /// </summary>
    [Collection("Agent settings")]
    public class FrameworkLaunchTests
    {
        private const string InstanceId = "i-0123456789abcdef0";

        /// <summary>
        /// Copies the current domain's setup with shadow copying off and runs the delegate inside
        /// the new domain through RunTest. Assertion exceptions do not cross domains, so any
        /// failure comes back as text under "failure" and is asserted here with that text as the
        /// message.
        /// </summary>
        private static void InNewDomain(CrossAppDomainDelegate test)
        {
            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ShadowCopyFiles = "false";
            var domain = AppDomain.CreateDomain("framework-" + Guid.NewGuid().ToString("N"), null, setup);
            domain.SetData("test", test);
            domain.DoCallBack(RunTest);
            var failure = (string) domain.GetData("failure");
            Assert.True(failure == null, failure);
        }

        /// <summary>
        /// Runs the domain's test and keeps its failure as text (assertion exceptions do not cross domains).
        /// </summary>
        private static void RunTest()
        {
            try
            {
                ((CrossAppDomainDelegate) AppDomain.CurrentDomain.GetData("test"))();
            }
            catch (Exception e)
            {
                // ToString keeps the stack trace, which becomes the assertion message in the
                // calling domain.
                AppDomain.CurrentDomain.SetData("failure", e.ToString());
            }
        }

        /// <summary>
        /// Shortens the timings: no first-boot wait, a 5 s hard stop (the bound in the shutdown
        /// test) and 1 s message polling. Launch is expected to throw at its final step, and the
        /// returned framework is then used as running.
        /// </summary>
        private static Amazon.ZalraLor.Config.Internal.Framework.Framework Launch(string dataDirectory)
        {
            AgentSettings.Set("FirstBootConfigurationWaitTimeInSeconds", "0");
            AgentSettings.Set("HardStopPluginExecutionTimeoutInSeconds", "5");
            AgentSettings.Set("MessagePollMinSeconds", "1");
            Constants.Instance.Init();
            var framework = new Amazon.ZalraLor.Config.Internal.Framework.Framework();
            // The last step trims the working set through a Windows DLL, which this runtime lacks.
            Assert.Throws<DllNotFoundException>(() => framework.Launch());
            return framework;
        }

        private static void Submit(string id, string document)
        {
            // As the CLI's -d does: persist in the store, queue.
            var repository = ServiceLocator.Current.GetInstance<IDocumentRepository>();
            repository.PersistDocument(id, document);
            repository.SubmitDocument(id, true);
        }

        /// <summary>
        /// Polls every 200 ms and returns false on timeout instead of throwing, so each caller
        /// asserts with its own message. The default 60 s allows about 300 checks.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Waits for the document's JSON in the completed folder, fails with "&lt;id&gt; did not
        /// complete" on timeout, then loads the saved state.
        /// </summary>
        private static DocumentStateDto CompletedState(string id, int seconds = 60)
        {
            Assert.True(WaitFor(() => File.Exists(Path.Combine(Constants.Instance.DocumentCompleted, id + ".json")), seconds), id + " did not complete");
            return DocumentStateDto.LoadState(id);
        }

        /// <summary>
        /// Builds {"properties":{"seconds":n,"startedFile":...}}; a missing started file is stored
        /// as JSON null, which Apply treats as absent. For example, Sleep(0) gives a step that
        /// answers "slept" at once.
        /// </summary>
        private static string Sleep(int seconds, string startedFile = null)
        {
            return new JObject { { "properties", new JObject { { "seconds", seconds }, { "startedFile", startedFile } } } }.ToString();
        }

        [Fact]
        public void DocumentOfSeveralStepsRunsAndKeepsItsResultAndUploadsItsLogs()
        {
            InNewDomain(() =>
            {
                // Log upload goes to the local store, so the uploaded stdout.txt is later looked
                // for under data/store/s3/agent-logs/runs, bucket then key.
                var data = AgentSettings.NewDataDirectory();
                AgentSettings.Set("S3LogUpload", "true");
                AgentSettings.Set("S3LogBucket", "agent-logs");
                AgentSettings.Set("S3LogKey", "runs");
                AgentSettings.Set("SpecialRegions", "us-east-1");
                // The bundle holds this test assembly and is installed as TestBundle 1.2.0; the
                // test later checks that folder exists in the bundles directory.
                var zip = Path.Combine(data, "bundle.zip");
                using (var archive = ZipFile.Create(zip))
                {
                    archive.BeginUpdate();
                    archive.Add(typeof(SleepPlugin).Assembly.Location, "Agent.Tests.dll");
                    archive.CommitUpdate();
                }
                var framework = Launch(data);
                try
                {
                    var install = new JArray(new JObject { { "action", "Install" }, { "name", "TestBundle" }, { "version", "1.2.0" }, { "source", zip } });
                    // The CloudWatch plug-in is a program in the service's folder; it names the host from COMPUTERNAME.
                    if (Environment.GetEnvironmentVariable("COMPUTERNAME") == null)
                        Environment.SetEnvironmentVariable("COMPUTERNAME", "test-host");
                    // One flow, "Files,Logs", sends *.log files from the data folder to log group
                    // "app" with the instance as stream name.
                    var cloudWatch = new JObject { { "EngineConfiguration", new JObject { { "PollInterval", "00:00:05" },
                        { "Components", new JArray(new JObject { { "Id", "Files" }, { "FullName", "BELLATIA.EC2.Windows.CloudWatch.CustomLog.CustomLogInputComponent" },
                            { "Parameters", new JObject { { "LogDirectoryPath", data }, { "TimestampFormat", "yyyy-MM-dd HH:mm:ss" }, { "Encoding", "UTF-8" }, { "Filter", "*.log" } } } },
                            new JObject { { "Id", "Logs" }, { "FullName", "BELLATIA.EC2.Windows.CloudWatch.CloudWatchLogsOutput" },
                            { "Parameters", new JObject { { "LogGroup", "app" }, { "LogStream", "{instance_id}" }, { "Region", "us-east-1" } } } }) },
                        { "Flows", new JObject { { "Flows", new JArray("Files,Logs") } } } } } };
                    // Three steps in one document: the bundle install, a zero-second sleep and the
                    // log configuration.
                    Submit("twoSteps", "{\"schemaVersion\":\"1.0\",\"runtimeConfig\":{\"bellatia:plugins\":{\"properties\":" + install +
                                       "},\"test:sleep\":" + Sleep(0) + ",\"bellatia:cloudWatch\":{\"properties\":" + cloudWatch + "}}}");

                    var state = CompletedState("twoSteps");
                    Assert.Equal(ResultStatus.Success, state.Status);
                    var result = JObject.Parse(File.ReadAllText(state.LastResultFile));
                    // Each step's pluginResult text is checked separately in the saved result
                    // file.
                    Assert.Contains("Success", (string) result["runtimeConfig"]["bellatia:plugins"]["pluginResult"]);
                    Assert.Contains("slept", (string) result["runtimeConfig"]["test:sleep"]["pluginResult"]);
                    Assert.Contains("configured successfully", (string) result["runtimeConfig"]["bellatia:cloudWatch"]["pluginResult"]);
                    Assert.True(Directory.Exists(Path.Combine(Constants.Instance.BundlesDirectory, "TestBundle", "1.2.0")));
                    Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "store", "s3", "agent-logs", "runs"), "stdout.txt", SearchOption.AllDirectories));
                }
                finally
                {
                    framework.Shutdown();
                }
            });
        }

        [Fact]
        public void AssociatedDocumentIsFetchedAndAppliedAndTheReapplyMarkerAppliesItAgain()
        {
            InNewDomain(() =>
            {
                var data = AgentSettings.NewDataDirectory();
                // A local store with documents, associations per instance and status files, all
                // read by the framework instead of a remote service.
                var store = Path.Combine(data, "store", "ssm");
                Directory.CreateDirectory(Path.Combine(store, "documents"));
                // The document declares "seconds" with default "0" and uses it through a {{
                // seconds }} placeholder.
                File.WriteAllText(Path.Combine(store, "documents", "SleepConfig.json"),
                    "{\"schemaVersion\":\"1.0\",\"parameters\":{\"seconds\":{\"type\":\"String\",\"default\":\"0\"}}," +
                    "\"runtimeConfig\":{\"test:sleep\":{\"properties\":{\"seconds\":\"{{ seconds }}\"}}}}");
                Directory.CreateDirectory(Path.Combine(store, "associations", InstanceId));
                // The association overrides the parameter to 1, so the step sleeps one second.
                File.WriteAllText(Path.Combine(store, "associations", InstanceId, "SleepConfig"), "seconds=1\n");
                var status = Path.Combine(store, "status", InstanceId, "SleepConfig.txt");
                // Counts status lines that report test:sleep as successful; each application adds
                // one line, so the count tracks the runs.
                Func<int> successes = () => File.Exists(status) ? File.ReadAllLines(status).Count(l => l.Contains("test:sleep={Success}")) : 0;
                var framework = Launch(data);
                try
                {
                    // As the CLI's -a does: a new marker in the command folder.
                    File.WriteAllText(Path.Combine(Constants.Instance.CommandRepositoryDirectory, "ReapplyConfiguration.txt"), "now");
                    Assert.True(WaitFor(() => successes() == 1), "the association was not applied");
                    Assert.Equal(ResultStatus.Success, CompletedState("SleepConfig").Status);

                    // The marker is deleted and rewritten so that the framework sees a new marker,
                    // and the count must reach 2.
                    File.Delete(Path.Combine(Constants.Instance.CommandRepositoryDirectory, "ReapplyConfiguration.txt"));
                    File.WriteAllText(Path.Combine(Constants.Instance.CommandRepositoryDirectory, "ReapplyConfiguration.txt"), "again");
                    Assert.True(WaitFor(() => successes() == 2), "the association was not applied again");
                }
                finally
                {
                    framework.Shutdown();
                }
            });
        }

        [Fact]
        public void SendCommandIsAcknowledgedRunAndRepliedAndACancelStopsALongOne()
        {
            InNewDomain(() =>
            {
                var data = AgentSettings.NewDataDirectory();
                // A free local port for the message server, which the endpoint setting points at.
                var port = AgentSettings.FreePort();
                AgentSettings.Set("MdsEndpoint", string.Format("http://127.0.0.1:{0}/", port));
                AgentSettings.Set("BELLATIAAccessKey", "local");
                AgentSettings.Set("BELLATIASecretKey", "local");
                var server = Path.Combine(data, "server");
                // Messages written here are picked up by the agent; the server records them under
                // acknowledged and deleted, which the test checks.
                var pending = Path.Combine(server, "messages", InstanceId, "pending");
                Directory.CreateDirectory(pending);
                // Writes one message file named by its id, with the topic and the payload as a
                // JSON string.
                Action<string, string, JObject> send = (id, topic, payload) => File.WriteAllText(Path.Combine(pending, id + ".json"),
                    new JObject { { "Topic", topic }, { "CreatedDate", "2026-01-01T00:00:00Z" }, { "Payload", payload.ToString() } }.ToString());
                // Each command gets a new CommandId and a sleep step of the given length.
                Func<int, string, JObject> command = (seconds, started) => new JObject
                {
                    { "DocumentContent", JObject.Parse("{\"schemaVersion\":\"1.2\",\"runtimeConfig\":{\"test:sleep\":" + Sleep(seconds, started) + "}}") },
                    { "CommandId", Guid.NewGuid().ToString() }, { "DocumentName", "Sleep" }
                };
                // Joins every reply file for a message id, or returns empty text before any reply
                // exists.
                Func<string, string> replies = id => Directory.Exists(Path.Combine(server, "replies", id))
                    ? string.Join("\n", Directory.GetFiles(Path.Combine(server, "replies", id)).Select(File.ReadAllText)) : "";
                using (var local = new LocalServer.LocalServer(port, server))
                {
                    local.Start();
                    var framework = Launch(data);
                    try
                    {
                        // A zero-second command must be deleted and replied to with Success and
                        // "slept".
                        send("quick", "bellatia.ssm.sendCommand.1", command(0, null));
                        Assert.True(WaitFor(() => File.Exists(Path.Combine(server, "messages", InstanceId, "deleted", "quick.json"))), "not deleted");
                        Assert.Contains("\"documentStatus\":\"Success\"", replies("quick"));
                        Assert.Contains("slept", replies("quick"));

                        var started = Path.Combine(data, "started");
                        // A 600 s command, first confirmed running through its started file and
                        // its acknowledged record.
                        send("long", "bellatia.ssm.sendCommand.1", command(600, started));
                        Assert.True(WaitFor(() => File.Exists(started)), "long command did not start");
                        Assert.True(File.Exists(Path.Combine(server, "messages", InstanceId, "acknowledged", "long.json")));
                        // The cancel names the long message's id. The 60 s wait for deletion and
                        // the Cancelled reply therefore proves the stop cut the 600 s sleep short.
                        send("cancel", "bellatia.ssm.cancelCommand.1", new JObject { { "cancelMessageId", "long" } });
                        Assert.True(WaitFor(() => File.Exists(Path.Combine(server, "messages", InstanceId, "deleted", "long.json"))), "not deleted");
                        Assert.Contains("\"documentStatus\":\"Cancelled\"", replies("long"));
                    }
                    finally
                    {
                        framework.Shutdown();
                    }
                }
            });
        }

        [Fact]
        public void InOfflineModeCommandFilesOfTheCommandsFolderRun()
        {
            InNewDomain(() =>
            {
                AgentSettings.Set("OfflineModeEnabled", "true");
                AgentSettings.Set("BELLATIAAccessKey", "local");
                AgentSettings.Set("BELLATIASecretKey", "local");
                var framework = Launch(AgentSettings.NewDataDirectory());
                try
                {
                    // The commands folder may not exist yet in a fresh data folder.
                    Directory.CreateDirectory(Constants.Instance.NewCommandsDirectory);
                    // A command file pairs the document under "ssmDocument" with its parameters.
                    File.WriteAllText(Path.Combine(Constants.Instance.NewCommandsDirectory, "offline1"),
                        "{\"ssmDocument\":{\"schemaVersion\":\"1.2\",\"runtimeConfig\":{\"test:sleep\":" + Sleep(0) + "}},\"parameters\":{}}");

                    // Each reply to the messaging service, which offline mode lacks, is retried for 45 seconds first.
                    Assert.Equal(ResultStatus.Success, CompletedState("123456789012.offline1." + InstanceId, 120).Status);
                    // After the run the command file appears under the executed-commands folder,
                    // with the same 120 s allowance.
                    Assert.True(WaitFor(() => File.Exists(Path.Combine(Constants.Instance.ExecutedCommandsDirectory, "offline1")), 120));
                }
                finally
                {
                    framework.Shutdown();
                }
            });
        }

        [Fact]
        public void DocumentWithUnknownPluginFailsWithTheReason()
        {
            InNewDomain(() =>
            {
                var framework = Launch(AgentSettings.NewDataDirectory());
                try
                {
                    // A step named after a plugin that does not exist.
                    Submit("unknown", "{\"schemaVersion\":\"1.0\",\"runtimeConfig\":{\"test:noSuchPlugin\":{\"properties\":{}}}}");

                    var state = CompletedState("unknown");
                    Assert.Equal(ResultStatus.Failed, state.Status);
                    // The reason for the failure is kept in the result file's DocumentTraceOutput.
                    Assert.Contains("Plugin details cannot be found in repository with given plugin name test:noSuchPlugin",
                        (string) JObject.Parse(File.ReadAllText(state.LastResultFile))["DocumentTraceOutput"]);
                }
                finally
                {
                    framework.Shutdown();
                }
            });
        }

        [Fact]
        public void ShutdownDuringALongDocumentStopsWithinTheHardStopTimeout()
        {
            InNewDomain(() =>
            {
                var data = AgentSettings.NewDataDirectory();
                var framework = Launch(data);
                var started = Path.Combine(data, "started");
                // Submitted without try/finally because the test measures Shutdown itself.
                Submit("long", "{\"schemaVersion\":\"1.0\",\"runtimeConfig\":{\"test:sleep\":" + Sleep(600, started) + "}}");
                Assert.True(WaitFor(() => File.Exists(started)), "long document did not start");

                var watch = Stopwatch.StartNew();
                framework.Shutdown();
                // The bound is the 5 s hard stop set in Launch plus one second of margin.
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 5 + 1);
                // Exactly one stdout.txt exists under the data folder, and its "stopped" ending
                // shows the step returned through its stop event, not its 600 s timeout.
                Assert.EndsWith("stopped", File.ReadAllText(Directory.GetFiles(data, "stdout.txt", SearchOption.AllDirectories).Single()));
            });
        }
    }
}
