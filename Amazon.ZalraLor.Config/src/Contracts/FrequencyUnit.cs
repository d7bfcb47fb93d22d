namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Denotes the unit portion of a frequency (e.g. frequency units are minutes, hours, etc.)
    /// </summary>
    public enum FrequencyUnit
    {
        /// <summary>
        /// Minutes.
        /// </summary>
        Minutes,

        /// <summary>
        /// Hours.
        /// </summary>
        Hours,

        /// <summary>
        /// Days.
        /// </summary>
        Days,

        /// <summary>
        /// Weeks.
        /// </summary>
        Weeks,

        /// <summary>
        /// Months.
        /// </summary>
        Months,        
    }
}
