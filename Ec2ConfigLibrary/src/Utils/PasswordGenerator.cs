using System;
using System.Security.Cryptography;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Generates random passwords that meet the Windows complexity rules: at least one upper-case
    /// letter, one lower-case letter, one digit and one symbol.
    /// </summary>
    public class PasswordGenerator
    {
        private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string Lower = "abcdefghijkmnopqrstuvwxyz";
        private const string Digits = "23456789";
        private const string Symbols = "!@#$%&*()-_=+?;:.";

        private static readonly string[] Classes = { Upper, Lower, Digits, Symbols };

        /// <summary>
        /// Generates a password.
        /// </summary>
        /// <param name="minLength">Shortest length, at least 4.</param>
        /// <param name="maxLength">Longest length.</param>
        /// <returns>A password of a random length in [minLength, maxLength].</returns>
        public string Generate(int minLength, int maxLength)
        {
            if (minLength < Classes.Length || maxLength < minLength)
                throw new ArgumentOutOfRangeException("minLength", "Length must be at least 4 and no more than maxLength.");

            using (var rng = new RNGCryptoServiceProvider())
            {
                int length = minLength + Next(rng, maxLength - minLength + 1);
                var chars = new char[length];
                string all = string.Concat(Classes);

                // One character of each class, then any class for the rest.
                for (int i = 0; i < length; i++)
                {
                    string set = i < Classes.Length ? Classes[i] : all;
                    chars[i] = set[Next(rng, set.Length)];
                }

                // Fisher-Yates shuffle, so the class characters do not always lead.
                for (int i = length - 1; i > 0; i--)
                {
                    int j = Next(rng, i + 1);
                    char c = chars[i];
                    chars[i] = chars[j];
                    chars[j] = c;
                }
                return new string(chars);
            }
        }

        /// <summary>
        /// Uniform random number in [0, bound), without modulo bias.
        /// </summary>
        private static int Next(RandomNumberGenerator rng, int bound)
        {
            var bytes = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint) bound;
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);
            return (int) (value % (uint) bound);
        }
    }
}
