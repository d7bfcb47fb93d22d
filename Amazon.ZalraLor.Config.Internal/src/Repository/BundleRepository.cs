/*
 * Keeps in-memory maps of active bundles and active plugins, backed by two state stores that load
 * and save state files, and drives the bundle lifecycle. Install reads the stored state, stages
 * the bundle (clean folders, download with retries, extract the zip, check it holds plugins),
 * moves the staged folder into place, marks it Installed and registers it with a plugin scan.
 * Uninstall and Disable record the new state and unregister the bundle, dropping plugins whose
 * assemblies sit under its install folder. LoadState loads bundle state, runs plugin discovery
 * only when no plugin states are known, then saves both files. The constructor creates the bundle
 * folders and assigns itself to Ec2SPlugin.BundleRepository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Internal.Plugins;
using ICSharpCode.SharpZipLib.Zip;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets other AppDomains reach this instance through a proxy
    /// instead of a serialized copy.
    /// </summary>
    internal class BundleRepository : MarshalByRefObject, IBundleRepository
    {

        #region Private Member Variables
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(BundleRepository));
        /// <summary>
        /// Static, so one lock is shared by every instance; it guards folder creation and most
        /// changes to the two maps.
        /// </summary>
        private static readonly object SyncRoot = new object();

        private readonly BundleStateDao bundleStateDao;
        private readonly PluginStateDao pluginStateDao;
        
        /// <summary>
        /// Keyed by exact bundle name with the default case-sensitive comparer, so only one version
        /// per name is active and a later Register of another version replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, BundleStateDto> activeBundlesByName;
        /// <summary>
        /// Keyed by plugin name; AddPlugins skips names already present, while the private
        /// Register(PluginStateDto) uses Add and throws on a duplicate.
        /// </summary>
        private readonly Dictionary<string, PluginStateDto> activePluginsByName;
        #endregion

        #region Public Member Variables
        public IEnumerable<string> CorePlugins = new HashSet<string>
        {
            "bellatia:plugins",
            "bellatia:applications"
        };

        public IEnumerable<string> CriticalPlugins = new HashSet<string>
        {
            "bellatia:domainJoin"
        };
        #endregion

        #region Constructor/Initializer
        /// <summary>
        /// The maps are built before InitFolders, and the instance is handed to Ec2SPlugin only as
        /// the last step, once every field is set.
        /// </summary>
        public BundleRepository()
        {
            bundleStateDao = new BundleStateDao();
            activeBundlesByName = new Dictionary<string, BundleStateDto>();

            pluginStateDao = new PluginStateDao();
            activePluginsByName = new Dictionary<string, PluginStateDto>();

            InitFolders();
            Ec2SPlugin.BundleRepository = this;
        }
        #endregion

        #region Interface Implementation

        #region IBundleRepository Members

        /// <summary>
        /// Returns the dictionary's live Values view, not a snapshot; enumerating it while Register
        /// or Unregister changes the map throws InvalidOperationException.
        /// </summary>
        public IEnumerable<BundleStateDto> ActiveBundles => activeBundlesByName.Values;

        public IEnumerable<PluginStateDto> ActivePlugins => activePluginsByName.Values;

        /// <summary>
        /// The existence checks and creation run under SyncRoot so two constructors cannot
        /// interleave between check and create.
        /// </summary>
        private static void InitFolders()
        {
            lock (SyncRoot)
            {
                if (!Directory.Exists(Constants.Instance.BundlesDirectory))
                {
                    Directory.CreateDirectory(Constants.Instance.BundlesDirectory);
                }

                if (!Directory.Exists(Constants.Instance.BundlesStagingDirectory))
                {
                    Directory.CreateDirectory(Constants.Instance.BundlesStagingDirectory);
                }
            }
        }

        /// <summary>
        /// Scans every entry with a case-insensitive comparison, so keys "Foo" and "foo" would both
        /// match "FOO"; with no match the result is an empty array, not null.
        /// </summary>
        public BundleStateDto[] GetBundles(string symbolicName)
        {
            Guard.AgainstEmptyOrWhiteSpace(symbolicName, "symbolicName");

            lock (SyncRoot)
            {
                return
                    activeBundlesByName
                        .Where(p => string.Equals(p.Key, symbolicName, StringComparison.InvariantCultureIgnoreCase))
                        .Select(x => x.Value).ToArray();
            }
        }

        public BundleStateDto GetBundle(string symbolicName, Version version)
        {
            Guard.AgainstEmptyOrWhiteSpace(symbolicName, "symbolicName");
            Guard.AgainstNull(version, "version");

            var bundleStateDtos = GetBundles(symbolicName);
            if (bundleStateDtos == null)
            {
                return null;
            }

            if (bundleStateDtos.Length == 0)
            {
                return null;
            }

            // Version.Equals compares every component, so new Version(1,0) does not match new
            // Version(1,0,0), because the unset Build is -1 against 0.
            var bundleStateDto = bundleStateDtos.FirstOrDefault(t => t.Version.Equals(version));
            return bundleStateDto;
        }

        /// <summary>
        /// Exact, case-sensitive key lookup; on a miss the out value is null and the result is
        /// false.
        /// </summary>
        public bool TryGetPlugin(string friendlyName, out PluginStateDto pluginStateDto)
        {
            Guard.AgainstEmptyOrWhiteSpace(friendlyName, "friendlyName");

            var found = false;

            pluginStateDto = null;

            if (activePluginsByName.ContainsKey(friendlyName))
            {
                pluginStateDto = activePluginsByName[friendlyName];
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Replaces any active bundle with the same name; the plugin scan runs inside the lock,
        /// which meets AddPlugins' requirement to be called under synchronization.
        /// </summary>
        public void Register(BundleStateDto bundle, bool refreshPlugins = false)
        {
            Guard.AgainstNull(bundle, "bundle");

            lock (SyncRoot)
            {
                activeBundlesByName[bundle.Name] = bundle;
                if (refreshPlugins)
                {
                    FindAndAddPlugins(bundle);
                }
            }
        }

        /// <summary>
        /// Removes by name only, whatever version is passed, and returns true even when no entry
        /// existed.
        /// </summary>
        public bool Unregister(BundleStateDto bundle, bool refreshPlugins = true)
        {
            Guard.AgainstNull(bundle, "bundle");

            lock (SyncRoot)
            {
                activeBundlesByName.Remove(bundle.Name);
                if (refreshPlugins)
                {
                    // Remove the plugins found in the bundle's install folder from active plugins
                    var installDir = bundle.GetInstallDir() + Path.DirectorySeparatorChar;
                    // The trailing separator stops a bundle installed at "bundles\foo" from
                    // matching plugins under "bundles\foobar"; ToList copies the keys first
                    // because removing from a dictionary while enumerating it throws.
                    foreach (var name in activePluginsByName.Where(p => p.Value.AssemblyPath.StartsWith(installDir)).Select(p => p.Key).ToList())
                    {
                        activePluginsByName.Remove(name);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Used by LoadPluginsState; two enabled plugin states with the same name make Add throw
        /// ArgumentException.
        /// </summary>
        private void Register(PluginStateDto pluginStateDto)
        {
            Guard.AgainstNull(pluginStateDto, "pluginStateDto");

            lock (SyncRoot)
            {
                activePluginsByName.Add(pluginStateDto.Name, pluginStateDto);
            }
        }

        /// <summary>
        /// Searches the folder of the executing assembly for built-in plugins, optionally in a
        /// separate AppDomain as set by the Constants flag.
        /// </summary>
        private void FindAndAddCorePlugins()
        {
            var codeBaseLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (codeBaseLocation != null)
            {
                Log.Debug("Finding core plugins in " + codeBaseLocation);
                var pluginsByBaseClass = PluginFinder.Search(codeBaseLocation,
                    Constants.Instance.FindPluginsInSeparateAppDomain);

                AddPlugins(pluginsByBaseClass);
            }
        }

        private void FindAndAddPlugins(BundleStateDto bundleStateDto)
        {
            Guard.AgainstNull(bundleStateDto, "bundleStateDto");
            FindAndAddPlugins(new[] {bundleStateDto});
        }

        /// <summary>
        /// A null or empty sequence does nothing, so no search is started.
        /// </summary>
        private void FindAndAddPlugins(IEnumerable<BundleStateDto> bundleStateDtos)
        {
            if (bundleStateDtos != null && bundleStateDtos.Any())
            {
                var pluginsByBaseClass = FindPlugins(bundleStateDtos);
                AddPlugins(pluginsByBaseClass);
            }
        }

        /// <summary>
        /// Must be called from synchronized section
        /// </summary>
        /// <param name="pluginsByBaseClass">Plugins by base class</param>
        private void AddPlugins(IEnumerable<KeyValuePair<string, IDictionary<string, PluginStateDto>>> pluginsByBaseClass)
        {
            if (pluginsByBaseClass == null)
            {
                return;
            }

            // Outer groups come keyed by base class, inner entries by plugin name; the first
            // plugin seen for a name wins, and each newly added one also has its state recorded in
            // pluginStateDao.
            foreach (var isPluginSponsor in pluginsByBaseClass)
            {
                foreach (var plugin in isPluginSponsor.Value)
                {
                    if (!activePluginsByName.ContainsKey(plugin.Key))
                    {
                        pluginStateDao.SetPluginState(plugin.Value);
                        activePluginsByName.Add(plugin.Key, plugin.Value);
                    }
                }
            }
        }

        private IEnumerable<KeyValuePair<string, IDictionary<string, PluginStateDto>>> FindPlugins(
            IEnumerable<BundleStateDto> bundleStateDtos)
        {
            // Only install folders are searched, so a bundle that is registered but whose files
            // sit elsewhere yields no plugins.
            var paths = bundleStateDtos.Select(s => s.GetInstallDir());
            return PluginFinder.Search(paths, Constants.Instance.FindPluginsInSeparateAppDomain);
        }

        public void LoadBundlesState(string bundlesStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(bundlesStateFile, "bundlesStateFile");

            bundleStateDao.Load(bundlesStateFile);
            bundleStateDao.LogBundleStates();

            // Only Installed bundles become active, and without a plugin scan; Disabled or
            // Uninstalled entries stay in the store only so they are written back on save.
            foreach (var bundleStateDto in bundleStateDao.BundleStateDtos)
            {
                if (bundleStateDto.State == BundleStateEnum.Installed)
                {
                    Register(bundleStateDto);
                }
            }
        }

        public void SaveBundlesState(string bundlesStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(bundlesStateFile, "bundlesStateFile");
            bundleStateDao.Save(bundlesStateFile);
        }

        /// <summary>
        /// Synchronized locks on this instance, not on SyncRoot, so concurrent calls to
        /// DiscoverPlugins wait for each other; core plugins are added before bundle plugins, so a
        /// bundle plugin with a core plugin's name is skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DiscoverPlugins()
        {
            if (!pluginStateDao.PluginStateDtos.Any())
            {
                Log.Debug("Finding plugins in store");
                FindAndAddCorePlugins();

                Log.Debug("Finding plugins in bundle");
                FindAndAddPlugins(activeBundlesByName.Values);

                pluginStateDao.LogPluginsState();
            }
        }

        /// <summary>
        /// Enabled plugin states from the file are registered directly, without searching folders;
        /// a missing file is not an error.
        /// </summary>
        public void LoadPluginsState(string pluginsStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginsStateFile, "pluginsStateFile");

            if (File.Exists(pluginsStateFile))
            {
                pluginStateDao.Load(pluginsStateFile);
                foreach (var pluginStateDto in pluginStateDao.PluginStateDtos)
                {
                    if (pluginStateDto.State == PluginStateEnum.Enabled)
                    {
                        Register(pluginStateDto);
                    }
                }
            }

            // Falls back to a full search when the file was missing or held no plugin states, the
            // same steps DiscoverPlugins takes.
            if (!pluginStateDao.PluginStateDtos.Any())
            {
                Log.Debug("Finding plugins in store");
                FindAndAddCorePlugins();

                Log.Debug("Finding plugins in bundle");
                FindAndAddPlugins(activeBundlesByName.Values);

            }

            pluginStateDao.LogPluginsState();
        }

        public void SavePluginsState(string pluginsStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginsStateFile, "pluginsStateFile");
            pluginStateDao.Save(pluginsStateFile);
        }

        public void Clear(IBundle bundle)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The stored state is read into the bundle first, so the decision uses persisted state
        /// rather than what the caller passed in; exceptions are logged and not rethrown, unlike
        /// Install and Uninstall.
        /// </summary>
        public void Disable(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            try
            {
                bundleStateDao.PopulateCurrentBundleState(bundle.BundleStateDto);
                Log.Debug($"Request to Disable {bundle}");
                if (bundle.State.IsInstalled())
                {
                    bundle.State = BundleStateEnum.Disabled;
                    bundleStateDao.InsertOrUpdateBundleState(bundle.BundleStateDto);

                    
                    // Remove the bundle from the active bundles list.
                    var current = GetBundle(bundle.Name, bundle.Version);
                    if (current != null)
                    {
                        Unregister(current);
                    }
                }
                Log.Debug($"Done {bundle}.");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed Disabling of {bundle} with exception {ex}");
            }
        }

        /// <summary>
        /// Tries up to 3 times and sleeps 5000 ms after each failure, including the last, so a
        /// bundle that never downloads spends about 15 seconds sleeping before the error is thrown.
        /// </summary>
        private void Download(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            var surceUrl = bundle.SourceUrl;
            Guard.AgainstEmptyOrWhiteSpace(surceUrl, "sourceUrl");

            var url = new Uri(surceUrl);

            using (var webClient = new WebClient())
            {
                var downloadSucessfull = false;
                var startTime = DateTime.UtcNow;
                var currentRetry = 0;
                Exception exception = null;
                while (currentRetry < 3 && !downloadSucessfull)
                {
                    try
                    {
                        //Attempt a download
                        webClient.DownloadFile(url, bundle.StageFile);
                        downloadSucessfull = true;
                        break;
                        //If we get here, no exception was thrown, break out of while.
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt can leave a partial file; it is removed so the next
                        // attempt or a later Extract never reads a truncated archive.
                        if (File.Exists(bundle.StageFile))
                        {
                            File.Delete(bundle.StageFile);
                        }
                        exception = ex;
                    }

                    //If we get to this point we failed to download this file,
                    //Sleep, increment the retries counter, and try again
                    if (!downloadSucessfull)
                    {
                        var retryTime = 5000;
                        Log.Debug("Will retry download after sleep of " + retryTime + " ms.");
                        //Wait for retry time in milleseconds.
                        Thread.Sleep(retryTime);
                        currentRetry++;
                    }
                }

                if (downloadSucessfull)
                {
                    var endTime = DateTime.UtcNow;
                    var durationSpan = endTime.Subtract(startTime);
                    Log.Debug($"Sucessfully downloaded plugin from {surceUrl} to {bundle.StageFile} in {durationSpan.Seconds} seconds");
                }
                else
                {
                    Log.Error("Reached maximum number of retries to download plugin src {0}. " + surceUrl);
                    if (exception != null)
                    {
                        // Rethrowing the stored exception object with throw exception resets its
                        // stack trace to this line.
                        throw exception;
                    }
                    else
                    {
                        throw new WebException("An error occurred while downloading src : " + surceUrl);
                    }
                }
            }
        }


        /// <summary>
        /// Only a Disabled bundle changes, back to Installed, and is re-registered with a plugin
        /// scan of its install folder; errors are logged and swallowed.
        /// </summary>
        public void Enable(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            try
            {
                bundleStateDao.PopulateCurrentBundleState(bundle.BundleStateDto);

                Log.Debug($"Request to Enable {bundle}");
                if (bundle.State == BundleStateEnum.Disabled)
                {
                    bundle.State = BundleStateEnum.Installed;
                    bundleStateDao.InsertOrUpdateBundleState(bundle.BundleStateDto);

                    // Add the plugin to active plugins
                    Register(bundle.BundleStateDto, refreshPlugins: true);
                }
                Log.Debug($"Done {bundle}.");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed Disabling of {bundle} with exception {ex}");
            }
        }

        private void Extract(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            Log.Debug("Extracting File :" + bundle.StageFile);
            var fastZip = new FastZip();
            // Unpacks the downloaded archive into the staging folder that Validate then searches.
            fastZip.ExtractZip(bundle.StageFile, bundle.StageDirectory, string.Empty);
            Log.Debug("Extracting File done :" + bundle.StageDirectory);
        }

        /// <summary>
        /// An already installed bundle returns early without being registered again; any failure is
        /// logged and rethrown, and the stored state is updated only after the move succeeds.
        /// </summary>
        public void Install(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");
            Guard.AgainstNull(bundle.SourceUrl);

            try
            {
                bundleStateDao.PopulateCurrentBundleState(bundle.BundleStateDto);

                Log.Debug($"Request to Install {bundle}");
                if (bundle.State.IsInstalled())
                {
                    Log.Debug($"Bundle current state is {bundle.State} which implies already installed");
                    return;
                }

                Log.Debug("Plugin was not fetched previously, downloading files now");
                Stage(bundle);

                // InitializeFolders has just recreated the install folder empty, so this
                // non-recursive delete succeeds, and it is needed because Directory.Move fails
                // when the destination already exists.
                Directory.Delete(bundle.InstallDirectory);
                Directory.Move(bundle.StageDirectory, bundle.InstallDirectory);

                bundle.State = BundleStateEnum.Installed;
                bundleStateDao.InsertOrUpdateBundleState(bundle.BundleStateDto);

                // add the installed bundle to active bundles
                Register(bundle.BundleStateDto, refreshPlugins: true);

                Log.Debug($"Completed Installation of {bundle} at {bundle.InstallDirectory}");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed Installation of {bundle} at {bundle.InstallDirectory} with exception {ex}");
                throw;
            }
        }

        /// <summary>
        /// Only the recorded state and the active maps change; the installed files are left on
        /// disk.
        /// </summary>
        public void Uninstall(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            try
            {
                bundleStateDao.PopulateCurrentBundleState(bundle.BundleStateDto);

                Log.Debug($"Request to Uninstall {bundle}");
                if (!bundle.State.IsInstalled())
                {
                    Log.Debug($"Bundle current state is {bundle.State} which implies not installed");
                }
                else
                {
                    bundle.State = BundleStateEnum.Uninstalled;
                    bundleStateDao.InsertOrUpdateBundleState(bundle.BundleStateDto);

                    // Remove the bundle from the active bundles list.
                    var current = GetBundle(bundle.Name, bundle.Version);
                    if (current != null)
                    {
                        Unregister(current);
                    }

                    Log.Debug($"Completed Uninstallation of {bundle}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Failed Uninstallation of {bundle} with exception {ex}");
                throw;
            }
        }

        private void Validate(IBundle bundle)
        {
            Guard.AgainstNull(bundle, "bundle");

            // Counts as valid when any base-class group found in the staging folder holds at least
            // one plugin; the result is checked through Guard.AgainstFalse.
            Guard.AgainstFalse(PluginFinder.Search(bundle.StageDirectory, Constants.Instance.FindPluginsInSeparateAppDomain).Any(p => p.Value.Values.Count > 0),
                "bundle must have atleast one valid sponsoring assembly");
        }

        /// <summary>
        /// Deletes the staging, download and install folders recursively, wiping any earlier copy
        /// of the bundle, then recreates all three empty.
        /// </summary>
        private void InitializeFolders(IBundle bundle)
        {
            if (Directory.Exists(bundle.StageDirectory))
            {
                Directory.Delete(bundle.StageDirectory, true);
            }

            if (Directory.Exists(bundle.DownloadDirectory))
            {
                Directory.Delete(bundle.DownloadDirectory, true);
            }

            if (Directory.Exists(bundle.InstallDirectory))
            {
                Directory.Delete(bundle.InstallDirectory, true);
            }

            Directory.CreateDirectory(bundle.StageDirectory);
            Directory.CreateDirectory(bundle.DownloadDirectory);
            Directory.CreateDirectory(bundle.InstallDirectory);
        }

        /// <summary>
        /// The order matters: folders must be reset before the download, Extract reads the
        /// downloaded file, and Validate searches what Extract produced.
        /// </summary>
        private void Stage(IBundle bundle)
        {
            InitializeFolders(bundle);
            Download(bundle);
            Extract(bundle);
            Validate(bundle);
        }

        /// <summary>
        /// Plugin state is not read from file here; discovery runs only if the plugin store is
        /// still empty, and the closing save persists whatever discovery found.
        /// </summary>
        public void LoadState()
        {
            Log.Debug(
                    $"Loading bundles state from {Constants.Instance.BundlesStateFile} ...");
            LoadBundlesState(Constants.Instance.BundlesStateFile);
            Log.Debug(
                $"Bundles loaded.");

            Log.Debug("discovering plugins");
            DiscoverPlugins();
            Log.Debug(
                $"Plugins doscovered.");

            SaveState();
        }

        /// <summary>
        /// Plugin state is written before bundle state, both to the paths set in Constants.
        /// </summary>
        public void SaveState()
        {
            Log.Debug(
                $"Saving plugins state to {Constants.Instance.PluginsStateFile} ...");
            SavePluginsState(Constants.Instance.PluginsStateFile);
            Log.Debug(
                $"Plugins saved.");

            Log.Debug(
                $"Saving bundles state to {Constants.Instance.BundlesStateFile} ...");
            SaveBundlesState(Constants.Instance.BundlesStateFile);
            Log.Debug(
                $"Bundles saved.");
        }

        #endregion

        #endregion
    }
}
