/*
 * Holds user-supplied parameter values as a JObject checked against a parameter definition, and
 * serves them by name to template rendering through TryGetStringValue. One constructor parses a
 * JSON object string and then validates every property. The other builds the object from a
 * name-to-list-of-strings dictionary, converting each entry according to its declared type. Value
 * problems raise InvalidValueException, and an unknown declared type raises
 * InvalidDefinitionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.JsonNet
{
    public class ParameterValue : IParameterValueProvider<JToken>
    {
        private IParameterDefinition<JToken> definiton;
        private JObject value;

        public ParameterValue(IParameterDefinition<JToken> definiton, string value)
        {
            this.definiton = definiton;
            try
            {
                // Anything that is not a JSON object, such as an array or malformed text, is
                // wrapped as InvalidValueException.
                this.value = JObject.Parse(value);
            }
            catch (Exception e)
            {
                throw new InvalidValueException("Error parsing values.", e);
            }
            // Runs only after parsing succeeds, so the value field is set when VerifyValue walks
            // it.
            VerifyValue();
        }

        public ParameterValue(IParameterDefinition<JToken> definiton, Dictionary<string, List<string>> value)
        {
            this.definiton = definiton;
            this.value = new JObject();

            foreach (var key in value.Keys)
            {
                // Every supplied key must be defined, so an unknown name fails before its type is
                // looked up.
                VerifyIsTrue(this.definiton.HasParameter(key), "Parameter is not defined.", key);

                var parameterDetail = this.definiton.GetParameterInfo(key);

                switch (parameterDetail.Type)
                {
                    case ParameterType.String:
                        var stringValue = new List<string>();
                        if (value.TryGetValue(key, out stringValue))
                        {
                            // A String parameter needs exactly one entry. For example, {"p": ["a",
                            // "b"]} or {"p": []} throws.
                            if (stringValue.Count == 1)
                            {
                                this.value.Add(key, new JValue(stringValue.Single()));
                            }
                            else
                            {
                                throw new InvalidValueException("String parameter requires exact one value. Value: " + key);
                            }
                        }
                        break;
                    case ParameterType.StringList:
                        var stringListValue = new List<string>();
                        if (value.TryGetValue(key, out stringListValue))
                        {
                            // An empty list for a StringList parameter is dropped rather than
                            // stored. Lookups for it then return false, and rendering moves on to
                            // the next provider.
                            if (stringListValue.Count > 0)
                            {
                                var property = new JArray();
                                stringListValue.ForEach(v => property.Add(new JValue(v)));
                                this.value.Add(key, property);
                            }
                        }
                        break;
                    default:
                        throw new InvalidDefinitionException("Unrecognized parameter type. Value: " + parameterDetail.Type);
                }
            }
        }

        private void VerifyValue()
        {
            // The direct children of a JObject are expected to be JProperty entries. The cast
            // guard turns anything else into InvalidValueException.
            foreach (var property in value.Children())
            {
                JProperty jProperty;

                try
                {
                    jProperty = (JProperty)property;
                }
                catch (InvalidCastException e)
                {
                    throw new InvalidValueException("Error parsing values.", e);
                }

                VerifyIsTrue(definiton.HasParameter(jProperty.Name), "Parameter is not defined.", jProperty);

                // Safe to look up here because HasParameter was checked on the line before.
                VerfiytTokenType(definiton.GetParameterInfo(jProperty.Name).Type, jProperty.Value);
            }
        }

        /// <summary>
        /// Returns the raw token, so a StringList value comes back as a JArray despite the method
        /// name.
        /// </summary>
        public bool TryGetStringValue(string parameter, out JToken value)
        {
            return this.value.TryGetValue(parameter, out value);
        }

        private void VerifyIsTrue(bool verifyIsTrue, string errorMessage, object objectToVerify)
        {
            if (!verifyIsTrue)
            {
                if (objectToVerify != null)
                {
                    throw new InvalidValueException(string.Format(errorMessage + " Value:{0}", objectToVerify));
                }
                throw new InvalidValueException(errorMessage);
            }
        }

        /// <summary>
        /// Mirrors the default-value checks in ParameterDetailConverter. Types other than String
        /// and StringList pass without a check.
        /// </summary>
        private void VerfiytTokenType(ParameterType expectedType, JToken token)
        {
            switch (expectedType)
            {
                case ParameterType.String:
                    VerifyIsTrue(token.Type.Equals(JTokenType.String),
                                 "Parameter value type does not match definition as a string.",
                                 token);
                    break;
                case ParameterType.StringList:
                    VerifyIsTrue(token.Type.Equals(JTokenType.Array),
                                 "Parameter value type does not match definition as a string list.",
                                 token);
                    // The cast is sound because the array kind was verified just above.
                    foreach (JToken element in (JArray)token)
                    {
                        VerifyIsTrue(element.Type.Equals(JTokenType.String),
                                     "Parameter value type does not match definition as a string list.",
                                     element);
                    }
                    break;
            }
        }
    }
}
