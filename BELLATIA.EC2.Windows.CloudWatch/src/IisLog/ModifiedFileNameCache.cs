namespace BELLATIA.EC2.Windows.CloudWatch.IisLog
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Thread safe cache for storing file names, using reader-writer lock to protect data access.
    /// </summary>
    public class ModifiedFileNameCache
    {
        HashSet<string> _fileNames;
        ReaderWriterLock _readerWriterLock;

        public ModifiedFileNameCache()
        {
            _fileNames = new HashSet<string>();
            _readerWriterLock = new ReaderWriterLock();
        }

        /// <summary>
        /// Add file name to cache
        /// </summary>
        /// <param name="fileName">file name</param>
        public void AddFileName(string fileName)
        {
            // A timeout of -1 waits indefinitely.
            _readerWriterLock.AcquireWriterLock(-1);
            try
            {
                _fileNames.Add(fileName);
            }
            finally
            {
                _readerWriterLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Return all file names in cache, and clear the cache.
        /// </summary>
        /// <returns>an array of string that contains file names</returns>
        public IEnumerable<string> ReturnAndClearCache()
        {
            IEnumerable<string> fileNames = null;
            // A writer lock is needed rather than a reader lock, because the set is cleared as
            // well as read.
            _readerWriterLock.AcquireWriterLock(-1);
            try
            {
                // A copy is taken before Clear so the caller gets a snapshot that later adds
                // cannot change.
                fileNames = _fileNames.ToArray();
                _fileNames.Clear();
            }
            finally
            {
                _readerWriterLock.ReleaseWriterLock();
            }

            return fileNames;
        }
    }
}
