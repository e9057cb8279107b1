using System.Collections.Concurrent;
using Modules;
using Utils;
using Xunit;

// Event, EntryProxy.Instance and ModuleManager.Modules are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests
{
    public class TestRunnerTests
    {
        // Runs the in-app test runner as the game starts it and waits for its summary line.
        private static string RunInAppTests(string arg)
        {
            var log = new ConcurrentQueue<string>();
            Extensions.SetLogger(log.Enqueue);
            MainThread.Run(() => Assert.True(ModuleManager.InitModules([arg])), () => log.Any(line => line.StartsWith("Excuted ")));
            return log.First(line => line.StartsWith("Excuted "));
        }

        [Fact]
        public void RunTestsRunsTheEventSystemCases()
        {
            Assert.Equal("Excuted 7 tests, passed:7, failed:0", RunInAppTests("--run-tests"));
        }

        [Fact]
        public void RunTestsWithATopicRunsThatTopicOnly()
        {
            Assert.Equal("Excuted 0 tests, passed:0, failed:0", RunInAppTests("--run-tests=Nothing"));
        }
    }
}
