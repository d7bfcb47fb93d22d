/*
 * Resolves a JSON document's runtimeConfig section by rendering it as a template against parameter
 * values. All three overloads run the same pipeline: parse the text, find the parameters and
 * runtimeConfig sections, and build a ParameterDefinition from the parameters. Supplied values, if
 * any, become a ParameterValue checked against that definition. The providers go to
 * Template.Render in priority order, and the rendered text replaces runtimeConfig. The overloads
 * differ only in where the sections sit and how the values arrive, and they share no state apart
 * from the logger.
 */
using System;
using System.Collections.Generic;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.Error;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.JsonNet;
using log4net;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution
{
    /// <summary>
    /// Fills the runtimeConfig section of a document from its parameter definitions and supplied
    /// values. Input without parameters or runtimeConfig is returned unchanged.
    /// </summary>
    internal class SsmParameterResolver : IParameterResolver
    {
        private const string MessageDocumentContentKey = "DocumentContent";

        private const string DocumentContentParametersKey = "parameters";

        private const string DocumentContentRuntimeConfigKey = "runtimeConfig";

        private const string MessageParametersKey = "Parameters";

        private readonly ILog log = LogManager.GetLogger(typeof(SsmParameterResolver));

        /// <summary>
        /// Works on a message that wraps the document under DocumentContent, with values under
        /// Parameters. If DocumentContent is missing, the indexer throws instead of skipping.
        /// </summary>
        public string Resolve(string message)
        {
            try
            {
                JObject jObject = JObject.Parse(message);
                log.Debug("Parsed SSM message.");
                // Both sections are looked up before either is checked, so a message with no
                // DocumentContent fails here, even if it would have been skipped anyway.
                JToken jToken = jObject["DocumentContent"]["parameters"];
                // Values sit at the message root, beside DocumentContent, not inside it; a missing
                // Parameters key is allowed.
                JToken jToken2 = jObject["Parameters"];
                JToken jToken3 = jObject["DocumentContent"]["runtimeConfig"];
                // This overload checks parameters before runtimeConfig; the document overloads
                // check the other way round, which changes only which debug line is logged.
                if (jToken == null)
                {
                    log.Debug("Parameters is not defined, skipping parameter resolution.");
                    // The skip path returns the caller's original text unchanged, not a
                    // reserialized copy.
                    return message;
                }
                if (jToken3 == null)
                {
                    log.Debug("runtimeConfig is not provided, skipping parameter resolution.");
                    return message;
                }
                // The subtree is turned back into text because ParameterDefinition takes a string;
                // its parse errors are wrapped by the catch below.
                ParameterDefinition parameterDefinition = new ParameterDefinition(jToken.ToString());
                log.Debug("Parsed parameter definition.");
                ParameterValue valueProviderA = null;
                if (jToken2 != null)
                {
                    // The definition is passed in so the supplied values are read against the
                    // declared parameters.
                    valueProviderA = new ParameterValue(parameterDefinition, jToken2.ToString());
                    log.Debug("Parsed parameter values.");
                }
                else
                {
                    log.Debug("User value is not provided");
                }
                // Order matters. Supplied values come first and the definition's defaults come
                // second, so user values win over defaults.
                List<IParameterValueProvider<JToken>> values = new List<IParameterValueProvider<JToken>>();
                if (valueProviderA != null)
                {
                    values.Add(valueProviderA);
                }
                values.Add(parameterDefinition);
                // The template source is the serialized runtimeConfig subtree, so placeholders
                // anywhere inside it are rendered.
                Template template = new Template(jToken3.ToString());
                // Render receives the providers in list order, so a value from the first provider
                // takes priority over a default from the definition.
                string text = template.Render(values);
                log.Debug("Successfully rendered runtimeConfig.");
                // The rendered text must parse as a JSON object, or a JSON parse error is thrown,
                // which is not wrapped.
                jObject["DocumentContent"]["runtimeConfig"].Replace(JObject.Parse(text));
                // The whole message, including Parameters, is serialized again; Newtonsoft's
                // ToString indents the output, so formatting can differ from the input even
                // outside runtimeConfig.
                return jObject.ToString();
            }
            catch (Exception ex)
            {
                // Only definition, template and value errors become InvalidSsmMessageException.
                // Anything else, such as bad JSON in the input, is rethrown as is.
                if (ex is InvalidDefinitionException || ex is InvalidTemplateException || ex is InvalidValueException)
                {
                    // The message and the inner exception are both kept, so callers see the
                    // original cause.
                    throw new InvalidSsmMessageException(ex.Message, ex);
                }
                // A bare throw keeps the original stack trace for errors that are not wrapped.
                throw;
            }
        }

        /// <summary>
        /// Works on a bare document with values given as a JSON string. When the value is null,
        /// only defaults are used.
        /// </summary>
        public string Resolve(string document, string parameterValue)
        {
            try
            {
                JObject jObject = JObject.Parse(document);
                log.Debug("Parsed SSM document.");
                // In this overload the sections are top-level keys of the document itself.
                JToken jToken = jObject["parameters"];
                JToken jToken2 = jObject["runtimeConfig"];
                // A document without runtimeConfig has nothing to render, so its parameters are
                // not parsed or checked.
                if (jToken2 == null)
                {
                    log.Debug("runtimeConfig is not provided, skipping parameter resolution.");
                    return document;
                }
                if (jToken == null)
                {
                    log.Debug("Parameters is not defined, skipping parameter resolution.");
                    return document;
                }
                ParameterDefinition parameterDefinition = new ParameterDefinition(jToken.ToString());
                log.Debug("Parsed parameter definition.");
                ParameterValue valueProviderA = null;
                // Only null skips user values; any non-null string is parsed, so malformed values
                // raise an error rather than falling back to defaults.
                if (parameterValue != null)
                {
                    valueProviderA = new ParameterValue(parameterDefinition, parameterValue);
                    log.Debug("Parsed parameter values.");
                }
                else
                {
                    log.Debug("User value is not provided");
                }
                List<IParameterValueProvider<JToken>> values = new List<IParameterValueProvider<JToken>>();
                if (valueProviderA != null)
                {
                    values.Add(valueProviderA);
                }
                // Defaults always go last, for the same reason as in the message overload.
                values.Add(parameterDefinition);
                Template template = new Template(jToken2.ToString());
                string text = template.Render(values);
                log.Debug("Successfully rendered runtimeConfig.");
                // As in the message overload, a rendered result that is not a JSON object fails
                // here without being wrapped.
                jObject["runtimeConfig"].Replace(JObject.Parse(text));
                // The document is serialized again, so the returned text is indented even where
                // nothing was replaced.
                return jObject.ToString();
            }
            catch (Exception ex)
            {
                if (ex is InvalidDefinitionException || ex is InvalidTemplateException || ex is InvalidValueException)
                {
                    throw new InvalidSsmMessageException(ex.Message, ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Same as the string overload, but values come as lists per parameter name.
        /// </summary>
        public string Resolve(string document, Dictionary<string, List<string>> parameterValue)
        {
            try
            {
                JObject jObject = JObject.Parse(document);
                log.Debug("Parsed SSM document.");
                JToken jToken = jObject["parameters"];
                JToken jToken2 = jObject["runtimeConfig"];
                if (jToken2 == null)
                {
                    log.Debug("runtimeConfig is not provided, skipping parameter resolution.");
                    return document;
                }
                if (jToken == null)
                {
                    log.Debug("Parameters is not defined, skipping parameter resolution.");
                    return document;
                }
                ParameterDefinition parameterDefinition = new ParameterDefinition(jToken.ToString());
                log.Debug("Parsed parameter definition.");
                ParameterValue valueProviderA = null;
                // A null dictionary means defaults only, while an empty one still builds a
                // ParameterValue, which then supplies no values.
                if (parameterValue != null)
                {
                    // Values arrive as a list per parameter name, so ParameterValue does the
                    // conversion to tokens, checked against the definition.
                    valueProviderA = new ParameterValue(parameterDefinition, parameterValue);
                    log.Debug("Parsed parameter values.");
                }
                else
                {
                    log.Debug("User value is not provided");
                }
                List<IParameterValueProvider<JToken>> values = new List<IParameterValueProvider<JToken>>();
                if (valueProviderA != null)
                {
                    values.Add(valueProviderA);
                }
                values.Add(parameterDefinition);
                Template template = new Template(jToken2.ToString());
                string text = template.Render(values);
                log.Debug("Successfully rendered runtimeConfig.");
                // runtimeConfig is looked up again here rather than taken from jToken2, but it is
                // the same node.
                jObject["runtimeConfig"].Replace(JObject.Parse(text));
                return jObject.ToString();
            }
            catch (Exception ex)
            {
                if (ex is InvalidDefinitionException || ex is InvalidTemplateException || ex is InvalidValueException)
                {
                    // Wrapping matches the other overloads, so callers handle one exception type
                    // whatever the input form.
                    throw new InvalidSsmMessageException(ex.Message, ex);
                }
                throw;
            }
        }
    }
}
