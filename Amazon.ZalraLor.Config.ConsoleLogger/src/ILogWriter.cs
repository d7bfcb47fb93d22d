/*
 * Declares the single-method contract for appending a line to a log, implemented by LogWriter.
 */
namespace Amazon.ZalraLor.Config.ConsoleLogger
{
    public interface ILogWriter
    {
        void WriteToLog(string text);
    }
}
