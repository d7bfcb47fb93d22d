namespace Amazon.ZalraLor.Config.Impl
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Crontab expression validation helper methods.
    /// </summary>
    public static class CrontabValidator
    {
        /// <summary>
        /// Matches [1,59] that matches a digit then a hypen, dash, - then a digit and can match
        /// x1234 where x=* or ? but if there is a - or / then the expression must be entirely
        /// digits.
        /// </summary>
        private static readonly Regex ValidDigitsExpression = new Regex(@"^((\d+(\-\d+)?(/\d+)?)|(\*(/\d+)?))(,((\d+(\-\d+)?(/\d+)?)|(\*(/\d+)?)))*$", RegexOptions.Compiled);

        /// <summary>
        /// Matches [1,31]W?L? or LW or WL and can match x1234 where x=* or ? but if there is a - or /
        /// then the expression must be entirely digits.
        /// </summary>
        private static readonly Regex ValidDaysOfMonthExpression = new Regex(@"^(\?|\*(/\d+)?|(\d+)?(L|W)|LW|WL|\d+(\-\d+)?(/\d+)?)(,(\?|\*(/\d+)?|(\d+)?(L|W)|LW|WL|\d+(\-\d+)?(/\d+)?))*$", RegexOptions.Compiled);

        /// <summary>
        /// Matches [JAN,DEC] and/or [1,12] and can match x1234 where x=* or ? but if there is a - or /
        /// then the expression must be entirely digits; case insensitive.
        /// </summary>
        private static readonly Regex ValidMonthExpression = new Regex(@"^(\*(/\d+)?|JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC|(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)-(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)|\d+(\-\d+)?(/\d+)?)(,(\*(/\d+)?|JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC|(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)-(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)|\d+(\-\d+)?(/\d+)?))*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches [SUN,SAT] and/or [1,7]L? and can match x1234 where x=* or ? but if there is a -, / or # 
        /// then the expression must be entirely digits; case insensitive.
        /// </summary>
        private static readonly Regex ValidDaysOfWeekExpression = new Regex(@"^(\?|\*(/\d+)?|(?-i:\d*L)|SUN|MON|TUE|WED|THU|FRI|SAT|(SUN|MON|TUE|WED|THU|FRI|SAT)-(SUN|MON|TUE|WED|THU|FRI|SAT)|\d+(\-\d+)?(/\d+)?|\d+#\d+)(,(\?|\*(/\d+)?|(?-i:\d*L)|SUN|MON|TUE|WED|THU|FRI|SAT|(SUN|MON|TUE|WED|THU|FRI|SAT)-(SUN|MON|TUE|WED|THU|FRI|SAT)|\d+(\-\d+)?(/\d+)?|\d+#\d+))*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Extracts digits from a string and captures them.
        /// </summary>
        private static readonly Regex ExtractDigitsExpression = new Regex(@"(\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Crontab expression SECONDS minimum value.
        /// </summary>
        private const int MinSeconds = 0;

        /// <summary>
        /// Crontab expression SECONDS maximum value.
        /// </summary>
        private const int MaxSeconds = 59;

        /// <summary>
        /// Crontab expression MINUTES minimum value.
        /// </summary>
        private const int MinMinutes = 0;

        /// <summary>
        /// Crontab expression MINUTES maximum value.
        /// </summary>
        private const int MaxMinutes = 59;

        /// <summary>
        /// Crontab expression HOURS minimum value.
        /// </summary>
        private const int MinHours = 0;

        /// <summary>
        /// Crontab expression HOURS maximum value.
        /// </summary>
        private const int MaxHours = 23;

        /// <summary>
        /// Crontab expression DAY OF MONTH minimum value.
        /// </summary>
        private const int MinDayOfMonth = 1;

        /// <summary>
        /// Crontab expression DAY OF MONTH maximum value.
        /// </summary>
        private const int MaxDayOfMonth = 31;

        /// <summary>
        /// Crontab expression MONTH minimum value.
        /// </summary>
        private const int MinMonth = 1;

        /// <summary>
        /// Crontab expression MONTH maximum value.
        /// </summary>
        private const int MaxMonth = 12;

        /// <summary>
        /// Crontab expression DAY OF WEEKS minimum value.
        /// </summary>
        private const int MinDayOfWeek = 1;

        /// <summary>
        /// Crontab expression DAY OF WEEKS maximum value.
        /// </summary>
        private const int MaxDayOfWeek = 7;

        /// <summary>
        /// Crontab expression YEAR minimum value.
        /// </summary>
        /// <remarks>
        /// Uncommon.
        /// </remarks>
        private const int MinYear = 1;

        /// <summary>
        /// Crontab expression YEAR maximum value.
        /// </summary>
        /// <remarks>
        /// Uncommon.
        /// </remarks>
        private const int MaxYear = 2099;

        /// <summary>
        /// The digits capture group index.
        /// </summary>
        /// <remarks>
        /// index [0] will be the entire matched string, [1] is the first capture group.
        /// </remarks>
        private const int DigitsCaptureGroupIndex = 1;

        /// <summary>
        /// Determines whether [is valid SECONDS] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid SECONDS] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidSeconds(this string expression)
        {
            return expression.IsValidDigitsExpression(MinSeconds, MaxSeconds);
        }

        /// <summary>
        /// Determines whether [is valid MINUTES] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid MINUTES] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidMinutes(this string expression)
        {
            return expression.IsValidDigitsExpression(MinMinutes, MaxMinutes);
        }

        /// <summary>
        /// Determines whether [is valid HOURS] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid HOURS] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidHours(this string expression)
        {
            return expression.IsValidDigitsExpression(MinHours, MaxHours);
        }

        /// <summary>
        /// Determines whether [is valid DAYS OF MONTH] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid DAYS OF MONTH] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidDaysOfMonth(this string expression)
        {
            if (!string.IsNullOrEmpty(expression))
            {
                if (ValidDaysOfMonthExpression.IsMatch(expression))
                {
                    foreach (Match match in
                        ExtractDigitsExpression.Matches(expression))
                    {
                        if (!match.HasValidValues(MinDayOfMonth, MaxDayOfMonth))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether [is valid MONTH] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid MONTH] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidMonth(this string expression)
        {
            if (!string.IsNullOrEmpty(expression))
            {
                if (ValidMonthExpression.IsMatch(expression))
                {
                    foreach (Match match in
                        ExtractDigitsExpression.Matches(expression))
                    {
                        // Only numeric months are range-checked; names such as JAN contain no
                        // digits and skip this check.
                        if (!match.HasValidValues(MinMonth, MaxMonth))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether [is valid DAYS OF WEEK] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid DAYS OF WEEK] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidDaysOfWeek(this string expression)
        {
            if (!string.IsNullOrEmpty(expression))
            {
                if (ValidDaysOfWeekExpression.IsMatch(expression))
                {
                    foreach (Match match in
                        ExtractDigitsExpression.Matches(expression))
                    {
                        // Every digit run is checked against 1 to 7, including both sides of "#",
                        // so "2#5" passes while "2#8" fails.
                        if (!match.HasValidValues(MinDayOfWeek, MaxDayOfWeek))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether [is valid YEAR] [the specified expression].
        /// </summary>
        /// <remarks>
        /// Uncommon.
        /// </remarks>
        /// <param name="expression">The expression.</param>
        /// <returns>
        /// <c>true</c> if [is valid YEAR] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidYear(this string expression)
        {
            // An empty or null year counts as valid because the field is optional. Any other value
            // must be a digits expression in 1 to 2099.
            return string.IsNullOrEmpty(expression) || expression.IsValidDigitsExpression(MinYear, MaxYear);
        }

        /// <summary>
        /// Determines whether [is valid digits expression] [the specified expression].
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <returns>
        /// <c>true</c> if [is valid digits expression] [the specified expression]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsValidDigitsExpression(
            this string expression, int minValue, int maxValue)
        {
            // Null or empty input is always invalid for seconds, minutes and hours.
            if (!string.IsNullOrEmpty(expression))
            {
                if (ValidDigitsExpression.IsMatch(expression))
                {
                    foreach (Match match in
                        ExtractDigitsExpression.Matches(expression))
                    {
                        if (!match.HasValidValues(minValue, maxValue))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Determines whether [has valid values] [the specified match].
        /// </summary>
        /// <remarks>
        /// match[0] is the entire matched string.
        /// match[1] is the capture group of digits.
        /// </remarks>
        /// <param name="match">The match.</param>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <returns>
        ///   <c>true</c> if [has valid values] [the specified match]; otherwise, <c>false</c>.
        /// </returns>
        private static bool HasValidValues(this Match match, int minValue, int maxValue)
        {
            return match != null
                && match.Groups[DigitsCaptureGroupIndex].Success
                && match.Groups[DigitsCaptureGroupIndex].HasValidValue(minValue, maxValue);
        }

        /// <summary>
        /// Determines whether the specified group has valid value.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="minValue">The minimum value.</param>
        /// <param name="maxValue">The maximum value.</param>
        /// <returns>
        ///   <c>true</c> if the specified group has valid value; otherwise, <c>false</c>.
        /// </returns>
        private static bool HasValidValue(
            this Group group, int minValue, int maxValue)
        {
            var isValid = true;
            // An unsuccessful group counts as valid here, but the caller already requires Success.
            if (group != null && group.Success)
            {
                int value;
                // TryParse fails on digit runs beyond int range, so such values are rejected
                // rather than overflowing.
                isValid = int.TryParse(group.Value, out value);
                if (isValid)
                {
                    // Both bounds are inclusive.
                    isValid = !(minValue > value || value > maxValue);
                }
            }
            return isValid;
        }
    }
}
