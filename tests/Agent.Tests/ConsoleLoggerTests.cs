/*
 * Writes two lines through the LogWriter singleton and expects them to be the last two lines of
 * its log file, in order.
 */
using System.IO;
using Amazon.ZalraLor.Config.ConsoleLogger;
using Xunit;

namespace Agent.Tests
{
    public class ConsoleLoggerTests
    {
        [Fact]
        public void LogWriterAppendsTimestampedLine()
        {
            var writer = LogWriter.Instance();
            writer.WriteToLog("first line");
            writer.WriteToLog("second line");

            var lines = File.ReadAllLines(LogWriter.LogFilePath);
            // Each line ends with a timestamp ending in "Z", then ": " and the message.
            Assert.EndsWith("Z: second line", lines[lines.Length - 1]);
            Assert.EndsWith("Z: first line", lines[lines.Length - 2]);
        }
    }
}
