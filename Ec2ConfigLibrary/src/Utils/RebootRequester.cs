/*
 * Keeps one shared list of reboot requests: RequestReboot logs and then appends under a lock on
 * that list, and GetRequests copies it under the same lock, so plug-in threads may add requests
 * while another thread reads them.
 */
using System.Collections.Generic;
using Amazon.ZalraLor.Config.ConsoleLogger;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Collects the plug-ins' requests for a reboot; the service reboots once they have all run.
    /// </summary>
    public class RebootRequester
    {
        private static readonly RebootRequester instance = new RebootRequester();
        private readonly List<RebootRequest> requests = new List<RebootRequest>();

        public static RebootRequester Instance
        {
            get { return instance; }
        }

        public void RequestReboot(string requesterName)
        {
            LogWriter.Instance().WriteToLog("Reboot requested by " + requesterName);
            lock (requests)
            {
                requests.Add(new RebootRequest(requesterName));
            }
        }

        public IEnumerable<RebootRequest> GetRequests()
        {
            lock (requests)
            {
                // Returns a copy, so callers can enumerate it after the lock is released; nothing
                // removes duplicates, so one requester can appear more than once.
                return requests.ToArray();
            }
        }

        public class RebootRequest
        {
            public RebootRequest(string requesterName)
            {
                RequesterName = requesterName;
            }

            public string RequesterName { get; private set; }
        }
    }
}
