/*
 * Exception for plugin failures; PluginRunner throws it when the loader returns no plugin
 * instance.
 */
namespace Amazon.ZalraLor.Config.Internal.Execute
{
    using System;

    [Serializable]
    public class PluginException : Exception
    {
        public PluginException() { }
        public PluginException(string message) : base(message) { }
        public PluginException(string message, System.Exception inner) : base(message, inner) { }
    }
}
