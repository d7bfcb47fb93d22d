/*
 * Json.NET converter that reads one parameter definition object into a ParameterDetail<JToken>. It
 * checks the "type", "default" and "description" keys in that order. The type must be parsed
 * first, because the default value is validated against it. Every shape or value problem becomes
 * an InvalidDefinitionException carrying the offending token, and the converter is read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.JsonNet
{
    public class ParameterDetailConverter : JsonConverter
    {
        private readonly ReadOnlyCollection<string> parameterDefinitionKeys =
            new List<string>
            {
                "type",
                "default",
                "description"
            }.AsReadOnly();

        public override bool CanConvert(Type objectType)
        {
            // Only the JToken-specialised ParameterDetail is handled; other generic arguments fall
            // back to default deserialization.
            return objectType == typeof(ParameterDetail<JToken>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loading a JObject requires the current token to be an object. Any other shape makes
            // JObject.Load throw before validation starts.
            var jObject = JObject.Load(reader);
            var parameterDetail = new ParameterDetail<JToken>();

            JToken value;
            if (jObject.TryGetValue("type", out value))
            {
                VerifyIsTrue(value.Type.Equals(JTokenType.String), "Unrecognized parameter type provided.", value);
                try
                {
                    // Enum.Parse here is case-sensitive. For example, "String" succeeds, but
                    // "string" throws ArgumentException, which is turned into an
                    // InvalidDefinitionException below.
                    parameterDetail.Type = (ParameterType)Enum.Parse(typeof(ParameterType), value.ToString());
                }
                catch (Exception e)
                {
                    // Only parse failures are translated. Any other exception is rethrown
                    // unchanged.
                    if (e is ArgumentNullException || e is ArgumentException || e is OverflowException)
                    {
                        throw new InvalidDefinitionException(string.Format("Unrecognized parameter type provided. Value: {0}", value));
                    }
                    throw;
                }
            }
            else
            {
                // A definition without "type" is rejected outright, since every later check
                // depends on it.
                throw new InvalidDefinitionException(string.Format("Parameter type is required. Value:{0}", jObject));
            }

            // The default is optional. When present, its JSON kind must match the declared type;
            // type values other than the two handled here pass without a check.
            if (jObject.TryGetValue("default", out value))
            {
                var type = parameterDetail.Type;
                switch (type)
                {
                    case ParameterType.String:
                        VerifyIsTrue(value.Type.Equals(JTokenType.String),
                                     "Parameter default value type does not match definition as a string.",
                                     value);
                        break;
                    case ParameterType.StringList:
                        VerifyIsTrue(value.Type.Equals(JTokenType.Array),
                                     "Parameter value type does not match definition as an string list.",
                                     value);
                        // The cast is sound because the array kind was verified just above. For
                        // example, a default of ["a", 1] fails on the element 1.
                        foreach (JToken element in (JArray)value)
                        {
                            VerifyIsTrue(element.Type.Equals(JTokenType.String),
                                         "Parameter value type does not match definition as an string list.",
                                         element);
                        }
                        break;
                }
                // The default is stored as the raw JToken, so a list default stays a JArray.
                parameterDetail.DefaultValue = value;
            }

            if (jObject.TryGetValue("description", out value))
            {
                VerifyIsTrue(value.Type.Equals(JTokenType.String),
                             "Parameter description has to be a string.",
                             value);
                parameterDetail.Description = value.ToString();
            }

            return parameterDetail;
        }

        /// <summary>
        /// Never called, because CanWrite is false.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning false makes Json.NET use its default serialization for writing instead of
        /// WriteJson.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// On failure, appends " Value:" and the token's text to the message when a token is given,
        /// so the error shows what was rejected.
        /// </summary>
        private void VerifyIsTrue(bool verifyIsTrue, string errorMessage, object objectToVerify)
        {
            if (!verifyIsTrue)
            {
                if (objectToVerify != null)
                {
                    throw new InvalidDefinitionException(string.Format(errorMessage + " Value:{0}", objectToVerify));
                }
                throw new InvalidDefinitionException(errorMessage);
            }
        }
    }
}
