using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.SetMonitorAlwaysOn
{
    /// <summary>
    /// Keeps the display on (no monitor time-out on mains power), so the console stays readable.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetMonitorAlwaysOnService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetMonitorAlwaysOn"; }
        }

        protected override void Run()
        {
            RunSystemTool("powercfg.exe", "/change monitor-timeout-ac 0");
        }
    }
}
