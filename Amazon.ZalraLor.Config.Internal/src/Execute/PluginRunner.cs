/*
 * Runs one plugin from a document and records its result on the plugin's configuration. RunPlugin
 * gets an instance from the loader and tries it first as IConfigPlugin, then as IWorkerPlugin. It
 * runs the plugin with a context from the service-located factory inside a log4net NDC scope,
 * stores the Result on pluginConfig and unloads the loader's app domain in a finally block. Stop
 * sends a stop request to the instance kept from the last RunPlugin call. WorkingDirectory is
 * fixed at construction and passed to each context.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Load;
using Amazon.ZalraLor.Config.Internal.Model;
using CommonServiceLocator;
using log4net;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    class PluginRunner
    {
        private readonly IPluginLoader loader;
        private readonly ILogger log = LogFactory.GetLogger(typeof(PluginRunner));
        /// <summary>
        /// Resolved from the service locator when the runner is constructed, so the locator must be
        /// configured before any runner is created.
        /// </summary>
        private readonly IContextFactory contextFactory = ServiceLocator.Current.GetInstance<IContextFactory>();
        private readonly string diagnosticsContext;
        private readonly string messageId;
        private readonly string documentId;
        private readonly PluginDto pluginConfig;
        /// <summary>
        /// Keeps the last created instance so Stop can reach it; null until RunPlugin runs.
        /// </summary>
        private object plugin;

        public PluginRunner(DocumentDto documentDto, PluginDto pluginConfig, IPluginLoader loader)
        {
            Guard.AgainstNull(pluginConfig, nameof(pluginConfig), "pluginConfig must not be null");
            Guard.AgainstNull(loader, nameof(loader), "loader must not be null");

            this.pluginConfig = pluginConfig;
            this.loader = loader;

            diagnosticsContext = documentDto.DiagnosticsContext;
            // Each plugin gets its own subdirectory; for example, working directory "work" and
            // NamePath "p1" give "work" joined with "p1" by the platform separator. Path.Combine
            // drops the first part if NamePath is rooted.
            WorkingDirectory = System.IO.Path.Combine(documentDto.WorkingDirectory, pluginConfig.NamePath);
            documentId = documentDto.DocumentId;
            messageId = documentDto.MessageId;
            plugin = null;
        }

        public string WorkingDirectory { get; set; }

        public PluginInfo RunPlugin()
        {
            var pluginRan = false;
            // Creation happens outside the try, so the finally that unloads the app domain runs
            // only once a non-null instance exists.
            plugin = loader.CreatePluginInstance();

            if (plugin != null)
            {
                try
                {
                    Result resultPlugin = null;

                    // Try the Configuration plugin
                    var configPlugin = plugin as IConfigPlugin;

                    if (configPlugin != null)
                    {
                        pluginRan = true;

                        resultPlugin = RunPlugin(configPlugin);
                    }

                    // See if it is a work plugin
                    if (!pluginRan)
                    {
                        var workerPlugin = plugin as IWorkerPlugin;

                        if (workerPlugin != null)
                        {
                            pluginRan = true;

                            resultPlugin = RunPlugin(workerPlugin);
                        }
                    }

                    // Check that somehow we ran as a plugin
                    if (!pluginRan)
                    {
                        // When neither interface matches, the runner reports a Failed result
                        // instead of throwing, with ResultCode left at 0.
                        resultPlugin = new Result
                        {
                            Status = ResultStatus.Failed,
                            ResultStandardOut = "Could not cast the plugin as either config or worker plugin.",
                            ResultCode = 0
                        };
                    }

                    // Because the result is a reference from runner to the state file manager we need to 
                    // manually update the value
                    pluginConfig.Result = resultPlugin;

                    return new PluginInfo(resultPlugin, null);
                }
                finally
                {
                    // This runs both on success and when the plugin throws, so the domain is
                    // released either way; the exception still reaches the caller.
                    UnloadAppDomain();
                }
            }
            else
            {
                throw new PluginException("Plugin " + pluginConfig.Name + " could not be instantiated.");
            }
        }

        private Result RunPlugin(IWorkerPlugin workerPlugin)
        {
            // A null result from Execute is replaced by the generic Failed result through the ??
            // below.
            return Run(() =>
            {
                var context = contextFactory.GetExecutionContext(pluginConfig.PluginClass);

                // It is important to use absolute paths for working directories
                context.WorkingDirectory = WorkingDirectory;

                // The plugin's Properties are passed as text through ToString, along with its
                // friendly name.
                var args = new PluginArgs { PluginFriendlyName = pluginConfig.Name, PluginConfiguration = pluginConfig.Properties.ToString() };

                // Log4net Diagnostics
                using (log4net.NDC.Push(diagnosticsContext))
                {
                    return workerPlugin.Execute(context, args);
                }
            }) ?? GetUnexpectedFailedResult();

        }

        private Result RunPlugin(IConfigPlugin configPlugin)
        {
            return Run(() =>
            {
                // Plugins flagged with HasConsoleAccess get the console-capable apply context,
                // others the plain one; apply contexts also receive the message and document ids,
                // which worker contexts do not.
                var context = pluginConfig.HasConsoleAccess ?
                                contextFactory.GetApplyContextHavingConsoleAccess(pluginConfig.PluginClass) :
                                contextFactory.GetApplyContext(pluginConfig.PluginClass);

                // It is important to use absolute paths for working directories
                context.WorkingDirectory = WorkingDirectory;
                context.MessageId = messageId;
                context.DocumentId = documentId;
                var args = new PluginArgs { PluginFriendlyName = pluginConfig.Name, PluginConfiguration = pluginConfig.Properties.ToString() };

                // Log4net Diagnostics
                using (NDC.Push(diagnosticsContext))
                {
                    return configPlugin.Apply(context, args);
                }
            }) ?? GetUnexpectedFailedResult();
        }

        /// <summary>
        /// Fallback for a plugin that returns null: the Status is Failed while ResultCode is 0, so
        /// callers must read Status to detect the failure.
        /// </summary>
        private Result GetUnexpectedFailedResult()
        {
            return new Result
            {
                Status = ResultStatus.Failed,
                ResultStandardOut = "Plugin failed to run due to unexpected reasons",
                ResultCode = 0
            };
        }

        public void Stop(StopType stopType)
        {
            if (plugin != null)
            {
                log.DebugFormat("{0} requested to {1}", pluginConfig.Name, stopType);

                // The plugin must implement IStopable; otherwise the cast throws
                // InvalidCastException.
                Run(() =>
                {
                    var stoppablePlugin = ((IStopable)plugin);
                    stoppablePlugin.RequestStop(stopType);
                });
            }
        }

        public void UnloadAppDomain()
        {
            loader.UnloadAppDomain();
        }

        /// <summary>
        /// Invokes the delegate on the calling thread and lets its exceptions pass through
        /// unchanged.
        /// </summary>
        private T Run<T>(Func<T> func)
        {
            return func.Invoke();
        }

        private void Run(Action action)
        {
            // Wraps the action in a Func that returns null, so both overloads go through the
            // generic Run.
            Run<object>(() =>
            {
                action.Invoke();
                return null;
            });
        }
    }
}
