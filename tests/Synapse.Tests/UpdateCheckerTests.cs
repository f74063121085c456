/*
 * Checks that UpdateChecker raises its UpdateCheckCompleted event asynchronously and correctly.
 * The constructor points the shared RzUpdate server folder and the plug-in folder into a fresh
 * temp folder, offers Configurator 2.1.0 there, and records every event into a locked list. Each
 * test starts checks, then either polls that list with WaitForCompleted or samples it once with
 * CompletedAfter.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ixtelin.Emily.UI;
using Ixtelin.Emily.UISDK;
using Ixtelin.UpdateClient;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// Update checks through UpdateChecker as App uses it, with the update server stand-in pointed
    /// at a folder that the test fills.
    /// </summary>
    public class UpdateCheckerTests
    {
        /// <summary>
        /// The event handler may run on another thread, so appends and counts go under a lock on
        /// this list.
        /// </summary>
        private readonly List<UpdateCheckCompleteEventArgs> _completed = new List<UpdateCheckCompleteEventArgs>();
        private readonly UpdateChecker _checker = new UpdateChecker();

        public UpdateCheckerTests()
        {
            string folder = TestFolder.Create();
            // RzUpdate.Instance is static state shared by all tests; each test instance repoints
            // it to its own folder, which is why the assembly disables parallel tests.
            RzUpdate.Instance.ServerFolder = Path.Combine(folder, "Server");
            Directory.CreateDirectory(Path.Combine(RzUpdate.Instance.ServerFolder, "Configurator", "2.1.0"));
            File.Copy(TestFolder.BesideTests("DeviceInfo.xml"), Path.Combine(RzUpdate.Instance.ServerFolder, "Configurator", "2.1.0", "DeviceInfo.xml"));
            // No version.txt exists here yet, so the first check sees no installed Configurator
            // version.
            PluginInfo.PluginInfoSpec.FolderName = Path.Combine(folder, "Configurator");

            _checker.UpdateCheckCompleted += (sender, e) =>
            {
                lock (_completed)
                {
                    _completed.Add(e);
                }
            };
        }

        private int CompletedAfter(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            lock (_completed)
            {
                return _completed.Count;
            }
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 s in all, then waits 300 ms more and asserts the
        /// exact count, so a late extra event also fails; returns the latest event.
        /// </summary>
        private UpdateCheckCompleteEventArgs WaitForCompleted(int count)
        {
            for (int i = 0; i < 50 && CompletedAfter(0) < count; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(count, CompletedAfter(300));
            return _completed[count - 1];
        }

        [Fact]
        public void CheckRaisesCompletedOnceWithTheCategoryUserDataAndPendingList()
        {
            object userData = new object();
            _checker.CheckForUpdates(userData, UpdateCategory.installConfigurator);

            UpdateCheckCompleteEventArgs e = WaitForCompleted(1);
            Assert.Equal(UpdateCategory.installConfigurator, e.category);
            Assert.Same(userData, e.userData);
            Assert.Single(e.pendingUpdates);

            Directory.CreateDirectory(PluginInfo.PluginInfoSpec.FolderName);
            // With the installed version now equal to the server's 2.1.0, the test expects the
            // second check to find nothing pending.
            File.WriteAllText(Path.Combine(PluginInfo.PluginInfoSpec.FolderName, "version.txt"), "2.1.0");
            _checker.CheckForUpdates(7u, UpdateCategory.ConfiguratorWantsUpdates);
            Assert.Empty(WaitForCompleted(2).pendingUpdates);
            _checker.Shutdown();
        }

        [Fact]
        public void PausedChecksWaitForResume()
        {
            _checker.Pause();
            _checker.CheckForUpdates(null, UpdateCategory.UpdaterCheckTimerExpired);

            // No event after 500 ms while isBusy stays true shows the paused check was queued
            // rather than dropped.
            Assert.Equal(0, CompletedAfter(500));
            Assert.True(_checker.isBusy);

            _checker.Resume();
            Assert.Equal(UpdateCategory.UpdaterCheckTimerExpired, WaitForCompleted(1).category);
            Assert.False(_checker.isBusy);
            _checker.Shutdown();
        }

        [Fact]
        public void NothingIsRaisedAfterShutdown()
        {
            _checker.Shutdown();
            // A check requested after Shutdown must raise nothing within 500 ms.
            _checker.CheckForUpdates(null, UpdateCategory.forceUpdates);

            Assert.Equal(0, CompletedAfter(500));
        }
    }
}
