/*
 * Pairs a plugin's execution result with its settings, both assigned only in the constructor. The
 * settings dictionary is stored as given, not copied, so the caller's later changes show through.
 */
using Amazon.ZalraLor.Config.Contracts;
using System;
using System.Collections.Generic;

namespace Amazon.ZalraLor.Config.Internal.Execute
{
    internal class PluginInfo
    {
        public Result ExecutionOutput { get; private set; }

        public IDictionary<String, Object> PluginSettings { get; private set; }

        public PluginInfo(Result executionOutput, IDictionary<String, Object> pluginSettings)
        {
            this.ExecutionOutput = executionOutput;
            this.PluginSettings = pluginSettings;
        }
    }
}
