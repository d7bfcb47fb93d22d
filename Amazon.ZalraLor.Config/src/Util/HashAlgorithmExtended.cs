/*
 * Resolves a hash algorithm name to a new HashAlgorithm instance. It asks the framework's
 * HashAlgorithm.Create first. Only when that returns null does it fall back to a fixed list of
 * full System.Security.Cryptography type names.
 */
namespace Amazon.ZalraLor.Config.Util
{
    #region Using Directives

    using System.Security.Cryptography;

    #endregion

    public class HashAlgorithmExtended
    {
        #region Public

        /// <summary>
        ///     Override System.Security.Cryptography.HashAlgorithm.Create to support newer FIPS compliant
        ///     algorthims.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public static HashAlgorithm Create(string algorithm)
        {
            // Any name the framework resolves, such as a short name like "SHA256", is returned
            // from here and never reaches the switch below.
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(algorithm);
            if (hashAlgorithm != null)
            {
                return hashAlgorithm;
            }

            // C# string switches use ordinal, case-sensitive equality, so only these exact full
            // type names match; "sha256cng" falls to default.
            switch (algorithm)
            {
                case "System.Security.Cryptography.MD5Cng":
                    return new MD5Cng();
                case "System.Security.Cryptography.MD5CryptoServiceProvider":
                    return new MD5CryptoServiceProvider();
                case "System.Security.Cryptography.SHA1Cng":
                    return new SHA1Cng();
                case "System.Security.Cryptography.SHA1CryptoServiceProvider":
                    return new SHA1CryptoServiceProvider();
                case "System.Security.Cryptography.SHA256Cng":
                    return new SHA256Cng();
                case "System.Security.Cryptography.SHA256CryptoServiceProvider":
                    return new SHA256CryptoServiceProvider();
                case "System.Security.Cryptography.SHA512Cng":
                    return new SHA512Cng();
                case "System.Security.Cryptography.SHA512CryptoServiceProvider":
                    return new SHA512CryptoServiceProvider();
                case "System.Security.Cryptography.SHA384Cng":
                    return new SHA384Cng();
                case "System.Security.Cryptography.SHA384CryptoServiceProvider":
                    return new SHA384CryptoServiceProvider();

                // Unknown names yield null rather than an exception, so callers must check the
                // result before hashing.
                default:
                    return null;
            }
        }
    }
    #endregion
}
