/*
 * Answers questions about the Windows machine: whether a named product or PowerShell 4.0 is
 * installed, whether a restart is pending, and whether the current process runs as administrator.
 * The checks read WMI and the registry. The two verify methods signal absence by throwing
 * ProductNotFoundException, while the others return a bool.
 */
namespace Amazon.ZalraLor.Config.Plugins.Common.Impl {
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Security.Principal;

    using Amazon.ZalraLor.Config.Contracts;
    using Amazon.ZalraLor.Config.Impl;
    using Amazon.ZalraLor.Config.Plugins.Common.Contracts;
    using Microsoft.Win32;

    public class Machine : IMachine {
        private readonly ILogger log;

        public Machine(ILogger log) {
            Guard.AgainstNull(log, "log cannot be null");
            this.log = log;
        }

        public void VerifyProductInstalled(string name) {
            Guard.AgainstEmpty(name, "name cannot be null or whitespace");
            // Backslashes and single quotes are escaped for the WQL string literal, so "Foo's
            // Tool" becomes "Foo\'s Tool". LIKE with a trailing % matches any product whose name
            // starts with the given text.
            var escapedName = (name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new ManagementObjectSearcher(
                    string.Format(
                        "SELECT * FROM Win32_Product where name LIKE '{0}%'",
                        escapedName))) {
                var col = searcher.Get();
                // An empty result set throws instead of returning, so a normal return means at
                // least one match was found.
                if (col.Count <= 0) throw new ProductNotFoundException(string.Format("Product {0} not found on machine", name));
            }
        }

        public void VerifyPowerShell40Installed() {
            try {
                // Reads PowerShellVersion from the PowerShell\3 engine key, which must contain
                // "4.0". A missing value makes Contains throw, and that or a failed check ends in
                // the catch. It is rethrown as ProductNotFoundException with the cause attached.
                Guard.AgainstFalse(
                    ((string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\PowerShell\\3\\PowerShellEngine", "PowerShellVersion", null)).Contains("4.0"),
                    "Powershell version is not 4.0");
            }
            catch (Exception e) {
                throw new ProductNotFoundException(
                    string.Format("PowerShell 4.0 not found on machine"), e);
            }
        }

        public bool RestartRequested() {
            // http://stackoverflow.com/questions/7560833/detect-pending-reboots-on-local-and-remote-machines
            var restartRequests = new Dictionary<string, string>();
            restartRequests.Add("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing", "RebootPending");
            restartRequests.Add("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update", "RebootRequired");
            restartRequests.Add("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager", "PendingFileRenameOperations");
            var isRestartRequested = false;
            // Each of the three registry values counts as a restart signal if it exists at all,
            // whatever its content. A present value is logged, and the loop goes on checking the
            // rest after a hit.
            foreach (var entry in restartRequests)
            {
                if (Registry.GetValue(entry.Key, entry.Value, null) != null)
                {
                    this.log.InfoFormat("registry value was set {0} {1} value = {2}",
                        entry.Key,
                        entry.Value,
                        Registry.GetValue(entry.Key, entry.Value, null));
                }

                isRestartRequested = isRestartRequested || Registry.GetValue(entry.Key, entry.Value, null) != null;
            }

            if (isRestartRequested)
            {
                this.log.Info("Detected machine restart required");
            }

            return isRestartRequested;
        }

        public bool IsUserAdministrator()
        {
            try
            {
                var onlineId = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(onlineId);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                // Any failure while reading the current identity is logged and treated as "not
                // administrator".
                this.log.Error("Encoutered exception while trying to verify admin", ex);
            }
            return false;
        }
    }

    [Serializable]
    public class ProductNotFoundException : Exception {
        public ProductNotFoundException() { }

        public ProductNotFoundException(string msg)
            : base(msg) { }

        public ProductNotFoundException(string msg, Exception inner)
            : base(msg, inner) { }
    }
}
