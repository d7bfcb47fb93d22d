/*
 * Contract for creating a plugin instance, returned as object so callers cast it, and for
 * unloading the AppDomain the loader uses.
 */
using System.Diagnostics.CodeAnalysis;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Repository;
using Amazon.ZalraLor.Config.Internal.Util;
using Ec2Config = Amazon.ZalraLor.Config.Contracts;
using Ec2Logger = Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.Load
{
    internal interface IPluginLoader
    {
        object CreatePluginInstance();

        void UnloadAppDomain();
    }
}
