namespace Amazon.ZalraLor.Config.Impl
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;

    using Contracts;

    #endregion

    /// <summary>
    ///     The string extensions class.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        ///     Determines is a string empty or null.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        ///     The <see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        ///     Determines is a string not for null.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        ///     The <see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        ///     Determines if a string is null.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        ///     The <see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsNull(this string value)
        {
            return value == null;
        }

        /// <summary>
        ///     Replaces ':' with '.'
        /// </summary>
        /// <remarks>
        ///     This function is used to represent Path.GetDirectoryName() strings as hashtable key strings.
        /// </remarks>
        /// <param name="value">string variable being extended.</param>
        public static string PathName(this string value)
        {
            // Null and whitespace-only input is returned unchanged and untrimmed; any other value
            // is trimmed before ':' is replaced.
            if (value == null || value.Trim().Length == 0)
            {
                return value;
            }

            return value.Trim().Replace(':', '.');
        }

        /// <summary>
        ///     Determines is a string null or is there is just white space.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        ///     The <see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return value == null || value.Trim().Length == 0;
        }

#pragma warning disable 169
        /// <summary>
        /// Overrides the ToString() method for any object
        /// Based on http://stackoverflow.com/questions/852181/c-printing-all-properties-of-an-object/852397#852397
        /// </summary>
        /// <param name="obj">actual object to interrogate</param>
        /// <returns>string value representing property names and values</returns>
        /// <remarks>This uses REFLECTION and will be slow. Only use when actually needed!!</remarks>
        public static string PropertiesToString(this object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            var pi = obj.GetType().GetProperties();

            // Property getters run during the join, so a getter that throws makes this method
            // throw. An indexed property would also fail with a null index.
            return string.Join(@", ", (from p in pi select @"" + p.Name + @"=" + p.GetValue(obj, null)).ToArray());
        }

        /// <summary>
        /// Overrides the ToString() method for any object
        /// Based on http://stackoverflow.com/questions/852181/c-printing-all-properties-of-an-object/852397#852397
        /// </summary>
        /// <param name="obj">actual object to interrogate</param>
        /// <returns>string value representing property names and values</returns>
        /// <remarks>This uses REFLECTION and will be slow. Only use when actually needed!!</remarks>
        public static string PropertiesToStringPerLine(this object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            var pi = obj.GetType().GetProperties();

            // Null values and values whose text is blank are left out. Each getter may be read up
            // to three times per property.
            return string.Join(
                Environment.NewLine,
                (from p in pi
                 where p.GetValue(obj, null) != null
                 && (!string.IsNullOrEmpty(p.GetValue(obj, null).ToString().Trim()))
                 select @"" + p.Name + @"=" + p.GetValue(obj, null)).ToArray());
        }
#pragma warning restore 169

        /// <summary>
        ///     Determines a current result status has terminated/ended.
        /// Note: Cancelled results occur when a system timeout occurs
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns> The <see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsResultStatusComplete(this ResultStatus result)
        {
            switch (result)
            {
                case ResultStatus.Passed:
                case ResultStatus.Failed:
                // Cancelled and TimedOut count as finished alongside Passed and Failed. Any other
                // status, including values added later, reads as pending.
                case ResultStatus.Cancelled:
                case ResultStatus.TimedOut:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        ///     Determines a current result status has not terminated/ended.
        /// Note: Cancelled results occur when a system timeout occurs
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns>The<see>
        ///         <cref>bool</cref>
        ///     </see>
        ///     .
        /// </returns>
        public static bool IsResultStatusPending(this ResultStatus result)
        {
            return !result.IsResultStatusComplete();
        }

        /// <summary>
        /// Split a string into substrings based on a specific chunk length
        /// </summary>
        /// <param name="str">String to split</param>
        /// <param name="chunkLength">Chunk length of substrings</param>
        /// <returns>List of strings</returns>
        public static IEnumerable<string> SplitBy(this string str, int chunkLength)
        {
            if (string.IsNullOrEmpty(str))
            {
                // This is an iterator, so these exceptions surface only when enumeration starts,
                // not at the call.
                throw new ArgumentException();
            }

            if (chunkLength < 1)
            {
                throw new ArgumentException();
            }

            for (int i = 0; i < str.Length; i += chunkLength)
            {
                // Shortens only the final chunk. For "abcdefg" split by 3, this yields "abc",
                // "def" and "g".
                if (chunkLength + i > str.Length)
                {
                    chunkLength = str.Length - i;
                }

                yield return str.Substring(i, chunkLength);
            }
        }

        /// <summary>
        /// Convert date to iso format
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public static string ToIso8601String(this DateTime dto)
        {
            // Appends a literal Z without converting the time, so a local time would be
            // mislabelled as UTC. Example: "2020-01-02T03:04:05.006Z".
            return dto.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffZ");
        }

        /// <summary>
        /// Splits the string into parts of the specified length (last one possibly shorter
        /// than the rest).
        /// </summary>
        /// <param name="s">The string to be split into parts.</param>
        /// <param name="partLength">The maximum length of one part.</param>
        /// <returns>The enumerable collection of parts of the input string.</returns>
        public static IEnumerable<string> SplitInParts(
            this string s,
            int partLength)
        {
            // This is an iterator, so argument checks run on the first MoveNext, not at the call.
            // Unlike SplitBy, an empty string yields nothing instead of throwing.
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            if (partLength <= 0)
            {
                throw new ArgumentException("Part length has to be positive.", "partLength");
            }

            for (var i = 0; i < s.Length; i += partLength)
            {
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));
            }
        }
    }
}
