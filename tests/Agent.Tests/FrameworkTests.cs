/*
 * Exercises the agent's document, repository, plug-in, status and metadata code against a data
 * directory that AgentSettings creates for each test and Dispose removes. A JSON document with a
 * defaulted String parameter and a StringList parameter is parsed to check placeholder
 * substitution and validation. Repository tests move a document between folders, and bundle tests
 * build zip files on disk and pass them to Ec2SPlugin through a JSON configuration. The metadata
 * test serves a file tree from a LocalServer on a free port. The collection attribute keeps xUnit
 * from running these tests in parallel with other members of the same named collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.SimpleSystemsManagement;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Client.Coral;
using Amazon.ZalraLor.Config.Internal.Metadata;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.Error;
using Amazon.ZalraLor.Config.Internal.Plugins;
using Amazon.ZalraLor.Config.Internal.Repository;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    [Collection("Agent settings")]
    public class FrameworkTests : System.IDisposable
    {
        /// <summary>
        /// Template for the resolver test: text references greeting, which falls back to its
        /// default of hello, and runCommand is exactly the commands placeholder, so a list supplied
        /// for it replaces the whole string with an array.
        /// </summary>
        private const string Document = @"{
  ""schemaVersion"": ""1.0"",
  ""parameters"": {
    ""greeting"": { ""type"": ""String"", ""default"": ""hello"" },
    ""commands"": { ""type"": ""StringList"" }
  },
  ""runtimeConfig"": {
    ""bellatia:runScript"": {
      ""properties"": { ""text"": ""say {{ greeting }} now"", ""runCommand"": ""{{ commands }}"" }
    }
  }
}";

        /// <summary>
        /// xUnit builds the class once per test method, so every test gets its own directory, and
        /// Dispose deletes it recursively afterwards, including the zips written by the bundle
        /// test.
        /// </summary>
        private readonly string dataDirectory = AgentSettings.NewDataDirectory();

        public void Dispose()
        {
            Directory.Delete(dataDirectory, true);
        }

        private static JToken Properties(DocumentDto document)
        {
            // Serialises the runScript entry's properties to a JToken so the tests can index them
            // by name whatever their runtime type.
            return JToken.FromObject(document.RuntimeConfig["bellatia:runScript"].Properties);
        }

        [Fact]
        public void ParameterResolverFillsPlaceholdersFromValuesAndDefaults()
        {
            DocumentDto document;
            // Only commands is supplied and greeting is left out, so the default fills the text
            // placeholder: say {{ greeting }} now becomes say hello now.
            DocumentDto.ParseFromString("resolved", Document,
                new Dictionary<string, List<string>> { { "commands", new List<string> { "dir", "echo" } } }, out document);

            Assert.Equal("say hello now", (string) Properties(document)["text"]);
            Assert.Equal(new[] { "dir", "echo" }, Properties(document)["runCommand"].ToObject<string[]>());

            // A list where a String parameter is expected is refused.
            Assert.Throws<InvalidSsmMessageException>(() => DocumentDto.ParseFromString("refused", Document,
                new Dictionary<string, List<string>> { { "greeting", new List<string> { "a", "b" } }, { "commands", new List<string> { "x" } } },
                out document));
        }

        [Fact]
        public void DocumentIsParsedAndValidatedAndOneWithoutSchemaVersionIsRefused()
        {
            DocumentDto document;
            // Schema version 1.2 with an empty runtimeConfig and no parameter values parses, and
            // the id passed in is kept as DocumentId.
            DocumentDto.ParseFromString("plain", "{\"schemaVersion\":\"1.2\",\"runtimeConfig\":{}}", null, out document);
            Assert.Equal("plain", document.DocumentId);

            // A missing schemaVersion surfaces from deserialisation as a
            // JsonSerializationException, while the unknown version 9.9 is refused by validation
            // with InvalidDocumentException.
            Assert.Throws<JsonSerializationException>(() => DocumentDto.ParseFromString("nameless", "{\"runtimeConfig\":{}}", null, out document));
            Assert.Throws<InvalidDocumentException>(() => DocumentDto.ParseFromString("future", "{\"schemaVersion\":\"9.9\"}", null, out document));
        }

        [Fact]
        public void RepositoryTakesSubmittedDocumentFromTodoToCurrent()
        {
            var repository = new DocumentRepository();
            repository.PersistDocument("doc1", "{\"schemaVersion\":\"1.0\",\"runtimeConfig\":{}}");
            repository.SubmitDocument("doc1", true);
            Assert.True(File.Exists(repository.GetDocumentPath("doc1", DocumentRepositoryType.Todo)));

            Assert.Equal(new[] { "doc1" }, repository.GetNextDocumentsToRun());
            Assert.True(File.Exists(repository.GetDocumentPath("doc1", DocumentRepositoryType.Current)));
            Assert.False(File.Exists(repository.GetDocumentPath("doc1", DocumentRepositoryType.Todo)));
        }

        private static Result ApplyBundle(string action, string name, string zip)
        {
            // The plug-in configuration is a JSON array with one entry, and the version 1.2.0
            // names the folder under the bundles directory that the install assertion reads from.
            var configuration = new JArray(new JObject
            {
                { "action", action }, { "name", name }, { "version", "1.2.0" }, { "source", zip }
            }).ToString();
            return new Ec2SPlugin().Apply(new PluginApplyContext { Log = LogFactory.GetLogger(typeof(FrameworkTests)) },
                new PluginArgs { PluginConfiguration = configuration });
        }

        [Fact]
        public void Ec2SPluginInstallsBundleZipGivenByLocalPath()
        {
            var empty = Path.Combine(dataDirectory, "empty.zip");
            var zip = Path.Combine(dataDirectory, "bundle.zip");
            // Both archives hold readme.txt, but only bundle.zip also carries this test assembly,
            // whose SleepPlugin the repository is expected to report under test:sleep.
            foreach (var path in new[] { empty, zip })
                using (var archive = ZipFile.Create(path))
                {
                    // BeginUpdate and CommitUpdate bracket the additions, and SharpZipLib writes
                    // the entries to the archive only on commit.
                    archive.BeginUpdate();
                    archive.Add(new StringDataSource("plugin content"), "readme.txt");
                    if (path == zip)
                        archive.Add(typeof(SleepPlugin).Assembly.Location, "Agent.Tests.dll");
                    archive.CommitUpdate();
                }
            var repository = new BundleRepository();

            var result = ApplyBundle("Install", "TestBundle", zip);
            // The plug-in's standard output is the assertion message, so a failed install shows
            // its reason.
            Assert.True(ResultStatus.Success == result.Status, result.ResultStandardOut);
            Assert.Equal("plugin content", File.ReadAllText(Path.Combine(Constants.Instance.BundlesDirectory, "TestBundle", "1.2.0", "readme.txt")));
            PluginStateDto plugin;
            Assert.True(repository.TryGetPlugin("test:sleep", out plugin));

            // Disabling the bundle takes its plug-ins out of the active ones.
            Assert.Equal(ResultStatus.Success, ApplyBundle("Disable", "TestBundle", zip).Status);
            Assert.False(repository.TryGetPlugin("test:sleep", out plugin));

            // A bundle without a plug-in assembly, and a name shorter than five characters, fail validation.
            Assert.Equal(ResultStatus.Failed, ApplyBundle("Install", "EmptyBundle", empty).Status);
            // Reuses the valid zip so that only the name can cause this failure.
            Assert.Equal(ResultStatus.Failed, ApplyBundle("Install", "Tiny", zip).Status);
        }

        [Fact]
        public void SuccessIsReportedAsSuccessAndBundleVersionsAboveZeroAreValid()
        {
            // Assert.Same checks reference identity, so each conversion must return the very
            // Success instance of the status type, not an equal copy.
            Assert.Same(AssociationStatusName.Success, ResultStatus.Success.ConvertToAssociationStatusName());
            Assert.Same(CommandInvocationStatus.Success, ResultStatus.Success.ConvertToCommandInvocationStatusName());

            string message;
            Assert.True(ValidationUtils.ValidateVersion(new System.Version("2.0"), out message), message);
            // Version 0.0 is refused while 2.0 passes; the returned message appears only if the
            // first assertion fails.
            Assert.False(ValidationUtils.ValidateVersion(new System.Version("0.0"), out message));
        }

        [Fact]
        public void InstanceMetadataReadsInstanceIdFromMetadataService()
        {
            var port = AgentSettings.FreePort();
            Directory.CreateDirectory(Path.Combine(dataDirectory, "server", "metadata", "meta-data"));
            // Only the instance-id file is written, so other metadata paths have nothing behind
            // them.
            File.WriteAllText(Path.Combine(dataDirectory, "server", "metadata", "meta-data", "instance-id"), "i-0feedbeef");
            AgentSettings.Set("MetadataBaseAddress", string.Format("http://127.0.0.1:{0}/latest/", port));
            // Clearing OverrideInstanceId leaves InstanceMetadata to ask the local server instead
            // of using a configured id.
            AgentSettings.Set("OverrideInstanceId", null);
            using (var server = new LocalServer.LocalServer(port, Path.Combine(dataDirectory, "server")))
            {
                server.Start();
                var metadata = new InstanceMetadata();
                Assert.Equal("i-0feedbeef", metadata.InstanceId);
                // instance-type has no file on the server, so the request fails with a
                // WebException.
                Assert.ThrowsAny<System.Net.WebException>(() => metadata.GetMetadata("meta-data/instance-type"));
            }
        }

        /// <summary>
        /// Lets SharpZipLib add an in-memory string as a zip entry; GetSource builds a new UTF-8
        /// stream on each call, so the library never reads from a used stream.
        /// </summary>
        internal class StringDataSource : IStaticDataSource
        {
            private readonly string text;

            public StringDataSource(string text)
            {
                this.text = text;
            }

            public Stream GetSource()
            {
                return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
            }
        }
    }
}
