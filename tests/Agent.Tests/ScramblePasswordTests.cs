/*
 * Runs the ScramblePassword executable from the test output folder as a child process and checks
 * its exit codes and output. Run starts it through mono when the tests run on Mono, then reads
 * stdout and waits for exit. Bad arguments must print usage and exit with 1. A user that does not
 * exist must be logged as a failure and exit with 255.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Agent.Tests
{
    public class ScramblePasswordTests
    {
        static int Run(string arguments, out string output)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScramblePassword.exe");
            // The Mono.Runtime type exists only under Mono. There the exe path becomes mono's
            // first argument, quoted in case it contains spaces.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Stdout is read to the end before WaitForExit, so the child cannot block on a
                // full pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Theory]
        [InlineData("-u bob -l")]          // value missing at the end
        [InlineData("-u bob -x y")]        // unknown option
        public void BadArgumentsPrintUsageAndExitWithOne(string arguments)
        {
            string output;
            Assert.Equal(1, Run(arguments, out output));
            Assert.Contains("ScramblePassword -u UserName", output);
        }

        [Fact]
        public void FailedScrambleIsLoggedToFileAndExitsWith255()
        {
            var log = Path.GetTempFileName();
            string output;
            // -l names the log file. The user name is picked so that scrambling fails.
            Assert.Equal(255, Run("-u no-such-user-4711 -l \"" + log + "\"", out output));
            var logged = File.ReadAllText(log);
            File.Delete(log);
            Assert.StartsWith("Scrambling for user: no-such-user-4711", logged);
            Assert.Contains("Error!", logged);
            // The same line is written both to the log and to standard output.
            Assert.Contains("Scrambling for user: no-such-user-4711", output);
        }
    }
}
