/*
 * Checks whether the current Windows identity is in the built-in Administrators role. It logs an
 * error and returns false when the user is not an admin, or when the check itself throws.
 */
using log4net;
using System;
using System.Security.Principal;

namespace Amazon.ZalraLor.Config.Main.CLI.Utils
{
    public class Machine: IMachine
    {
        private readonly ILog log = LogManager.GetLogger(typeof(Machine));

        public bool IsUserAdministrator()
        {
            try
            {
                //get the currently logged in user
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                if (!isAdmin)
                {
                    log.Error("EC2ConfigCLI requires admin priviledges. Please run elevated.");
                }
                return isAdmin;
            }
            catch (Exception ex)
            {
                log.Error("Encoutered exception while trying to verify admin", ex);
            }
            // Reached only when the role check threw.
            return false;
        }
    }
}
