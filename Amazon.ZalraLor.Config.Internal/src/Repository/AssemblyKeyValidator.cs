using System;
using System.Linq;
using System.Reflection;
using System.Text;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    /// <summary>
    /// Derives from MarshalByRefObject so Validate can run inside another AppDomain, keeping loaded
    /// assemblies out of the caller's domain.
    /// </summary>
    internal class AssemblyKeyValidator : MarshalByRefObject
    {
        private static readonly ILogger Log = LogFactory.GetLogger(typeof(AssemblyKeyValidator));

        /// <summary>
        /// Compares the key of the assembly against the provided keys.
        /// </summary>
        /// <param name="assemblyKey">Public key extracted out of a provided assembly</param>
        /// <param name="validKeys">Valid keys to match the key to</param>

        public static bool CompareKeys(byte[] assemblyKey, byte[][] validKeys)
        {
            try
            {
                var asciiEncoding = new ASCIIEncoding();
                // Keys are compared as ASCII-decoded strings, not byte by byte. A null assemblyKey
                // (an unsigned assembly) or null validKeys ends in the catch and returns false.
                return validKeys.Any(key => asciiEncoding.GetString(key) == asciiEncoding.GetString(assemblyKey));
            }
            catch (Exception ex)
            {
                Log.Debug("compare keys failed", ex);
                return false;
            }
        }

        public static bool IsException(string filePath, string[] exceptionList)
        {
            if (exceptionList == null) { return false; }
            // Exact full-path match, ignoring case. Relative paths or different forms of the same
            // path do not match.
            return exceptionList.Any(exceptionFile => string.Equals(filePath, exceptionFile, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Compare the input assembly's key against the provided valid keys
        /// or if the file is in the exception list then proceeds to validate it
        /// Throws backs the exception raised by getting the public key of the assembly
        /// OR comparision
        /// </summary>
        /// <param name="assemblyLocation">Assembly to be tested for</param>
        /// <param name="keyList">List of valid keys</param> 
        /// <param name="exceptionList">List of assemblies allowed with incorrect key</param>
        public bool Validate(string assemblyLocation, byte[][] keyList, string[] exceptionList)
        {
            try
            {
                // Files on the exception list are accepted without being loaded or having their
                // key checked.
                if (IsException(assemblyLocation, exceptionList))
                {
                    return true;
                }

                // LoadFrom loads the assembly into the current domain, and it stays there until
                // that domain is unloaded.
                return CompareKeys(Assembly.LoadFrom(assemblyLocation).GetName().GetPublicKey(), keyList);
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file or an unreadable key, is reported as
                // false instead of thrown.
                Log.Debug("The file isn't an assembly & not in the exception list : " + assemblyLocation, ex);
                return false;
            }
        }
    }
}
