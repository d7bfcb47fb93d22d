/*
 * Reads the instance's OpenSSH public key from metadata and sets a generated password on the local
 * administrator account through the WinNT directory provider. It keeps the password in Password
 * for later use and writes it to the console as base64 RSA ciphertext. FromOpenSshKey turns the
 * key text into RSA parameters using ReadField and TrimLeadingZero. Without a key, nothing is
 * changed.
 */
using System;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;

namespace Ec2Config.LegacyConfiguration.Services.SetPassword
{
    /// <summary>
    /// Sets a random administrator password and writes it to the console encrypted with the
    /// instance's key pair, so only the key's owner can read it. Runs once: it then disables itself.
    /// </summary>
    [Ec2ConfigPluginLoad(Public = true)]
    public class SetPasswordService : ConfigPlugin
    {
        protected override string PluginName
        {
            get { return "Ec2SetPassword"; }
        }

        public override DefaultStatePolicy GetDefaultState()
        {
            return DefaultStatePolicy.Disabled;
        }

        protected override void Run()
        {
            string publicKey = new InstanceMetaDataHndlr().GetMetaData("meta-data/public-keys/0/openssh-key", true);
            if (string.IsNullOrEmpty(publicKey))
            {
                LogToConsole("Message: No key pair for this instance; the administrator password is not changed.");
                return;
            }

            string password = new PasswordGenerator().Generate(16, 20);
            string adminName = ConfigConstants.LocalAdminAccount();
            using (var user = new DirectoryEntry("WinNT://./" + adminName + ",user"))
            {
                user.Invoke("SetPassword", new object[] { password });
                user.CommitChanges();
            }
            // Stored only after CommitChanges returns, so Password never holds a value the account
            // was not given.
            Password.SetPassword(password);
            LogIt("Administrator password set.");

            using (var rsa = FromOpenSshKey(publicKey))
            {
                // Passing false selects PKCS#1 v1.5 padding rather than OAEP, and the key owner
                // must use the same padding to decrypt. The UTF-8 bytes of the password are what
                // gets encrypted.
                string encrypted = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), false));
                LogToConsole("Username: " + adminName);
                LogToConsole("Password: <Password>\r\n" + encrypted + "\r\n</Password>");
            }
        }

        /// <summary>
        /// Reads an "ssh-rsa AAAA... comment" public key.
        /// </summary>
        internal static RSACryptoServiceProvider FromOpenSshKey(string openSshKey)
        {
            // The second space-separated token is the base64 blob; the leading type word and any
            // trailing comment are ignored.
            byte[] blob = Convert.FromBase64String(openSshKey.Trim().Split(' ')[1]);
            int offset = 0;
            string type = Encoding.ASCII.GetString(ReadField(blob, ref offset));
            if (type != "ssh-rsa")
                throw new NotSupportedException("Key type " + type + " cannot encrypt the password.");

            // After the type, the blob holds the exponent and then the modulus, so the reads must
            // stay in this order.
            var parameters = new RSAParameters
            {
                Exponent = TrimLeadingZero(ReadField(blob, ref offset)),
                Modulus = TrimLeadingZero(ReadField(blob, ref offset))
            };
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parameters);
            return rsa;
        }

        private static byte[] ReadField(byte[] blob, ref int offset)
        {
            // Each field starts with a four-byte big-endian length; bytes 00 00 00 07 give a
            // seven-byte field. The offset then moves past both the prefix and the field.
            int length = (blob[offset] << 24) | (blob[offset + 1] << 16) | (blob[offset + 2] << 8) | blob[offset + 3];
            var field = new byte[length];
            Array.Copy(blob, offset + 4, field, 0, length);
            offset += 4 + length;
            return field;
        }

        private static byte[] TrimLeadingZero(byte[] value)
        {
            // A leading zero byte marks a positive number whose top bit is set. RSAParameters
            // wants bare unsigned bytes, so 00 C3 … becomes C3 …. A single byte is kept as it is.
            if (value.Length > 1 && value[0] == 0)
            {
                var trimmed = new byte[value.Length - 1];
                Array.Copy(value, 1, trimmed, 0, trimmed.Length);
                return trimmed;
            }
            return value;
        }
    }
}
