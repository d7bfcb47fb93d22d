using System.Collections.Generic;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Ec2Config.LegacyConfiguration.Services.DynamicBootVolumeSize
{
    /// <summary>
    /// Extends the boot volume (C:) over the free space of its disk, e.g. after the volume was enlarged.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class DynamicBootVolumeSizeService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2DynamicBootVolumeSize"; }
        }

        protected override void Run()
        {
            string errors;
            int exitCode = Util.RunExternalCommands.RunExternalCmdWithStandardInput("diskpart",
                new List<string> { "select volume C", "extend" }, out errors);
            LogIt(exitCode == 0 ? "Boot volume extended." : "diskpart returned " + exitCode + " while extending the boot volume. " + errors);
        }
    }
}
