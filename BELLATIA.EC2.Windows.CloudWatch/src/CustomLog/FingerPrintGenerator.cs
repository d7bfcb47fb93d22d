using System;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.IO;
using Amazon.ZalraLor.Config.Internal.Model;
using Amazon.ZalraLor.Config.Util;

namespace BELLATIA.EC2.Windows.CloudWatch.CustomLog
{
    /// <summary>
    /// Generate fingerprint of a log file based on the first several lines. This is used to identify Different log files that might have been rotated.
    /// </summary>
    public class FingerPrintGenerator : IFingerPrintGenerator
    {
        /// <summary>
        /// Generate fingerprint of a log file based on the first several lines. This is used to identify Different log files that might have been rotated.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="lineCount"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public string GenerateFingerPrint(string fullPath, int lineCount, Encoding encoding)
        {
            return GenerateFingerPrint(fullPath, lineCount, encoding, Constants.Instance.HashAlgorithm);
        }

        /// <summary>
        /// Generate fingerprint of a log file based on the first several lines. This is used to identify Different log files that might have been rotated.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="lineCount"></param>
        /// <returns></returns>
        public string GenerateFingerPrint(string fullPath, int lineCount, Encoding encoding, string algorithm)
        {
            if (lineCount < 1)
            {
                throw new ArgumentException("lineCount should be greate than zero.");
            }

            string ret = string.Empty;
            // FileShare.ReadWrite lets the process writing the log keep the file open while it is
            // read here.
            using (FileStream fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, encoding))
                {
                    int count = 0;
                    StringBuilder rawContent = new StringBuilder();
                    string str = string.Empty;
                    // Reading stops at the first empty line or at the end of the file. Lines are
                    // joined without separators, so lines "ab","c" and "a","bc" give the same
                    // fingerprint, and a file whose first line is empty hashes the empty string.
                    while (count < lineCount && !string.IsNullOrEmpty(str = streamReader.ReadLine()))
                    {
                        rawContent.Append(str);
                        count ++;
                    }
                    ret = ComputeHash(rawContent.ToString(), algorithm);
                }
            }

            return ret;
        }

        /// <summary>
        /// Get hash algorithm. If <paramref name="algorithm"/> is an invalid value, hash algorithm of SHA256CryptoServiceProvider wile be retruned.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        private static HashAlgorithm GetHashAlgorithm(string algorithm)
        {
            HashAlgorithm hashAlgorithm = null;
            if (string.IsNullOrEmpty(algorithm))
            {
                algorithm = typeof(System.Security.Cryptography.SHA256CryptoServiceProvider).ToString();
            }

            // An empty or unknown algorithm name falls back to SHA256CryptoServiceProvider.
            hashAlgorithm = HashAlgorithmExtended.Create(algorithm);

            if (hashAlgorithm == null)
            {
                hashAlgorithm = HashAlgorithmExtended.Create(typeof(System.Security.Cryptography.SHA256CryptoServiceProvider).ToString());
            }

            return hashAlgorithm;
        }

        /// <summary>
        /// Compute hash of a strings.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string ComputeHash(string text, string algorithm)
        {
            string ret = string.Empty;
            using (HashAlgorithm hashAlgorithm = GetHashAlgorithm(algorithm))
            {
                // The text is hashed as UTF-8 whatever the file encoding was, and the result is
                // Base64. A SHA-256 digest is 32 bytes, which gives 44 characters.
                ret = Convert.ToBase64String(hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
            return ret;
        }
    }
}
