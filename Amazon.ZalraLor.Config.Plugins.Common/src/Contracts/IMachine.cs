/*
 * Declares host checks for installed products, PowerShell 4.0, pending restarts and administrator
 * rights.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Contracts
{
    public interface IMachine
    {
        void VerifyProductInstalled(string name);

        void VerifyPowerShell40Installed();

        bool RestartRequested();

        bool IsUserAdministrator();
    }
}
