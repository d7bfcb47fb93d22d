/*
 * Renders a JSON template by walking every token depth-first and replacing string tokens that
 * contain {{ name }} placeholders with values from an ordered list of providers. A string that is
 * exactly one placeholder is replaced by the value token itself, which may be an array.
 * Placeholders embedded in longer text are spliced in as text and must have string values. Render
 * edits the parsed JObject in place and returns its text, so placeholders are gone after the first
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.JsonNet
{
    public class Template : ITemplate<JToken>
    {
        private readonly JObject template;

        /// <summary>
        /// Matches a string that is nothing but one placeholder with an alphanumeric name and
        /// optional spaces. For example, "{{ commands }}" matches, but "run {{x}}" does not.
        /// </summary>
        private const string SingleParameterRegularExpression = @"^{{ *[a-zA-Z0-9]+ *}}$";
        private readonly Regex singleParameterPattern = new Regex(SingleParameterRegularExpression);

        /// <summary>
        /// Strips braces and spaces to recover the name. For example, "{{ commands }}" becomes
        /// "commands".
        /// </summary>
        private const string RemoveParameterIndicatorRegex = @"[{} ]+";
        private readonly Regex removeParameterIndicatorPattern = new Regex(RemoveParameterIndicatorRegex);

        private const string SubstringParameterRegularExpression = @"{{ *[a-zA-Z0-9]+ *}}";
        private readonly Regex substringParameterPattern = new Regex(SubstringParameterRegularExpression);

        /// <summary>
        /// Pre-order walker over the template tree. The first MoveNext yields the root. After that,
        /// skipChildsOnNextMove stops descent into a token that was just replaced, or into a parent
        /// being climbed back through, so each token is visited once.
        /// </summary>
        private class TemplateWalker
        {
            private JToken rootToken;
            public JToken Current { get; set; }
            private bool started;
            private bool skipChildsOnNextMove;

            public TemplateWalker(JToken rootToken)
            {
                this.rootToken = rootToken;
                this.Reset();
            }

            public void Reset()
            {
                started = false;
                skipChildsOnNextMove = false;
            }

            public void SkipChildsOnNextMove()
            {
                this.skipChildsOnNextMove = true;
            }

            /// <summary>
            /// Loops because TryFindNextToken returns false while climbing to a parent. The climb
            /// continues from that parent until a sibling, a child or the end is found.
            /// </summary>
            public bool MoveNext()
            {
                if (!started)
                {
                    Current = rootToken;
                    started = true;
                    return true;
                }
                else if (Current == null)
                {
                    return false;
                }

                JToken token = Current;
                while (token != null)
                {
                    JToken temp;
                    bool found = TryFindNextToken(token, out temp);
                    token = temp;

                    if (found)
                    {
                        break;
                    }
                }

                Current = token;
                return Current != null;
            }

            private bool TryFindNextToken(JToken token, out JToken pointingToken)
            {
                // Climbing back to the root with the skip flag set means the whole tree has been
                // visited, so the walk ends with a null Current.
                if (token.Equals(this.rootToken) && skipChildsOnNextMove)
                {
                    // Tree walking has finished.
                    pointingToken = null;
                    return true;
                }

                if (!skipChildsOnNextMove && token.Children().Any())
                {
                    // Walking down the tree.
                    pointingToken = token.Children().First();
                    // Clears the flag so later moves descend normally again.
                    skipChildsOnNextMove = false;
                    return true;
                }

                if (token.Next != null)
                {
                    // Walking along the same level.
                    pointingToken = token.Next;
                    skipChildsOnNextMove = false;
                    return true;
                }

                if (token.Parent != null)
                {
                    // Walking back up the tree.
                    pointingToken = token.Parent;
                    // Marks the parent as already visited, so the next step looks for its sibling
                    // instead of re-entering its children. For example, in {"a":"x"} the walk goes
                    // root, property a, "x", back to property a, back to root, then ends.
                    skipChildsOnNextMove = true;
                    return false;
                }
                // Reached only for a token with no parent that is not the root, such as one
                // detached from the tree.
                throw new SystemException(string.Format("Error traversing template structure. value: {0}", token.ToString()));
            }
        }

        public Template(string template)
        {
            try
            {
                this.template = JObject.Parse(template);
            }
            catch (Exception e)
            {
                throw new InvalidTemplateException("Error parsing template.", e);
            }
        }

        private void VerifyIsTrue(bool verifyIsTrue, string errorMessage, object objectToVerify)
        {
            if (!verifyIsTrue)
            {
                if (objectToVerify != null)
                {
                    throw new InvalidTemplateException(string.Format(errorMessage + " Value:{0}", objectToVerify));
                }
                throw new InvalidTemplateException(errorMessage);
            }
        }

        /// <summary>
        /// Overload used when the message should also report the expected and actual token kinds.
        /// </summary>
        private void VerifyIsTrue(bool verifyIsTrue, string errorMessage, object objectToVerify, object expected, object actual)
        {
            if (!verifyIsTrue)
            {
                if (objectToVerify != null)
                {
                    throw new InvalidTemplateException(string.Format(errorMessage + "Expected {0} but was {1}. Value:{2} ", expected, actual, objectToVerify));
                }
                throw new InvalidTemplateException(errorMessage);
            }
        }

        /// <summary>
        /// Providers are searched in list order and the first hit wins. If none has the name, the
        /// out parameter leaves value null.
        /// </summary>
        private JToken GetValue(IList<IParameterValueProvider<JToken>> valueProviders, string parameterName)
        {
            JToken value = null;
            foreach(var valueProvider in valueProviders)
            {
                if (valueProvider.TryGetStringValue(parameterName, out value))
                {
                    break;
                }
            }
            return value;
        }

        public string Render(IList<IParameterValueProvider<JToken>> valueProviders)
        {
            var walker = new TemplateWalker(this.template);
            while (walker.MoveNext())
            {
                if (walker.Current.Type == JTokenType.String)
                {
                    if (singleParameterPattern.IsMatch(walker.Current.ToString()))
                    {
                        // The value is cloned, so the inserted token is a separate copy from the
                        // one held by the provider.
                        var newToken = ResolveSingleParameter(walker.Current, valueProviders).DeepClone();
                        walker.Current.Replace(newToken);
                        // The walker is pointed at the new token because Replace detaches the old
                        // one. Continuing from a parentless token would hit the traversal
                        // exception.
                        walker.Current = newToken;
                        // Skipping children keeps an inserted array or object from being walked
                        // and substituted again.
                        walker.SkipChildsOnNextMove();
                    }
                    else
                    {
                        // Mixed text: every embedded placeholder is substituted, and the string is
                        // rebuilt as a new value.
                        var content = walker.Current.ToString();
                        var matchedPatterns = substringParameterPattern.Matches(content);
                        if (matchedPatterns.Count > 0)
                        {
                            var newToken = ResolveSubstringParameter(content, matchedPatterns, valueProviders);
                            walker.Current.Replace(newToken);
                            walker.Current = newToken;
                            walker.SkipChildsOnNextMove();
                        }
                    }
                }
            }
            // The rendered text comes from the same JObject edited in place above.
            return this.template.ToString();
        }

        private JToken ResolveSingleParameter(JToken token, IList<IParameterValueProvider<JToken>> valueProviders)
        {
            var keyName = removeParameterIndicatorPattern.Replace(token.ToString(), string.Empty);
            var value = GetValue(valueProviders, keyName);
            // A missing value is a template error, reported with the parameter name.
            VerifyIsTrue(value != null, "Unable to find parameter value.", keyName);

            return value;
        }

        private JValue ResolveSubstringParameter(string content, MatchCollection matches, IList<IParameterValueProvider<JToken>> valueProviders)
        {
            string newContent = content;
            // Match positions refer to the original text, so each splice shifts later positions by
            // the replacement length minus the match length.
            int indexShift = 0; // The accumulated position shift of matched patterns in content. 
            foreach (Match match in matches)
            {
                var keyName = removeParameterIndicatorPattern.Replace(match.Value, string.Empty);
                var value = GetValue(valueProviders, keyName);

                VerifyIsTrue((value != null), "Unable to find parameter value.", keyName);
                // Only string values can be spliced into text. A list value here throws, with the
                // expected and actual kinds in the message.
                VerifyIsTrue(value.Type.Equals(JTokenType.String), "Parameter is not of String type. Failed to insert parameter as substring.", keyName, JTokenType.String, value.Type);

                // For example, with "{{a}}-{{b}}" and a = "xyz", the first splice gives
                // "xyz-{{b}}" and a shift of -2. The second match at original index 6 is then
                // removed at index 4.
                newContent = newContent.Remove(match.Index + indexShift, match.Length).Insert(match.Index + indexShift, value.ToString());

                indexShift += (value.ToString().Length - match.Length);
            }
            return new JValue(newContent);
        }
    }
}
