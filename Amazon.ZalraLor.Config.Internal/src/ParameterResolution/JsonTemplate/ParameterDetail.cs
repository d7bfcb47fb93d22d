/*
 * Holds one parameter's type, default value and description, with constants naming the three JSON
 * keys for those parts.
 */
using System;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Error;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate.Executor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate
{
    public class ParameterDetail<T> : IParameterDetail<T>
    {
        public const string TypeKey = "type";

        public const string DefaultKey = "default";

        public const string DescriptionKey = "description";

        public enum Types
        {
            Type,
            Default,
            Description
        }

        public ParameterType Type { get; set; }

        public T DefaultValue { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// A new detail starts as ParameterType.None, with default(T) as its default value (null
        /// for a reference T) and no description.
        /// </summary>
        public ParameterDetail()
        {
            Type = ParameterType.None;
            DefaultValue = default(T);
            Description = null;
        }
    }
}
