/*
 * Maps a message topic to the message plugin that handles it; the only plugin here is the
 * documents task manager. A plugin owns a topic when one of its own topics is a prefix of it, and
 * the first such plugin in the list wins. IsTopicValid and GetMessagePlugin share FindPlugin, so a
 * topic reported valid resolves to a plugin as long as the plugin's topic list does not change in
 * between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.ZalraLor.Config.Internal.Execute;

namespace Amazon.ZalraLor.Config.Internal.MessageDispatcher
{
    /// <summary>
    /// Routes message topics to the message plugins; a topic belongs to the plugin one of whose topics it
    /// starts with.
    /// </summary>
    internal class PluginRepository : IPluginRepository
    {
        private readonly List<IMessagePlugin> messagePlugins;

        public PluginRepository(DocumentsTaskManager documentsTaskManager)
        {
            messagePlugins = new List<IMessagePlugin> { documentsTaskManager };
        }

        public bool IsTopicValid(string topic)
        {
            return FindPlugin(topic) != null;
        }

        public IMessagePlugin GetMessagePlugin(string topic)
        {
            var plugin = FindPlugin(topic);
            // Null or empty topics also end here, because FindPlugin returns null for them.
            if (plugin == null)
                throw new ArgumentException("No message plugin takes topic " + topic, "topic");
            return plugin;
        }

        private IMessagePlugin FindPlugin(string topic)
        {
            if (string.IsNullOrEmpty(topic))
                return null;
            // GetTopics is asked on every lookup. For example, a plugin topic "a.b" takes "a.b.c"
            // but not "a.x".
            return messagePlugins.FirstOrDefault(p => p.GetTopics().Any(topic.StartsWith));
        }
    }
}
