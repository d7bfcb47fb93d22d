using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    /// <summary>
    /// Helps with searching the plugins installed in the system.
    /// </summary>
    internal class PluginFinder
    {
        private const string PluginFinderAppDomain = "PluginFinderAppDomain";

        private static readonly ILogger Log = LogFactory.GetLogger(typeof(PluginFinder));

        /// <summary>
        /// Searches in the provided directories path and looks for type of {baseClass} in the assembly file
        /// Will create a new appdomain and create a MarshalByRefObject & delegate the logic to it.
        /// </summary>
        /// <param name="pluginDir">Directory with plugin assemblies</param>
        /// <param name="separateAppDomain"></param>
        /// <returns>
        /// Hashtable to hold the base class as key and another hashtable as its value which contains list of plugin names as the key and
        /// value being the plugin itself. 
        /// </returns>

        public static IDictionary<string, IDictionary<string, PluginStateDto>> Search(string pluginDir,bool separateAppDomain=true)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginDir, "pluginDir");
            return Search(new[] { pluginDir }, separateAppDomain);
        }

        /// <summary>
        /// Searches in the provided directories path and looks for type of {baseClass} in the assembly file
        /// </summary>
        /// <param name="pluginDirs">collection of plugin directories</param>
        /// <param name="separateAppDomain"></param>
        /// <returns>
        /// Hashtable to hold the base class as key and another hashtable as its value which contains list of plugin names as the key and
        /// value being the plugin itself. 
        /// </returns>
        public static IDictionary<string, IDictionary<string, PluginStateDto>> Search(IEnumerable<string> pluginDirs, bool separateAppDomain = true)
        {
            Guard.AgainstNull(pluginDirs, "pluginDirs");
            // An empty collection is rejected because the result would always be empty
            // dictionaries.
            Guard.AgainstFalse(pluginDirs.Any(), "pluginDirs must not be empty collection", "pluginDirs");

            // Plugins aren't running yet, they are all currently searching for assemblies to invoke. 
            // Although we call them sepeate AppDomain & create instance within for each call, the InstanceLoader uses singlton.
            if (!separateAppDomain)
            {
                try
                {
                    Log.Info("Finding plugins in current appdomain");
                    // In this mode every scanned plugin assembly stays loaded in the current
                    // domain for the life of the process.
                    return new PluginFinderHelper { ValidateAssemblies = Constants.Instance.AssemblySignatureVerificationEnabled }.Search(pluginDirs.ToArray());
                }
                catch (Exception ex)
                {
                    Log.Error("Exception while trying to search for plugins", ex);
                    throw;
                }
            }

            Log.Debug("Finding plugins in new temporary appdomain");
            var appDomain = CreateNewAppDomain();
            try
            {
                // The helper is created in the new domain and only a proxy is returned, so plugin
                // assemblies load there and are dropped when the domain is unloaded. The result
                // crosses back by serialization.
                var searchObj = (PluginFinderHelper)appDomain.CreateInstanceAndUnwrap(typeof(PluginFinderHelper).Assembly.FullName, typeof(PluginFinderHelper).FullName);
                searchObj.ValidateAssemblies = Constants.Instance.AssemblySignatureVerificationEnabled;
                // Logging has to be configured again inside the new domain, because static logger
                // setup does not carry across domains.
                searchObj.InitializeLogging(); // Seems like we lost all loggers
                return searchObj.Search(pluginDirs.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error("Exception while trying to search for plugins", ex);
                throw;
            }
            finally
            {
                Log.Debug("Unloading the temporary domain");
                // Runs on success and on failure, so no temporary domain is left loaded.
                AppDomain.Unload(appDomain);
            }
        }

        /// <summary>
        /// Creates a new AppDomain for us to load into
        /// </summary>
        /// <returns></returns>
        private static AppDomain CreateNewAppDomain()
        {
            var evidence = new Evidence(AppDomain.CurrentDomain.Evidence);
            // SetupInformation returns a copy, so changing it does not affect the current domain.
            var setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Falls back to the executing assembly when there is no entry assembly, as in some
            // hosted or test runs, so dependencies resolve from the binaries folder.
            setup.ApplicationBase = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);

            //no special security permission needed just for searching
            return AppDomain.CreateDomain(PluginFinderAppDomain, evidence, setup);
        }
    }

    /// <summary>
    /// Runs inside the temporary domain. Only the result dictionary returns to the caller.
    /// </summary>
    internal class PluginFinderHelper : MarshalByRefObject
    {
        private static ILogger log;

        public bool ValidateAssemblies { get; set; }

        /// <summary>
        /// Searches in the provided directories path and looks for type of {PluginArgs} in the plugin assembly file
        /// </summary>
        /// <param name="lookUpDirs">Directory to search in</param>
        /// <returns>
        /// Hashtable to hold the base class as key and another hashtable as its value which contains list of plugin names as the key and
        /// value being the plugin itself. 
        /// </returns>
        public IDictionary<string, IDictionary<string, PluginStateDto>> Search(IEnumerable<string> lookUpDirs)
        {
            // The static logger is set on each call, so log is null in any domain where Search has
            // not run yet, and HasTrustedCertificate would throw there.
            log = LogFactory.GetLogger(typeof(PluginFinderHelper));
            // Both interfaces are checked, so a type that implements both is registered under each
            // key.
            var baseClasses = new SortedList<int, Type>
                {
                    { 0, typeof(IWorkerPlugin) },
                    { 1, typeof(IConfigPlugin) }
                };
            return Search(baseClasses, lookUpDirs);
        }

        private IDictionary<string, IDictionary<string, PluginStateDto>> Search(SortedList<int, Type> baseClasses, IEnumerable<string> lookUpDirs)
        {
            IDictionary<string, IDictionary<string, PluginStateDto>> plugins = new Dictionary<string, IDictionary<string, PluginStateDto>>();

            // Construct result set with all type keys pointing to empty hashtable
            foreach (var baseClass in baseClasses)
            {
                // Every interface key is present even when nothing is found, so callers can index
                // without checking.
                plugins.Add(baseClass.Value.FullName, new Dictionary<string, PluginStateDto>());
            }

            // Search all assemblies in all look up directories and populatate results for each type key
            foreach (var pluginDir in lookUpDirs)
            {
                if (!Directory.Exists(pluginDir))
                {
                    continue;
                }
                foreach (var asmPath in FileUtils.GetFiles(pluginDir))
                {
                    try
                    {
                        // When validation is on, an unsigned file or one with an untrusted chain
                        // is skipped before it is ever loaded.
                        if (ValidateAssemblies && !HasTrustedCertificate(asmPath))
                        {
                            log.Warn("Does not have valid certificate " + asmPath);
                            continue;
                        }

                        var asm = Assembly.LoadFrom(asmPath);
                        foreach (Type type in asm.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(IStopable).IsAssignableFrom(t)))
                        {
                            foreach (var baseClass in baseClasses.Values)
                            {
                                if (!baseClass.IsAssignableFrom(type))
                                {
                                    continue;
                                }

                                try
                                {
                                    // Instances are created only to read FriendlyName and
                                    // AliasList. They are not kept.
                                    var obj = asm.CreateInstance(type.FullName);
                                    var completedTask = obj as IStopable;
                                    var aliasSupported = obj as IPluginAlias;
                                    if (completedTask != null)
                                    {
                                        // plugin names are not case sensetive as they are instance identifiers in state file 
                                        var name = completedTask.FriendlyName;
                                        // When names collide, the first one found wins. Later
                                        // duplicates and blank names are skipped silently. The
                                        // dictionary uses the default comparer, so names that
                                        // differ only in case count as different.
                                        if (!string.IsNullOrEmpty(name) && name.Trim().Length > 0 && !plugins[baseClass.FullName].ContainsKey(name))
                                        {
                                            plugins[baseClass.FullName].Add(name, new PluginStateDto
                                            {
                                                Name = name,
                                                ClassName = type.FullName,
                                                AssemblyPath = asmPath,
                                                State = PluginStateEnum.Enabled, // plugins are loaded by default, following configuration file will reconfigure the setting
                                                Type = baseClass.FullName
                                            });
                                        }

                                        if (aliasSupported != null)
                                        {
                                            // An alias is a separate entry pointing to the same
                                            // class, with the same first-wins rule as names.
                                            foreach (var alias in aliasSupported.AliasList)
                                            {
                                                if (!string.IsNullOrEmpty(alias) && alias.Trim().Length > 0 && !plugins[baseClass.FullName].ContainsKey(alias))
                                                {
                                                    plugins[baseClass.FullName].Add(alias, new PluginStateDto
                                                    {
                                                        Name = alias,
                                                        ClassName = type.FullName,
                                                        AssemblyPath = asmPath,
                                                        State = PluginStateEnum.Enabled, // plugins are loaded by default, following configuration file will reconfigure the setting
                                                        Type = baseClass.FullName
                                                    });
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        log.Error(string.Format("Couldn't create instance of {0} in {1} ", type.FullName, asmPath));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.Error(string.Format("Couldn't get friendly name from {0} in {1} ", type.FullName, asmPath), ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(string.Format("Bad Assembly file at {0}", asmPath), ex);
                    }
                }
            }

            return plugins;
        }

        public static bool HasTrustedCertificate(string localPathToFileToBeVerified)
        {
            Guard.AgainstEmptyOrWhiteSpace(localPathToFileToBeVerified, "localPathToFileToBeVerified");
            X509Certificate2 certificate;
            try
            {
                // Reads the Authenticode signer certificate. The file hash is checked against the
                // signature separately below.
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(localPathToFileToBeVerified));
                if (!HasIntactSignature(localPathToFileToBeVerified))
                {
                    log.Debug("Marking assembly as not having trusted certificate");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Could not retrieve the certificate", ex);
                log.Debug("Marking assembly as not having trusted certificate");
                return false;
            }
            return ValidateCert(certificate);
        }

        private static bool ValidateCert(X509Certificate2 certificate)
        {
            // Create the chain.
            var chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    RevocationMode = X509RevocationMode.Online,
                    UrlRetrievalTimeout = new TimeSpan(0, 0, 30),
                    VerificationFlags = X509VerificationFlags.NoFlag
                }
            };

            // Build the chain.
            var chainBuilded = chain.Build(certificate);
            if (chainBuilded)
            {
                log.Info("Publisher Information : " + certificate.SubjectName.Name);
                log.Info("Valid From: " + certificate.GetEffectiveDateString());
                log.Info("Valid To: " + certificate.GetExpirationDateString());
                log.Info("Issued By: " + certificate.Issuer);
            }
            else
                log.Error("Chain Not Valid");

            return chainBuilded;
        }

        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo));
            public string FilePath;
            public IntPtr FileHandle = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustData
        {
            public int StructSize = Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SipClientData = IntPtr.Zero;
            public int UiChoice = 2; // no UI
            public int RevocationChecks = 0; // revocation is checked by the chain
            public int UnionChoice = 1; // file
            public IntPtr FileInfoPtr = IntPtr.Zero;
            public int StateAction = 0;
            public IntPtr StateData = IntPtr.Zero;
            public string UrlReference = null;
            public int ProvFlags = 0;
            public int UiContext = 0;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WinTrustData data);

        private static bool HasIntactSignature(string path)
        {
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(new WinTrustFileInfo { FilePath = path }, fileInfoPtr, false);
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, new WinTrustData { FileInfoPtr = fileInfoPtr }) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        public void InitializeLogging()
        {
            Internal.Unity.LoggingConfiguration.ConfigureLogging();
        }
    }
}
