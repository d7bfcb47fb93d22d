/*
 * Declares the console-writing contract that Ec2ConsoleLog implements: write a line, and close the
 * port.
 */
namespace Amazon.ZalraLor.Config.ConsoleLogger
{
    public interface IConsoleLog
    {
        void WriteToConsole(string text, bool appendDateTime = true);
        void CloseComPort();
    }
}
