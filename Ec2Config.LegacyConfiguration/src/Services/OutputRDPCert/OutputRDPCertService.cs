/*
 * Reads the local machine's "Remote Desktop" certificate store and writes each certificate's
 * subject and thumbprint to both the log and the console. Run is called through
 * ConfigPlugin.Execute, which logs any exception.
 */
using System.Security.Cryptography.X509Certificates;
using Ec2ConfigLibrary.Model;

namespace Ec2Config.LegacyConfiguration.Services.OutputRDPCert
{
    /// <summary>
    /// Writes the Remote Desktop certificate's subject and thumbprint to the console, so a user can
    /// check the certificate on first connection.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class OutputRDPCertService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2OutputRDPCert"; }
        }

        protected override void Run()
        {
            var store = new X509Store("Remote Desktop", StoreLocation.LocalMachine);
            // OpenExistingOnly makes Open throw, rather than create the store, when it does not
            // exist.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                // An empty store is logged only, not written to the console.
                if (store.Certificates.Count == 0)
                    LogIt("No Remote Desktop certificate found.");

                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    LogToConsole("RDPCERTIFICATE-SUBJECTNAME: " + certificate.Subject);
                    LogToConsole("RDPCERTIFICATE-THUMBPRINT: " + certificate.Thumbprint);
                }
            }
            finally
            {
                // Closes the store even when logging throws.
                store.Close();
            }
        }
    }
}
