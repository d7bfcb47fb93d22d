/*
 * Checks assemblies against a list of allowed public keys by running an AssemblyKeyValidator
 * inside a separate application domain. InitializeKeyCheck must run before ValidateAssembly: it
 * unloads any earlier domain, creates a new one rooted at this assembly's directory, gets a proxy
 * to the validator there, and builds the key and exception lists that every validation call passes
 * across. UnInitializeKeyCheck unloads the domain again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal class AssemblyKeys
    {
        private AppDomain appDomain;
        private AssemblyKeyValidator assemblyKeyValidator;

        public string[] ExceptionList { get; private set; }

        public byte[][] KeyList { get; private set; }

        public void InitializeKeyCheck()
        {
            // Unloading first means a repeated initialization replaces the old domain instead of
            // leaving it loaded alongside the new one.
            UnInitializeKeyCheck();
            var domainSetup = new AppDomainSetup
            {
                ApplicationBase = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                DisallowApplicationBaseProbing = false,
                DisallowBindingRedirects = false
            };

            appDomain = AppDomain.CreateDomain("AssemblyKeyValidatorDomain", null, domainSetup);
            //the second argument is the security policy for the domain, which can be null in simple cases
            assemblyKeyValidator =
                    (AssemblyKeyValidator)appDomain.CreateInstanceAndUnwrap(
                                            typeof(AssemblyKeyValidator).Assembly.FullName,
                                            typeof(AssemblyKeyValidator).FullName);
            KeyList = GetKeyList();
            ExceptionList = GetExceptionList();
        }

        public void UnInitializeKeyCheck()
        {
            if (appDomain != null)
            {
                AppDomain.Unload(appDomain);
                Thread.Sleep(TimeSpan.FromSeconds(2));
                appDomain = null;
            }
        }

        public bool ValidateAssembly(string assemblyLocation)
        {
            // Needs InitializeKeyCheck to have run, since the validator proxy and both lists are
            // only set there.
            return assemblyKeyValidator.Validate(assemblyLocation, KeyList, ExceptionList);
        }

        private string[] GetExceptionList()
        {
            return new string[0];
        }

        private byte[][] GetKeyList()
        {
            var p = new byte[1][];
            // Falls back to the executing assembly when there is no entry assembly, so the list
            // always holds exactly one entry.
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            p[0] = entryAssembly.GetName().GetPublicKey();
            return p;
        }
    }
}
