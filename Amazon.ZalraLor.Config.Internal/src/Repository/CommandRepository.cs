/*
 * Watches the command repository directory for newly created files and forwards each creation to
 * subscribers of CommandRepositoryChanged. The constructor calls Start, which makes sure the
 * directory exists and enables a FileSystemWatcher on that folder alone. Stop disables and
 * disposes the watcher and clears the field, so calling Stop twice is harmless.
 */
using System.IO;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal class CommandRepository : ICommandRepository
    {
        #region Private Member Variables
        readonly ILogger log = LogFactory.GetLogger(typeof(CommandRepository));
        private FileSystemWatcher watcher;
        #endregion

        #region Constructor/Initializer
        public CommandRepository()
        {
            Start();
        }


        #endregion

        #region Interface Implementation
        #region ICommandRepository Members

        public event CommandRepositoryChangedEventHandler CommandRepositoryChanged;

        public void Start()
        {
            log.Debug("Starting CommandRepository");
            log.Debug("Initializing FileSystemWatcher to look after " + Constants.Instance.CommandRepositoryDirectory);
            FileUtils.EnsureDirectoryExists(Constants.Instance.CommandRepositoryDirectory);
            watcher = new FileSystemWatcher
                          {
                              Path = Constants.Instance.CommandRepositoryDirectory,
                              IncludeSubdirectories = false,
                              NotifyFilter = NotifyFilters.FileName
                          };

            watcher.Created += OnChanged;
            watcher.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            log.Debug("stopping command repository notifications.");
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.PropertiesToString());
            // The null check lets files arrive while nobody is subscribed without throwing.
            if (CommandRepositoryChanged != null)
            {
                // Passes the watcher's event arguments through unchanged, so handlers receive the
                // created file's name and full path.
                CommandRepositoryChanged.Invoke(this, e);
            }

        }

        #endregion

        #endregion


    }
}
