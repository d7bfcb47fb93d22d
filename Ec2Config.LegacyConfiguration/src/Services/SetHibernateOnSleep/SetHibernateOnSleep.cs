using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.SetHibernateOnSleep
{
    /// <summary>
    /// Turns hibernation on, so the instance can be hibernated instead of stopped.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetHibernateOnSleep : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetHibernation"; }
        }

        public override bool ShouldExecuteBeforeReady()
        {
            return false;
        }

        protected override void Run()
        {
            RunSystemTool("powercfg.exe", "/hibernate on");
        }
    }
}
