using Ec2.Plugin.Common;
using Ec2Config.Ec2ConsoleLogger;
using Ec2Config.LegacyConfiguration;
using Ec2ConfigLibrary;
using Ec2ConfigLibrary.DataObjects;
using Ec2ConfigLibrary.InstanceMetadataService;
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.plugins;
using Ec2ConfigLibrary.Services;
using System.Timers;

namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// The action's outcome is written into the result object passed in. The params array may be
    /// empty, and only the implementer knows how many values it expects.
    /// </summary>
    internal delegate void OnActionRequestDelegate(IpcActionRequest action, IpcActionResult resultObj, params object[] parameters);
}
