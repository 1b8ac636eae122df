/*
 * Tests the discovery engine's query splitting, the retry helper's transient-error rules,
 * configuration lookup, ProjectData cloning and the limited concurrency scheduler. Each test
 * builds its own objects, so no state is shared between them and they can run in any order.
 */
using DiscoveryUtilityUI.Model;
using DiscoveryUtilityUI.OtherResources;
using DiscoveryUtilityUI.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DiscoveryUtilityTests
{
    public class RuleTests
    {
        [Fact]
        public void WiqlWindowIsSplitWhenTheServerLimitIsExceeded()
        {
            // limited.json allows 2 results a query; 3 bugs lie in the window.
            foreach ((bool isTFS, int? year) in new[] { (false, (int?)null), (true, (int?)2015) })
            {
                // Run returns its outputs keyed by file name, and only the Distribution.csv text
                // is checked. The loop covers a non-TFS source with no year and a TFS 2015 source.
                string distribution = Engine.Run(Engine.Build("limited", new[] { "Busy" }, versionControl: false, isSourceTFS: isTFS, sourceYear: year))["Distribution.csv"];
                // The row reports 3 bugs, more than one query may return, so the total must come
                // from more than one query.
                Assert.Contains("limited,Busy,Bug,Work Item,3,12,01-01-2023,Completed Successfully", distribution);
            }
        }

        [Fact]
        public void ConfiguredTransientErrorsAreRetriedAndMissingKeysReported()
        {
            int calls = 0;
            // The first two calls throw a timeout message and the third returns 7, so the helper
            // is expected to stop after exactly 3 calls.
            Assert.Equal(7, Util.callFunctionWithRetryConnectionError(() => ++calls < 3 ? throw new Exception("The operation timed out") : 7));
            Assert.Equal(3, calls);

            calls = 0;
            // This message keeps failing, and the test expects 6 attempts before the exception
            // escapes.
            Assert.Throws<Exception>(() => Util.callFunctionWithRetryConnectionError<int>(() => { calls++; throw new Exception("The connection was closed"); }));
            Assert.Equal(6, calls);

            calls = 0;
            // An error not treated as transient must surface after a single call, with its
            // original type.
            Assert.Throws<InvalidOperationException>(() => Util.callFunctionWithRetryConnectionError<int>(() => { calls++; throw new InvalidOperationException("VS402337"); }));
            Assert.Equal(1, calls);

            // An unknown key must throw, and the key must appear in the message.
            Exception missing = Assert.Throws<Exception>(() => Util.getConfiguration("noSuchKey"));
            Assert.Contains("noSuchKey", missing.Message);
        }

        [Fact]
        public void CloneKeepsFailuresAndGitRowsInListsOfItsOwn()
        {
            var source = new ProjectData("server", "Alpha");
            source.updateWorkItemData(2, 6, 0, 0, new List<EntityDetail> { new EntityDetail("Bug", 2, 6) }, false);
            source.updateGitRepoData(1, null, new List<GitRepoDetail> { new GitRepoDetail("web", Guid.Empty, 3, 2) });
            ProjectData clone = ProjectData.Clone(source);
            Assert.False(clone.IsWorkItemAnalysisSuccessfull);
            Assert.Equal("web", Assert.Single(clone.GitRepoDetails).RepoName);

            // Changing the clone's entity details must leave the source's single Bug entry
            // untouched.
            clone.updateChangeSetData(2, 1, new List<EntityDetail> { new EntityDetail("Changesets", 2, 0) });
            Assert.Single(source.EntityDetails);
        }

        [Fact]
        public void SchedulerKeepsItsLimitAndNeverHangsOnWaitsFromItsOwnThreads()
        {
            var factory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(2));
            int running = 0, most = 0;
            Task[] work = Enumerable.Range(0, 6).Select(_ => factory.StartNew(() =>
            {
                int now = Interlocked.Increment(ref running);
                // The lock keeps concurrent tasks from losing each other's updates to the shared
                // maximum.
                lock (factory) most = Math.Max(most, now);
                Thread.Sleep(50);
                Interlocked.Decrement(ref running);
            })).ToArray();
            Assert.True(Task.WaitAll(work, 10000));
            // A peak of exactly 2 shows that the limit was reached but never exceeded.
            Assert.Equal(2, most);

            // As the engine does: its only thread waits on a task of its own, and on an async method's task.
            var single = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(1));
            Task outer = single.StartNew(() =>
            {
                // With one thread, these waits can finish only if the awaited work still runs. The
                // 10-second bound turns a hang into a failure.
                single.StartNew(() => { }).Wait();
                AwaitOn(single).Wait();
            });
            Assert.True(outer.Wait(10000));
        }

        private static async Task AwaitOn(TaskFactory factory)
        {
            await factory.StartNew(() => { });
        }
    }
}
