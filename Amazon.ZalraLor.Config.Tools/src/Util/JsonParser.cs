/*
 * Parses JSON text into a string-keyed dictionary, serializes objects back to JSON text, and
 * checks JSON text against a JSON schema while collecting validation messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;

namespace Amazon.ZalraLor.Config.Tools.Util
{
    public class JsonParser
    {
        public static IDictionary<string, object> ParseJson(string json)
        {
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<IDictionary<string, object>>(json);
        }

        public static string ToJson(object map, bool addNewLines)
        {
            return JsonConvert.SerializeObject(map, addNewLines ? Formatting.Indented : Formatting.None);
        }

        /// <summary>
        /// Schema checks run as Deserialize pulls tokens through the validating reader. The handler
        /// collects each message, and the parsed result is discarded. True means no messages were
        /// raised; malformed JSON throws from Deserialize instead.
        /// </summary>
        public static bool ValidateJson(string json, string schema, out IList<string> validationMessages)
        {
            var reader = new JsonValidatingReader(new JsonTextReader(new StringReader(json)));
            reader.Schema = JsonSchema.Parse(schema);
            var messages = new List<string>();
            reader.ValidationEventHandler += (o, a) => messages.Add(a.Message);
            var serializer = new Newtonsoft.Json.JsonSerializer();
            serializer.Deserialize<IDictionary<string, object>>(reader);
            validationMessages = messages;
            return !messages.Any();
        }
    }
}
