/*
 * Contract for watching the directory in DirectoryPathToMonitor, then listing new or changed files
 * once tracking has started.
 */
using System.Collections.Generic;

namespace BELLATIA.EC2.Windows.CloudWatch.Interfaces
{
    public interface IFileChangeTracker
    {
        string DirectoryPathToMonitor { get; set; }

        void StartTracking();

        IEnumerable<string> GetNewOrChangedFiles();
    }
}
