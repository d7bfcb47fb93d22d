/*
 * Builds, for a given plugin id, an asynchronous job runner that loads that plugin from the
 * document's configuration, runs it on the shared thread pool and unloads it afterwards. The
 * constructor fixes the document, pool, stop timeout and loader factory, while each
 * CreatePluginJobRunner call creates a fresh loader and runner.
 */
using System;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Load;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Tools.Execute;
using Amazon.ZalraLor.Config.Tools.Execute.ThreadPool;
using Amazon.ZalraLor.Config.Tools.Util;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class PluginJobRunnerFactory
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof (PluginJobRunnerFactory));

        private readonly DocumentDto documentDto;
        private readonly Func<PluginDto, IPluginLoader> pluginLoaderFactory;

        private readonly int pluginStopTimeoutMillis;
        private readonly IThreadPool threadPool;

        public PluginJobRunnerFactory(DocumentDto documentDto, IThreadPool threadPool)
        {
            this.documentDto = documentDto;
            this.threadPool = threadPool;
            // The soft-stop timeout is configured in seconds, so it is scaled by
            // DateTimeUtil.MS_PER_SECOND into milliseconds.
            pluginStopTimeoutMillis = Constants.Instance.SoftStopPluginExecutionTimeoutInSeconds*DateTimeUtil.MS_PER_SECOND;

            // Every plugin config gets its own loader, which loads the plugin in the same app
            // domain.
            pluginLoaderFactory = pluginConfig => new PluginLoaderSameAppDomain(pluginConfig);
        }

        public IJobRunner<PluginInfo> CreatePluginJobRunner(string pluginId)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginId, "pluginId");

            var pluginConfig = documentDto.GetPluginConfig(pluginId);
            var pluginLoader = pluginLoaderFactory(pluginConfig);
            var pluginRunner = new PluginRunner(documentDto, pluginConfig, pluginLoader);

            // The completion handler ignores the result and exception, and calls UnloadAppDomain
            // through Utils.RunSafe with this class's logger.
            JobRunnerCompletedEventHandler<PluginInfo> completed = (pInfo, exc) => Utils.RunSafe(pluginRunner.UnloadAppDomain, Log);

            // The run timeout comes from each plugin's config, and the stop timeout is shared by
            // all plugins.
            return new AsyncJobRunner<PluginInfo>(threadPool,
                pluginRunner.RunPlugin,
                pluginRunner.Stop,
                completed,
                pluginConfig.TimeoutInMilliseconds,
                pluginStopTimeoutMillis);
        }
    }
}
