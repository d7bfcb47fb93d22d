// Stand-in for the service SDK: the folder that plays the part of the remote services.
using System;
using System.IO;

namespace Amazon
{
    /// <summary>
    /// The local folder store the stand-in clients work on: the folder named by the environment variable
    /// <c>BELLATIA_LOCAL_STORE</c>, or a folder in the temporary directory when it is not set.
    /// </summary>
    internal static class LocalStore
    {
        internal const string VariableName = "BELLATIA_LOCAL_STORE";

        internal static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(VariableName);
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "bellatia-local-store") : root;
            }
        }

        /// <summary>
        /// Combines the store root with the given parts and creates the folder that holds the result.
        /// </summary>
        internal static string PathOf(params string[] parts)
        {
            var path = Path.Combine(Root, Path.Combine(parts));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}
