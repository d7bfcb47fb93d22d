/*
 * Creates a plugin object inside a new AppDomain made for that plugin, and unloads that domain
 * when the object is rejected or when UnloadAppDomain is called. CreatePluginInstance builds the
 * domain under lockObj, creates the configured class from the configured assembly in it, and keeps
 * the object only if it implements IWorkerPlugin or IConfigPlugin. The appDomain field is the
 * state both methods share, and lockObj guards setting it and handing it off.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Policy;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Execute;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Tools.Execute;

namespace Amazon.ZalraLor.Config.Internal.Load
{
    internal class PluginLoaderNewAppDomain : IPluginLoader
    {
        private const string AppDomainNamePrefix = "Ec2ConfigAppDomainForPlugin"; 
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(PluginLoaderNewAppDomain));
        private readonly ExceptionLoggingExecutor executor;
        private readonly object lockObj;
        private readonly PluginDto pluginConfig;
        /// <summary>
        /// Holds the domain made by the latest CreatePluginInstance call, and is set back to null
        /// once UnloadAppDomain has taken it.
        /// </summary>
        private AppDomain appDomain;

        public PluginLoaderNewAppDomain(PluginDto config)
        {
            Guard.AgainstNull(config, "config");
            pluginConfig = config;
            executor = new ExceptionLoggingExecutor(Log);
            lockObj = new object();
        }

        public object CreatePluginInstance()
        {
            object retObj;

            lock (lockObj) // just a safety precaution in case UnloadAppDomain is called from another thread.
            {
                // Assemblies that the new domain loads by name are probed from the folder holding
                // the currently executing assembly.
                var config = new AppDomainSetup()
                {
                    ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    DisallowApplicationBaseProbing = false,
                    DisallowBindingRedirects = false
                };
                var domainName = AppDomainNamePrefix + pluginConfig.Name;

                appDomain = AppDomain.CreateDomain(domainName, null, config);
            }

            // A relative AssemblyPath is joined to the current domain's base directory, so a base
            // of C:\svc\ and Plugins\A.dll give C:\svc\Plugins\A.dll. An absolute AssemblyPath is
            // used as it is.
            var pluginFullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pluginConfig.AssemblyPath);

            retObj = executor.TryExecute<object>(() =>
            {
                // Loads the assembly file into the new domain, creates PluginClass there through
                // its parameterless constructor, and hands the unwrapped object back to this
                // domain.
                return appDomain.CreateInstanceFromAndUnwrap(pluginFullPath, pluginConfig.PluginClass);

            }, null);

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

            // Both failure paths reach this line, so the domain holding a plugin that was rejected
            // or could not be created is unloaded.
            UnloadAppDomain();
            return null;
        }


        public void UnloadAppDomain()
        {
            if (appDomain != null)
            {
                AppDomain unloadDomain = null;

                // The second check under the lock lets only one caller take the domain. The unload
                // itself runs after the lock is released.
                lock (lockObj)
                {
                    if (appDomain != null)
                    {
                        unloadDomain = appDomain;
                        appDomain = null; // so we don't double free.
                    }
                }

                if (unloadDomain != null)
                {
                    // We don't want to bring the app down if somehow an appdomain
                    // couldn't be unloaded.
                    executor.TryExecute(() => AppDomain.Unload(unloadDomain));
                }

            }


        }
    }
}
