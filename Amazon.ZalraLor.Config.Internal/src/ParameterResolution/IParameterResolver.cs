using System.Collections.Generic;
using System.Linq;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.CompoundActivity;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.ParameterResolution.JsonTemplate;
using Amazon.ZalraLor.Config.Internal.Util;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Ec2Logger = Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.ParameterResolution
{
    /// <summary>
    /// Three overloads cover the raw message payload, user-data values and service-supplied values;
    /// in each of the last two, user-data values win over document defaults.
    /// </summary>
    internal interface IParameterResolver
    {
        /// <summary>
        /// Resolves interpolator keywords found within the raw message payload.
        /// </summary>
        string Resolve(string ssmMessage);

        /// <summary>
        /// Resolves document parameters ({{parameters}}) as well as RUNDOC/INPUTJSON and
        /// other properties ({{properties}}) found within the document from user-data.
        /// 
        /// Document parameter values are overriden by user-data parameter values.
        /// </summary>
        string Resolve(string document, string parameterValue);

        /// <summary>
        /// Resolves document parameters ({{parameters}}) as well as RUNDOC/INPUTJSON and
        /// other properties ({{properties}}) found within the document from SSM document
        /// service.
        /// 
        /// Document parameter values are overriden by user-data parameter values.
        /// </summary>
        string Resolve(string document, Dictionary<string, List<string>> parameterValue);
    }
}
