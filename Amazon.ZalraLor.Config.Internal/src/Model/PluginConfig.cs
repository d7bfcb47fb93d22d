/*
 * Serializable plugin settings: a start type, and a state that adds Unresponsive.
 */
using System;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    [Serializable]
    internal enum PluginStartType
    {
        Enabled,
        Disabled
    }
    
    [Serializable]
    internal enum PluginStateEnum
    {
        Enabled,
        Disabled,
        Unresponsive
    }
}
