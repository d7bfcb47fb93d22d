// Stand-in for the instance metadata service and the messaging service: one HttpListener on 127.0.0.1 that
// serves both from a folder.
//   GET  /latest/<path>        the file <folder>/metadata/<path>; 404 when absent.
//   PUT  /latest/api/token     a new session token; later requests may carry it in X-bellatia-ec2-metadata-token
//                              (a token from an earlier server, cached by a client, is logged and accepted).
//   POST / with X-Amz-Target   a messaging operation (the wire format of the messaging client's marshallers):
//     <folder>/messages/<destination>/<state>/<message id>.json   a message in state pending, delivered,
//                                                                 acknowledged, deleted or failed;
//     <folder>/replies/<message id>/<reply id>.json               a reply's payload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LocalServer
{
    public class LocalServer : IDisposable
    {
        private const string TokenHeader = "X-bellatia-ec2-metadata-token";
        private const string TargetPrefix = "EC2WindowsMessageDeliveryService.";
        private static readonly string[] States = { "pending", "delivered", "acknowledged", "deleted", "failed" };

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly object lockObject = new object();
        private Thread thread;

        public LocalServer(int port, string folder)
        {
            Port = port;
            Folder = Path.GetFullPath(folder);
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public int Port { get; private set; }

        public string Folder { get; private set; }

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: LocalServer.exe <port> <folder>");
                return 2;
            }
            using (var server = new LocalServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine("Serving {0} on http://127.0.0.1:{1}/ (metadata under /latest/); stop with Ctrl+C.", server.Folder, port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true, Name = "LocalServer" };
            thread.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Stop();
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var path = request.Url.AbsolutePath;
                Console.WriteLine("{0} {1}", request.HttpMethod, path);
                if (path.StartsWith("/latest/", StringComparison.Ordinal))
                    ServeMetadata(request, response, Uri.UnescapeDataString(path.Substring("/latest/".Length)));
                else if (request.HttpMethod == "POST" && (request.Headers["X-Amz-Target"] ?? string.Empty).StartsWith(TargetPrefix))
                    ServeMessaging(response, request.Headers["X-Amz-Target"].Substring(TargetPrefix.Length), JObject.Parse(body));
                else
                    Reply(response, 404, "text/plain", "Not Found");
            }
            catch (ServiceError e)
            {
                Reply(response, e.Status, "application/x-amz-json-1.1", new JObject { { "__type", e.Code }, { "message", e.Message } }.ToString());
            }
            catch (Exception e)
            {
                Reply(response, 500, "application/x-amz-json-1.1", new JObject { { "__type", "InternalServerException" }, { "message", e.Message } }.ToString());
            }
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                response.StatusCode = status;
                response.ContentType = contentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception e)
            {
                // The listener may have answered and closed the request itself (e.g. 411 Length Required).
                Console.Error.WriteLine("Could not reply: " + e.Message);
            }
        }

        #region Metadata

        private void ServeMetadata(HttpListenerRequest request, HttpListenerResponse response, string relativePath)
        {
            if (relativePath == "api/token")
            {
                // No TTL header is read here and tokens never expire, whereas the metadata service
                // requires a TTL on this PUT and expires tokens after it.
                if (request.HttpMethod != "PUT")
                {
                    Reply(response, 405, "text/plain", "Method Not Allowed");
                    return;
                }
                var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                lock (lockObject)
                    tokens.Add(token);
                Reply(response, 200, "text/plain", token);
                return;
            }
            var given = request.Headers[TokenHeader];
            bool known;
            lock (lockObject)
                known = given == null || tokens.Contains(given);
            // An unknown token is only logged and the file is still served, whereas the metadata
            // service rejects it with 401.
            if (!known)
                Console.WriteLine("  with a session token this server did not issue");
            var file = Path.GetFullPath(Path.Combine(Folder, "metadata", relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!file.StartsWith(Path.Combine(Folder, "metadata"), StringComparison.Ordinal) || !File.Exists(file))
            {
                Reply(response, 404, "text/plain", "Not Found");
                return;
            }
            Reply(response, 200, "text/plain", File.ReadAllText(file));
        }

        #endregion

        #region Messaging

        private void ServeMessaging(HttpListenerResponse response, string operation, JObject input)
        {
            JObject output;
            lock (lockObject)
            {
                switch (operation)
                {
                    case "GetMessages":
                        output = GetMessages((string) input["Destination"], (string) input["MessagesRequestId"]);
                        break;
                    case "AcknowledgeMessage":
                        output = Move((string) input["MessageId"], "acknowledged", "pending", "delivered");
                        break;
                    case "DeleteMessage":
                        output = Move((string) input["MessageId"], "deleted", "pending", "delivered", "acknowledged", "failed");
                        break;
                    case "FailMessage":
                        output = Move((string) input["MessageId"], "failed", "pending", "delivered", "acknowledged");
                        File.WriteAllText(Path.ChangeExtension(FindMessage((string) input["MessageId"]), ".failure"), (string) input["FailureType"] ?? string.Empty);
                        break;
                    case "SendReply":
                        output = SendReply((string) input["MessageId"], (string) input["ReplyId"], (string) input["Payload"]);
                        break;
                    case "GetEndpoint":
                        output = new JObject { { "Endpoint", string.Format("127.0.0.1:{0}", Port) } };
                        break;
                    default:
                        throw new ServiceError(400, "UnknownOperationException", "Unknown operation " + operation);
                }
            }
            Reply(response, 200, "application/x-amz-json-1.1", output.ToString(Formatting.None));
        }

        /// <summary>
        /// Returns the pending messages of a destination and marks them delivered.
        /// </summary>
        private JObject GetMessages(string destination, string messagesRequestId)
        {
            if (string.IsNullOrEmpty(destination) || destination.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ServiceError(400, "InvalidDestinationException", "Invalid destination " + destination);
            var pending = Path.Combine(Folder, "messages", destination, "pending");
            var messages = new JArray();
            if (Directory.Exists(pending))
            {
                foreach (var file in Directory.GetFiles(pending, "*.json").OrderBy(File.GetLastWriteTimeUtc))
                {
                    var message = JObject.Parse(File.ReadAllText(file));
                    var id = Path.GetFileNameWithoutExtension(file);
                    message["MessageId"] = (string) message["MessageId"] ?? id;
                    message["Destination"] = (string) message["Destination"] ?? destination;
                    messages.Add(new JObject(message.Properties().Select(p => new JProperty(p.Name, (string) p.Value))));
                    Move(id, "delivered", "pending");
                }
            }
            return new JObject { { "Destination", destination }, { "Messages", messages }, { "MessagesRequestId", messagesRequestId } };
        }

        private JObject SendReply(string messageId, string replyId, string payload)
        {
            FindKnownMessage(messageId);
            if (string.IsNullOrEmpty(replyId) || replyId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ServiceError(400, "InvalidReplyIdException", "Invalid reply id " + replyId);
            var folder = Path.Combine(Folder, "replies", messageId);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, replyId + ".json"), payload ?? string.Empty);
            return new JObject();
        }

        private JObject Move(string messageId, string toState, params string[] fromStates)
        {
            var file = FindKnownMessage(messageId);
            var state = Path.GetFileName(Path.GetDirectoryName(file));
            if (!fromStates.Contains(state))
                throw new ServiceError(400, "UnsupportedMessageOperationException", string.Format("Message {0} is {1}.", messageId, state));
            var target = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(file)), toState, Path.GetFileName(file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(file, target);
            return new JObject();
        }

        private string FindKnownMessage(string messageId)
        {
            var file = FindMessage(messageId);
            if (file == null)
                throw new ServiceError(400, "InvalidMessageIdException", "Unknown message " + messageId);
            return file;
        }

        private string FindMessage(string messageId)
        {
            var root = Path.Combine(Folder, "messages");
            if (string.IsNullOrEmpty(messageId) || messageId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(root))
                return null;
            return Directory.GetDirectories(root)
                .SelectMany(d => States.Select(s => Path.Combine(d, s, messageId + ".json")))
                .FirstOrDefault(File.Exists);
        }

        private class ServiceError : Exception
        {
            public ServiceError(int status, string code, string message)
                : base(message)
            {
                Status = status;
                Code = code;
            }

            public int Status { get; private set; }

            public string Code { get; private set; }
        }

        #endregion
    }
}
