/*
 * Contract for watching a folder, narrowed by a filter, for modified files, starting after a
 * previous timestamp. Callers peek at the front of the queue of latest-modified files and remove a
 * file once it has been read.
 */
using System;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    public interface ILatestModifiedFileWatcher
    {
        bool StartWatching(DateTimeOffset previousTimestamp);

        string PeekFileFromLatestModifiedFileQueue();

        void RemoveAlreadyReadFileFromQueue(string fileName);

        void SetFolderPathToMonitor(string folderPath);

        void SetFilterToMonitor(string filter);
    }
}
