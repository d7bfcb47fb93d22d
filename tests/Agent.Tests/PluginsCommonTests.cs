/*
 * Tests the Artifact helper's download and zip handling, and ProcessRunner. xUnit builds a new
 * instance for each test, so each test gets its own temp directory. Inputs are created there with
 * Write, and results are checked on disk. Download is tried with a file URL, which is used in
 * place, and with an object-store URL, where the given SHA-256 hex decides whether the object is
 * accepted. A second call for an unchanged object returns false. The process test calls /bin/sh
 * and /bin/sleep, so it needs a Unix-like system.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Amazon.ZalraLor.Config.Impl;
using Amazon.ZalraLor.Config.Plugins.Common.Impl;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Agent.Tests
{
    [Collection("Agent settings")]
    public class PluginsCommonTests
    {
        /// <summary>
        /// The random GUID suffix keeps concurrent or repeated runs from sharing a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "plugins-common-" + Guid.NewGuid().ToString("N"));
        private readonly Artifact artifact = new Artifact(LogFactory.GetLogger(typeof(PluginsCommonTests)));

        /// <summary>
        /// Takes a path relative to dir, creates any missing parent folders, and returns the full
        /// path.
        /// </summary>
        private string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Returns the upper-case hex digest with no dashes. For example, bytes 0xAB, 0x01 give
        /// "AB-01" from BitConverter, which becomes "AB01".
        /// </summary>
        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }

        [Fact]
        public void FileUrlIsUsedInPlace()
        {
            var file = Write("local/a.txt", "hello");
            string name;
            Assert.True(artifact.Download(new Uri(file).AbsoluteUri, Path.Combine(dir, "dl"), out name));
            Assert.Equal(file, name);
            Assert.False(Directory.Exists(Path.Combine(dir, "dl")));
        }

        [Fact]
        public void ObjectStoreDownloadChecksSha256AndSkipsUnchangedObjects()
        {
            // The region comes from the settings; the object store stand-in keeps objects as files under its store.
            AgentSettings.NewDataDirectory();
            // NewDataDirectory must have set this variable. Objects are kept as files at
            // store/s3/bucket/<key>.
            var store = Environment.GetEnvironmentVariable("BELLATIA_LOCAL_STORE");
            var key = "pkg-" + Guid.NewGuid().ToString("N") + "/file.txt";
            var obj = Path.Combine(store, "s3", "bucket", key);
            Directory.CreateDirectory(Path.GetDirectoryName(obj));
            File.WriteAllText(obj, "package body");
            var source = "https://bucket.s3.amazonaws.com/" + key;

            string name;
            // A lower-case hash is accepted here and an upper-case one below, so the digest
            // comparison ignores case.
            Assert.True(artifact.Download(source, Path.Combine(dir, "dl"), Sha256(obj).ToLowerInvariant(), out name));
            Assert.Equal("package body", File.ReadAllText(name));
            string again;
            // Returns false for the unchanged object but still reports the same local file name.
            Assert.False(artifact.Download(source, Path.Combine(dir, "dl"), Sha256(obj), out again));
            Assert.Equal(name, again);

            // A hash that does not match throws, and no file is left at whatever name the call
            // set.
            Assert.Throws<ArgumentException>(() => artifact.Download(source, Path.Combine(dir, "bad"), "00", out name));
            Assert.False(File.Exists(name));
        }

        [Fact]
        public void ZipIsRecognisedAndExtracted()
        {
            Write("tozip/sub/b.txt", "zipped");
            var zip = Path.Combine(dir, "p.zip");
            // Sets recurse to true with no file filter, so the whole tozip tree is zipped and
            // sub/b.txt keeps its relative path.
            new FastZip().CreateZip(zip, Path.Combine(dir, "tozip"), true, null);

            Assert.True(artifact.IsZipFile(zip));
            artifact.ExtractZipFile(zip, Path.Combine(dir, "out"));
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dir, "out", "sub", "b.txt")));
        }

        [Fact]
        public void ProcessRunnerCapturesOutputAndStopsAtTimeout()
        {
            var runner = new ProcessRunner(LogFactory.GetLogger(typeof(PluginsCommonTests)), dir);
            // The shell writes one line to each stream and exits with 3. RunProcess returns that
            // exit code, keeps both streams in memory, and also writes stdout to a file.
            Assert.Equal(3, runner.RunProcess("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"", TimeSpan.FromSeconds(30)));
            Assert.Contains("out", runner.StandardOutput);
            Assert.Contains("err", runner.StandardError);
            Assert.Contains("out", File.ReadAllText(runner.StandardOutputFile));
            Assert.False(runner.IsTimedOut);

            var slow = new ProcessRunner(LogFactory.GetLogger(typeof(PluginsCommonTests)), dir);
            var started = DateTime.UtcNow;
            // Runs a 30-second sleep with a 1-second limit. The 20-second bound leaves slack while
            // still proving the process was stopped early.
            slow.RunProcess("/bin/sleep", "30", TimeSpan.FromSeconds(1));
            Assert.True(slow.IsTimedOut);
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(20));
        }
    }
}
