using System;
using Amazon.ZalraLor.Config.Tools.Util;

namespace Amazon.ZalraLor.Config.Tools.Execute
{
    public class UserImpersonation
    {
        public const string NtAuthorityDomain = "NT AUTHORITY";
        public const string LocalSystemUser = "LocalSystem";
        public const string SystemUser = "System";

        /// <summary>
        /// Runs the block of code (action).
        /// </summary>
        /// <param name="action">Block of code to execute.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="domainName">The domain name. (optional)</param>
        /// <param name="password">The password. (optional)</param>
        public static void RunImpersonatedAction(Action action, string userName, string domainName = NtAuthorityDomain, string password = null)
        {
            // Wrapped as a Func returning null so it shares the function overload.
            RunImpersonatedFunc(Utils.ActionToFunc<object>(action), userName, domainName, password);
        }

        /// <summary>
        /// Runs the block of code (function).
        /// </summary>
        /// <param name="function">Block of code to execute.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="domainName">The domain name. (optional)</param>
        /// <param name="password">The password. (optional)</param>
        public static T RunImpersonatedFunc<T>(Func<T> function, string userName, string domainName = NtAuthorityDomain, string password = null)
        {
            // Returns the function's result on the calling thread; any exception from it reaches
            // the caller unchanged.
            return function();
        }
    }
}
