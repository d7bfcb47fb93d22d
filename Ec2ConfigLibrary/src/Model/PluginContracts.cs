using System;

namespace Ec2ConfigLibrary.Model
{
    /// <summary>
    /// A plug-in whose policies are strings: thread policy "New" runs it on its own thread.
    /// </summary>
    public interface IServices
    {
        string GetThreadPolicy();
        string GetRebootPolicy();
        string GetDefaultState();
        bool ShouldExecuteBeforeReady();
        void Execute();
    }

    /// <summary>
    /// A plug-in whose policies are enums.
    /// </summary>
    public interface IServices2
    {
        ThreadPolicy GetThreadPolicy();
        RebootPolicy GetRebootPolicy();
        DefaultStatePolicy GetDefaultState();
        bool ShouldExecuteBeforeReady();
        void Execute();
    }

    /// <summary>
    /// A plug-in that can be asked to end its work early when the service stops.
    /// </summary>
    public interface IStoppablePlugin
    {
        void SetExpectedWaitTimeMs(uint waitTimeMs);
        void RequestStop();
    }

    public enum ThreadPolicy
    {
        New,
        Synchronous
    }

    public enum RebootPolicy
    {
        DoNotReboot,
        Reboot,
        RebootIfSuccess
    }

    public enum DefaultStatePolicy
    {
        Enabled,
        Disabled
    }

    /// <summary>
    /// Marks a class the service may load as a plug-in; only <c>Public = true</c> classes are loaded.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class Ec2ConfigPluginLoadAttribute : Attribute
    {
        public bool Public { get; set; }
    }

    /// <summary>
    /// Actions the metadata service can ask for in <c>meta-data/instance-action</c>.
    /// </summary>
    public enum ShutdownAction
    {
        None = 0,
        Shutdown,
        Reboot
    }

    [Flags]
    public enum ShutdownFlags
    {
        PreBundle = 1
    }

    /// <summary>
    /// How the instance's Windows licence is paid for.
    /// </summary>
    public enum LicenseType
    {
        Unknown,
        Included,
        Byol
    }
}
