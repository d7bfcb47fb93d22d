/*
 * Builds a parameter table from a JSON object whose top-level property names are parameter names
 * and whose values ParameterDetailConverter turns into ParameterDetail entries. The constructor
 * parses and validates once, and afterwards lookups only read the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.JsonNet
{
    public class ParameterDefinition : IParameterDefinition<JToken>, IParameterValueProvider<JToken>
    {
        private Dictionary<string, ParameterDetail<JToken>> parameters;

        public ParameterDefinition(string definition)
        {
            try
            {
                InitializeParameters(JObject.Parse(definition));
            }
            catch (Exception ex)
            {
                // Name-validation errors pass through unwrapped; anything else, such as malformed
                // JSON or a root that is not an object, is wrapped with the original kept as the
                // inner exception.
                if (ex is InvalidDefinitionException)
                {
                    throw;
                }
                throw new InvalidDefinitionException("Error parsing definition.", ex);
            }
        }

        private void InitializeParameters(JObject definitionObject)
        {
            JsonSerializer jsonSerializer = new JsonSerializer();
            jsonSerializer.Converters.Add(new ParameterDetailConverter());
            parameters = definitionObject.ToObject<Dictionary<string, ParameterDetail<JToken>>>(jsonSerializer);
            foreach (string item in parameters.Keys)
            {
                // IsLetterOrDigit accepts Unicode letters and digits, not only ASCII ones; an
                // empty name passes because All is true on an empty sequence.
                VerifyIsTrue(item.All(char.IsLetterOrDigit), "Parameter name provided is not alphanumeric.", item);
            }
        }

        public bool HasParameter(string parameter)
        {
            return parameters.ContainsKey(parameter);
        }

        public IParameterDetail<JToken> GetParameterInfo(string parameter)
        {
            ParameterDetail<JToken> value;
            // An unknown name yields null, because TryGetValue leaves the out value at its
            // default.
            parameters.TryGetValue(parameter, out value);
            return value;
        }

        /// <summary>
        /// Returns false both for an unknown name and for a known parameter whose default is null.
        /// </summary>
        public bool TryGetStringValue(string parameter, out JToken value)
        {
            value = null;
            IParameterDetail<JToken> parameterInfo = GetParameterInfo(parameter);
            if (parameterInfo != null)
            {
                value = parameterInfo.DefaultValue;
            }
            return value != null;
        }

        private void VerifyIsTrue(bool verifyIsTrue, string errorMessage, object objectToVerify)
        {
            if (!verifyIsTrue)
            {
                if (objectToVerify != null)
                {
                    // For the name "a-b" the message is "Parameter name provided is not
                    // alphanumeric. Value:a-b".
                    throw new InvalidDefinitionException(string.Format(errorMessage + " Value:{0}", objectToVerify));
                }
                throw new InvalidDefinitionException(errorMessage);
            }
        }
    }
}
