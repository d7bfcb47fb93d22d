using System;
using Amazon.ZalraLor.Config.Internal.Framework;
using Ec2.Plugin.Common;
using Ec2Config.Ec2ConsoleLogger;
using Ec2Config.LegacyConfiguration;
using Ec2ConfigLibrary;
using Ec2ConfigLibrary.DataObjects;
using Ec2ConfigLibrary.InstanceMetadataService;
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.plugins;
using Ec2ConfigLibrary.Services;
using Ec2ConfigLibrary.Utils;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace Ec2Config.LegacyConfiguration
{
    /// <summary>
    /// The action's outcome is written into the result object passed in. The params array may be
    /// empty, and only the implementer knows how many values it expects.
    /// </summary>
    internal delegate void OnActionRequestDelegate(IpcActionRequest action, IpcActionResult resultObj, params object[] parameters);

    /// <summary>
    /// The Windows service: runs the boot configuration on its own thread, launches the agent framework once the
    /// after-ready plug-ins are done, and stops both with the service.
    /// </summary>
    public class Service : ServiceBase
    {
        LegacyConfigurator configurator;
        Thread configurationThread;
        readonly IFramework framework = new Framework();

        public Service()
        {
            ServiceName = "Ec2Config";
        }

        static void Main()
        {
            ServiceBase.Run(new Service());
        }

        protected override void OnStart(string[] args)
        {
            // The configurator reaches its own IPC server through a client channel. Registered here,
            // before the server channel exists, so the runtime does not create a second channel of the
            // same name for it (Mono's IPC channels clash then).
            ChannelServices.RegisterChannel(new IpcClientChannel("ipcclient", new BinaryClientFormatterSinkProvider()), false);

            configurator = new LegacyConfigurator();
            configurationThread = new Thread(configurator.Go) { Name = "LegacyConfigurator", IsBackground = true };
            configurationThread.Start();
            new Thread(LaunchFramework) { Name = "Framework", IsBackground = true }.Start();
        }

        void LaunchFramework()
        {
            EventManager.WindowsAfterReadyPluginsDone.WaitOne();
            try
            {
                framework.Launch();
            }
            catch (Exception ex)
            {
                ExceptionHandlerHelper.CheckExceptionAndLog(ex, "Framework launch: ");
            }
        }

        protected override void OnStop()
        {
            framework.Shutdown();
            configurator.InitiateStop();
            configurationThread.Join(10000);
        }
    }
}
