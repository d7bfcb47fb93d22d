using System.IO;
using System.Linq;
using Amazon.ZalraLor.Config.Internal.MessageDispatcher;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Unity;
using CommonServiceLocator;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.Tests
{
    [Collection("Agent settings")]
    public class MessagingTests
    {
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
        public void DispatcherFetchesMessagesRunsTheCommandAndRepliesThroughTheMessagingService()
        {
            var data = AgentSettings.NewDataDirectory();
            var server = Path.Combine(data, "server");
            var port = AgentSettings.FreePort();
            AgentSettings.Set("MdsEndpoint", string.Format("http://127.0.0.1:{0}/", port));
            AgentSettings.Set("BELLATIAAccessKey", "access");
            AgentSettings.Set("BELLATIASecretKey", "secret");
            Constants.Instance.Init();

            var command = new JObject
            {
                { "CommandId", "cmd-1" }, { "DocumentName", "RunScript" },
                { "DocumentContent", new JObject { { "schemaVersion", "1.2" }, { "runtimeConfig", new JObject() } } }
            };
            WriteMessage(server, "msg-1", "bellatia.ssm.sendCommand.test", command);
            WriteMessage(server, "msg-2", "bellatia.unknown", command);

            using (var localServer = new LocalServer.LocalServer(port, server))
            {
                localServer.Start();
                Initialization.Initialize();
                Initialization.InitializeMessageDispatcher();
                var dispatcher = ServiceLocator.Current.GetInstance<MessageDispatcherPlugin>();

                Assert.Equal(2, dispatcher.Poll());
            }

            var messages = Path.Combine(server, "messages", Constants.Instance.InstanceId());
            Assert.True(File.Exists(Path.Combine(messages, "acknowledged", "msg-1.json")));
            var reply = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(server, "replies", "msg-1")).Single()));
            Assert.Equal("InProgress", (string) reply["documentStatus"]);
            Assert.True(File.Exists(Path.Combine(Constants.Instance.DocumentTodo, "msg-1" + Constants.Instance.DocumentExtension)));

            // A topic no plugin takes is failed at the service.
            Assert.Equal("NoHandlerExists", File.ReadAllText(Path.Combine(messages, "failed", "msg-2.failure")));
            Directory.Delete(data, true);
        }
    }
}
