/*
 * Abstracts the administrator check that CliAgent runs before any command.
 */
namespace Amazon.ZalraLor.Config.Main.CLI.Utils
{
    public interface IMachine
    {
        bool IsUserAdministrator();
    }
}
