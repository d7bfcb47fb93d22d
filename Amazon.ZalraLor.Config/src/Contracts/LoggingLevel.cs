namespace Amazon.ZalraLor.Config.Contracts
{
    /// <summary>
    /// Log level of a console log entry. The upper-case names are aliases of the mixed-case ones.
    /// </summary>
    public enum LoggingLevel
    {
        Debug,
        Information,
        Warn,
        Error,
        Fatal,
        DEBUG = Debug,
        INFO = Information,
        WARN = Warn,
        ERROR = Error,
        FATAL = Fatal,
        Exception = Error
    }
}
