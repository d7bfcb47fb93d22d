/*
 * Loads a plugin assembly into the running AppDomain and creates the configured class from it,
 * keeping the object only when it implements IWorkerPlugin or IConfigPlugin. The whole load and
 * check runs inside the executor's TryExecute with null as the fallback argument, and every
 * rejection also returns null.
 */
using System;
using System.IO;
using System.Reflection;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Tools.Execute;

namespace Amazon.ZalraLor.Config.Internal.Load
{
    internal class PluginLoaderSameAppDomain : IPluginLoader
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(PluginLoaderSameAppDomain));
        private readonly PluginDto pluginConfig;
        private readonly ExceptionLoggingExecutor executor;
        public PluginLoaderSameAppDomain (PluginDto pluginConfig)
        {
            Guard.AgainstNull(pluginConfig, "pluginConfig");
            this.pluginConfig = pluginConfig;
            executor = new ExceptionLoggingExecutor(Log);
        }

        public object CreatePluginInstance()
        {
            return executor.TryExecute<object>(() =>
            {
                // A relative AssemblyPath is joined to the current domain's base directory, while
                // an absolute one is used as it is.
                var dll = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pluginConfig.AssemblyPath));
                // Assembly.CreateInstance returns null when the assembly has no type of that name,
                // which leads to the first error branch.
                object retObj = dll.CreateInstance(pluginConfig.PluginClass);

                if (retObj == null)
                {
                    Log.Error("Couldn't create instance of  class", new PluginException(string.Format("Plugin class {0} is not instantiable ", pluginConfig.PluginClass)));
                }
                else
                {
                    // If it implmenets either IWorkerPlugin or IConfigPlugin, we're ok.
                    if (!retObj.GetType().IsAbstract && !retObj.GetType().IsInterface &&
                           ((retObj is IWorkerPlugin) || (retObj is IConfigPlugin)))
                    {

                        return retObj;
                    }

                    // If we didn't manage to instantiate a class that implements either
                    // IWorkerPlugin or IConfigPlugin, just unload and exit.
                    Log.Error("Couldn't instantiate class", new PluginException(string.Format("Plugin class {0} does not implement the {1} or {2} interface",
                                    pluginConfig.PluginClass, typeof(IWorkerPlugin), typeof(IConfigPlugin))));

                }
                
                return null;
            }, null);
        }

        /// <summary>
        /// Has no body, because an assembly loaded with Assembly.LoadFrom stays in the current
        /// domain until that domain ends.
        /// </summary>
        public void UnloadAppDomain()
        {

        }
    }
}
