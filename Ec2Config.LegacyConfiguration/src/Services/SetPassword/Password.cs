using System.Security;

namespace Ec2Config.LegacyConfiguration.Services.SetPassword
{
    /// <summary>
    /// The administrator password Ec2SetPassword set in this run, kept so user-data scripts can run
    /// as the administrator.
    /// </summary>
    public static class Password
    {
        private static readonly object LockObject = new object();
        private static SecureString securePassword;

        public static bool IsPasswordReady
        {
            get
            {
                lock (LockObject)
                {
                    return securePassword != null;
                }
            }
        }

        public static SecureString SecurePassword
        {
            get
            {
                lock (LockObject)
                {
                    return securePassword;
                }
            }
        }

        internal static void SetPassword(string password)
        {
            var secure = new SecureString();
            foreach (char c in password)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            lock (LockObject)
            {
                securePassword = secure;
            }
        }

        /// <summary>
        /// Forgets the password once it is no longer needed.
        /// </summary>
        public static void ResetPassword()
        {
            lock (LockObject)
            {
                if (securePassword != null)
                    securePassword.Dispose();
                securePassword = null;
            }
        }
    }
}
