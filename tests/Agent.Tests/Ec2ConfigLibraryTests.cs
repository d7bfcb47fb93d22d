using System.Linq;
using Ec2Config.LegacyConfiguration.Services.EventLogs;
using Ec2ConfigLibrary.Ipc;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Agent.Tests
{
    public class Ec2ConfigLibraryTests
    {
        [Fact]
        public void PasswordGeneratorMeetsLengthAndComplexity()
        {
            var generator = new PasswordGenerator();
            for (int i = 0; i < 200; i++)
            {
                string password = generator.Generate(16, 20);
                Assert.InRange(password.Length, 16, 20);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            }
            Assert.Equal(8, generator.Generate(8, 8).Length);
        }

        [Fact]
        public void ThreadSafeQueueDequeueAllTakesEverythingInOrder()
        {
            var queue = new ThreadSafeQueue<int>();
            queue.Enqueue(1);
            queue.Enqueue(2);
            queue.Enqueue(3);
            Assert.Equal(new[] { 1, 2, 3 }, queue.DequeueAll().ToArray());
            Assert.Empty(queue.DequeueAll());
        }

        public class NoAttributePlugin : IServices
        {
            public string GetThreadPolicy() { return "New"; }
            public string GetRebootPolicy() { return "DoNotReboot"; }
            public string GetDefaultState() { return "Enabled"; }
            public bool ShouldExecuteBeforeReady() { return true; }
            public void Execute() { }
        }

        [Ec2ConfigPluginLoad(Public = false)]
        public class NotPublicPlugin : NoAttributePlugin
        {
        }

        [Fact]
        public void PluginLoaderRefusesTypesWithoutPublicLoadAttribute()
        {
            object instance;
            Assert.False(PluginLoader.TryCreatePluginInstance(typeof(NoAttributePlugin), out instance));
            Assert.Null(instance);
            Assert.False(PluginLoader.TryCreatePluginInstance(typeof(NotPublicPlugin), out instance));
            Assert.True(PluginLoader.TryCreatePluginInstance(typeof(EventLogService), out instance));
            Assert.IsType<EventLogService>(instance);
        }
    }
}
