/*
 * Checks that a message whose topic no plugin handles ends up failed with the reason
 * "NoHandlerExists". WriteMessage puts a message file in the pending folder of a directory tree
 * that LocalServer serves. The test points the agent's settings at that server on a free port,
 * initializes the agent and its message dispatcher, polls once, and then reads the failure file
 * under the same tree. The settings and Constants.Instance.Init must come before WriteMessage,
 * because the folder path uses the instance id.
 */
using System.IO;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Unity;
using CommonServiceLocator;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Joins the other settings-changing tests in one xUnit collection, whose tests run one after
    /// another.
    /// </summary>
    [Collection("Agent settings")]
    public class MessagingTests
    {
        /// <summary>
        /// Writes folder/messages/&lt;instance id&gt;/pending/&lt;id&gt;.json. The payload is
        /// stored as a JSON string, not as a nested object.
        /// </summary>
        private static void WriteMessage(string folder, string id, string topic, JObject payload)
        {
            var pending = Path.Combine(folder, "messages", Constants.Instance.InstanceId(), "pending");
            Directory.CreateDirectory(pending);
            File.WriteAllText(Path.Combine(pending, id + ".json"), new JObject
            {
                { "MessageId", id }, { "Topic", topic }, { "CreatedDate", "2026-12-13T10:00:00.000Z" },
                { "PayloadDigest", "digest" }, { "Payload", payload.ToString() }
            }.ToString());
        }

        [Fact]
        public void MessageOfATopicNoPluginTakesIsFailedAtTheMessagingService()
        {
            var data = AgentSettings.NewDataDirectory();
            var server = Path.Combine(data, "server");
            var port = AgentSettings.FreePort();
            AgentSettings.Set("MdsEndpoint", string.Format("http://127.0.0.1:{0}/", port));
            AgentSettings.Set("BELLATIAAccessKey", "access");
            AgentSettings.Set("BELLATIASecretKey", "secret");
            Constants.Instance.Init();
            WriteMessage(server, "msg-2", "bellatia.unknown", new JObject());

            using (var localServer = new LocalServer.LocalServer(port, server))
            {
                localServer.Start();
                Initialization.Initialize();
                Initialization.InitializeMessageDispatcher();
                // Poll returning 1 shows that the one pending message was taken in this pass.
                Assert.Equal(1, ServiceLocator.Current.GetInstance<MessageDispatcherPlugin>().Poll());
            }

            var messages = Path.Combine(server, "messages", Constants.Instance.InstanceId());
            // The reason is stored as plain text in <id>.failure inside the failed folder.
            Assert.Equal("NoHandlerExists", File.ReadAllText(Path.Combine(messages, "failed", "msg-2.failure")));
            Directory.Delete(data, true);
        }
    }
}
