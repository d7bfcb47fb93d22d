using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Main.CLI.Model;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The command-line program as Program.Main joins it: a CliAgent with the real ServiceClient on a temporary
    /// store; what it prints is read from its log.
    /// </summary>
    [Collection("Agent settings")]
    public class CliTests : IDisposable
    {
        /// <summary>
        /// The smallest document the tests treat as valid: schema version 1.0 and one plugin "p"
        /// with no properties. The submit test sets it against a schema version 0.9 document, which
        /// is refused.
        /// </summary>
        private const string Document = "{ \"schemaVersion\": \"1.0\", \"runtimeConfig\": { \"p\": { \"properties\": {} } } }";

        /// <summary>
        /// Runs before the constructor, so app settings and environment variables already point at
        /// the new folder when the appender is attached.
        /// </summary>
        private readonly string dataDirectory = AgentSettings.NewDataDirectory();
        private readonly MemoryAppender output = new MemoryAppender();
        /// <summary>
        /// Loggers named under "Amazon.ZalraLor" pass their events up the log4net hierarchy to this
        /// logger's appenders.
        /// </summary>
        private readonly Logger projectLogger = (Logger) ((Hierarchy) LogManager.GetRepository()).GetLogger("Amazon.ZalraLor");

        public CliTests()
        {
            // Program.Main's log4net file resets the root logger, so the output is read from the project's loggers.
            projectLogger.AddAppender(output);
            // log4net's Hierarchy treats an unconfigured repository as disabled and drops every
            // event, so the flag is set for the appender to receive anything.
            projectLogger.Repository.Configured = true;
        }

        public void Dispose()
        {
            // Detaches the appender so later tests do not collect this instance's events.
            projectLogger.RemoveAppender(output);
        }

        /// <summary>
        /// Returns only the messages of this one call, because the appender is cleared first; a
        /// test that calls Run several times sees each output separately.
        /// </summary>
        private string Run(params string[] args)
        {
            output.Clear();
            new CliAgent().Execute(args);
            return string.Join(Environment.NewLine, output.GetEvents().Select(e => e.RenderedMessage));
        }

        /// <summary>
        /// For example, "good" maps to &lt;data folder&gt;/Documents/Store/good.json, the place
        /// where the CLI keeps submitted documents.
        /// </summary>
        private string StorePath(string name)
        {
            return Path.Combine(dataDirectory, "Documents", "Store", name + ".json");
        }

        /// <summary>
        /// Writes into the root of the data folder, not into the store, and returns the full path
        /// for options such as -d.
        /// </summary>
        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(dataDirectory, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ProgramPrintsHelpAndRunsNothing()
        {
            output.Clear();
            // Calls the assembly's entry point by reflection, so the program's own startup runs.
            // The string array is wrapped in an object array because Main takes one array
            // parameter.
            typeof(CliAgent).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-a", "--help" } });
            var text = string.Join(Environment.NewLine, output.GetEvents().Select(e => e.RenderedMessage));

            Assert.Contains("Usage:", text);
            Assert.Contains("--document-result", text);
            Assert.DoesNotContain("--allow-downgrade", text);
            // With --help given, -a is not carried out, so no Commands folder is created.
            Assert.False(Directory.Exists(Path.Combine(dataDirectory, "Commands")));
        }

        [Fact]
        public void ParseErrorIsReportedWithHelpAndStopsTheRun()
        {
            // -d with no value makes the parser fail.
            var text = Run("-a", "-d");
            Assert.Contains("Option 'd' requires a value.", text);
            Assert.Contains("Usage:", text);
            // The parse error stops the run before the apply marker is written.
            Assert.False(File.Exists(Path.Combine(dataDirectory, "Commands", "ReapplyConfiguration.txt")));
        }

        [Fact]
        public void ApplyLeavesTheReapplyMarker()
        {
            // The option is written in mixed case, and the test expects it to be taken as the
            // apply option.
            Run("--Apply-Configuration");
            Assert.True(File.Exists(Path.Combine(dataDirectory, "Commands", "ReapplyConfiguration.txt")));
        }

        [Fact]
        public void DocumentFileIsStoredAndQueuedAndAnInvalidOneIsRefused()
        {
            Assert.Contains("Sucessfully submitted document with Id=good", Run("-d", WriteFile("good.json", Document)));
            Assert.True(File.Exists(StorePath("good")));
            Assert.True(File.Exists(Path.Combine(dataDirectory, "Documents", "Todo", "good.json")));

            // A schema version of 0.9 makes the submit fail, and nothing is stored.
            Assert.Contains("SubmitDocument failed", Run("-d", WriteFile("old.json", "{ \"schemaVersion\": \"0.9\" }")));
            Assert.False(File.Exists(StorePath("old")));
        }

        [Fact]
        public void StoredDocumentsAreListedAndSubmittedByName()
        {
            // The store folder is created by hand so the document can be placed in it without
            // submitting it.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath("stored")));
            File.WriteAllText(StorePath("stored"), Document);

            Assert.Contains("| stored", Run("-l"));
            Run("-s", "stored");
            Assert.True(File.Exists(Path.Combine(dataDirectory, "Documents", "Todo", "stored.json")));
            // For an unknown name the output contains the exception type's name.
            Assert.Contains("FileNotFoundException", Run("-s", "missing"));
        }

        [Fact]
        public void CompletedDocumentsAndResultsAreShown()
        {
            // As the service leaves them: the document in Completed, its state, its result file.
            Directory.CreateDirectory(Path.Combine(dataDirectory, "Documents", "Completed"));
            File.WriteAllText(Path.Combine(dataDirectory, "Documents", "Completed", "done.json"), Document);
            // The result file sits in the data folder root. Its full path goes into the state file
            // through JsonConvert.ToString, which adds the quotes and escapes backslashes.
            var result = WriteFile("done.Result.r1.txt", "{ \"schemaVersion\": \"1.0\", \"runtimeStatusCounts\": { \"Success\": 1 }, " +
                "\"runtimeConfig\": { \"p\": { \"result\": { \"status\": \"Success\", \"standardOut\": \"said hello\" } } } }");
            Directory.CreateDirectory(Path.Combine(dataDirectory, "DocumentState"));
            File.WriteAllText(Path.Combine(dataDirectory, "DocumentState", "done.txt"),
                "{ \"status\": \"Success\", \"documentId\": \"done\", \"lastRunId\": \"r1\", \"lastResultFileName\": " +
                Newtonsoft.Json.JsonConvert.ToString(result) + " }");

            // -r prints a table row with the id, status and last run id, each padded to its
            // column.
            Assert.Contains("| done         | Success | r1    |", Run("-r"));
            var brief = Run("-o", "done");
            Assert.Contains("| Plugin p ", brief);
            Assert.DoesNotContain("said hello", brief);
            // Only -v adds the plugin's standard output to the -o report.
            Assert.Contains("said hello", Run("-o", "done", "-v"));
        }

        [Fact]
        public void VersionOptionReportsTheInstalledService()
        {
            // The service executable is expected next to the test binaries, and its file version
            // must appear in the output.
            var service = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ec2Config.LegacyConfiguration.exe");
            Assert.Contains("Ec2Config version: " + FileVersionInfo.GetVersionInfo(service).FileVersion, Run("--ec2config-version"));
        }
    }
}
