/*
 * Runs Ec2Runas.exe as a separate process with two arguments, fewer than its usage needs, and
 * expects the usage text on standard output and no cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Agent.Tests
{
    public class Ec2RunasTests
    {
        [Fact]
        public void TooFewArgumentsPrintUsageAndRunNothing()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ec2Runas.exe");
            // On Mono the executable is started through the mono command, with its quoted path as
            // the first argument.
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? "\"" + exe + "\" " : "") + "bob secret")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.StartsWith("Usage: Ec2Runas.exe <domain>\\<username> <password> <command>", output);
                Assert.DoesNotContain("Starting clean up", output);
            }
        }
    }
}
