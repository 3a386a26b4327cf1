/*
 * Exercises the IOConfigurationManager singleton's import depot: its list of valid configurations,
 * the events its folder watcher raises, concurrent notices against queries, load states for bad
 * files and cleanup at shutdown. Tests change the depot with real file operations through the
 * fixture's AddToDepot, Retry and WaitUntil. Where Mono's watcher behaves differently, they call
 * the watcher's own protected On methods by reflection through Notify. The manager is shared
 * across tests, so event handlers are removed again and files added get names of their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.TestStand.IOConfigurationFramework;
using Xunit;
using static NationalInstruments.TestStand.IOConfigurationFramework.IOConfigurationManager;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        /// <summary>
        /// A minimal one-session file; tests derive other files from it by replacing the alias or
        /// the model.
        /// </summary>
        const string OneSession = "[Session]\nAlias=DMM9\nInstrumentType=DMM\nModel=DMM-4081\nLocation=Dev9\n";

        /// <summary>
        /// Resolved on each use from the fixture's engine, always the same singleton.
        /// </summary>
        IOConfigurationManager Manager => GetInstance(_mHost.Engine);

        [Fact]
        public void TheDepotListsItsValidConfigurations()
        {
            var list = Manager.GetListOfConfiguration();
            Assert.Contains("Bench.sfp", list);
            Assert.Contains("PowerPanel.sfp", list);
            // The configuration holds the very plugin object the helper returns, so plugins are
            // loaded once and shared.
            Assert.Same(IOConfigFrameworkHelper.GetInstrumentStudioEditorPlugin(_mHost.Engine), _mHost.GetConfiguration("Bench.sfp").Plugin);
        }

        [Fact]
        public void DepotChangesRaiseEventsForAddChangeRenameAndDelete()
        {
            var events = new List<ImportDepotModifiedEventArgs>();
            // The manager raises the event on watcher threads, so the list is locked both here and
            // in Seen.
            ImportDepotModifiedEventHandler handler = (sender, e) => { lock (events) events.Add(e); };
            bool Seen(ImportDepotChangeType type, string path)
            {
                lock (events) return events.Any(e => e.ChangeType == type && e.IOConfig.PathOnDisk == path);
            }

            Manager.InitializeAndLoadFiles();
            Manager.ImportDepotModified += handler;
            try
            {
                var path = _mHost.DepotFile("Events.sfp");
                _mHost.AddToDepot("Events.sfp", OneSession);
                HostFixture.WaitUntil(() => Seen(ImportDepotChangeType.IOConfigAdded, path));
                // Retry covers the moment after the add when the framework may still hold the file
                // for its own check.
                HostFixture.Retry(() => File.AppendAllText(path, OneSession.Replace("DMM9", "DMM10")));
                HostFixture.WaitUntil(() => Seen(ImportDepotChangeType.IOConfigModified, path));

                // Mono's watcher reports a rename as an add and a delete, so the rename notice that
                // Windows gives is raised through the manager's watcher before the file is moved.
                var renamed = _mHost.DepotFile("Renamed.sfp");
                // The arguments are change type, folder, new name, old name: Events.sfp becomes
                // Renamed.sfp.
                Notify("OnRenamed", new RenamedEventArgs(WatcherChangeTypes.Renamed, IOConfigsConstants.ImportDepotPath, "Renamed.sfp", "Events.sfp"));
                HostFixture.Retry(() => File.Move(path, renamed));
                // Mono hands its notices of the move to several threads; they are let through
                // before the delete, whose notice could otherwise come first.
                Thread.Sleep(200);
                HostFixture.WaitUntil(() => Seen(ImportDepotChangeType.IOConfigRenamed, renamed));
                // Single also asserts that exactly one rename event was raised, and OldPath is the
                // path before the move.
                lock (events) Assert.Equal(path, events.Single(e => e.ChangeType == ImportDepotChangeType.IOConfigRenamed).OldPath);
                Assert.Equal("Renamed", _mHost.GetConfiguration("Renamed.sfp").DisplayName);
                // After the rename the old path is no longer tracked.
                Assert.False(Manager.TryGetIOConfiguration(path, out _));

                HostFixture.Retry(() => File.Delete(renamed));
                HostFixture.WaitUntil(() => Seen(ImportDepotChangeType.IOConfigDeleted, renamed));
                Assert.False(Manager.TryGetIOConfiguration(renamed, out _));

                // A rename of a file that was never tracked is passed over.
                Notify("OnRenamed", new RenamedEventArgs(WatcherChangeTypes.Renamed, IOConfigsConstants.ImportDepotPath, "Known.sfp", "Unknown.sfp"));
                // A rename from an untracked name adds no configuration under the new name.
                Assert.False(Manager.TryGetIOConfiguration(_mHost.DepotFile("Known.sfp"), out _));
            }
            finally
            {
                // Removed in finally, since the shared manager would keep calling this handler in
                // later tests.
                Manager.ImportDepotModified -= handler;
            }
        }

        [Fact]
        public async Task WatcherNoticesOnWorkerThreadsMeetQueriesOfTheDepot()
        {
            Manager.InitializeAndLoadFiles();
            // 200 pairs of create and delete notices for .txt names that never exist on disk, run
            // in parallel while this thread queries.
            var notices = Task.Run(() => Parallel.For(0, 200, i =>
            {
                Notify("OnCreated", new FileSystemEventArgs(WatcherChangeTypes.Created, IOConfigsConstants.ImportDepotPath, $"race{i}.txt"));
                Notify("OnDeleted", new FileSystemEventArgs(WatcherChangeTypes.Deleted, IOConfigsConstants.ImportDepotPath, $"race{i}.txt"));
            }));
            while (!notices.IsCompleted)
            {
                // Each query must still list Bench.sfp while the notices change the tracked files.
                Assert.Contains("Bench.sfp", Manager.GetListOfConfiguration());
            }

            await notices;
            // Every create is followed by its own delete in the same iteration, so no race file
            // may stay tracked.
            Assert.All(Enumerable.Range(0, 200), i => Assert.False(Manager.TryGetIOConfiguration(_mHost.DepotFile($"race{i}.txt"), out _)));
        }

        /// <summary>
        /// Raises a notice through the manager's own watcher, as the watcher's worker threads do.
        /// </summary>
        void Notify(string method, FileSystemEventArgs notice)
        {
            // The private watcher field and FileSystemWatcher's protected On methods are reached
            // by reflection, so a rename of either breaks Notify at run time.
            var watcher = typeof(IOConfigurationManager).GetField("_mFolderWatcher", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager);
            typeof(FileSystemWatcher).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { notice });
        }

        [Fact]
        public void LoadStatesForAnUnsupportedFileALockedFileAndAFileThePluginCannotSerialize()
        {
            Manager.InitializeAndLoadFiles();
            _mHost.AddToDepot("notes.txt", "not a configuration");
            // A .txt file is still tracked, with no plugin, but is kept out of the list.
            HostFixture.WaitUntil(() => Manager.TryGetIOConfiguration(_mHost.DepotFile("notes.txt"), out _));
            Assert.Null(_mHost.GetConfiguration("notes.txt").Plugin);
            Assert.DoesNotContain("notes.txt", Manager.GetListOfConfiguration());

            var broken = _mHost.DepotFile("Broken.sfp");
            // An unknown model makes the plugin's parse fail, giving FailedAsErrorOccured with the
            // parser's message in the description.
            _mHost.AddToDepot("Broken.sfp", OneSession.Replace("DMM-4081", "DMM-0000"));
            HostFixture.WaitUntil(() => Manager.TryGetIOConfiguration(broken, out var configuration)
                && configuration.CurrentLoadState == IOConfiguration.LoadState.FailedAsErrorOccured);
            Assert.Equal($"Failed to load the I/O configuration {broken}: Session DMM9: unknown instrument DMM DMM-0000.",
                _mHost.GetConfiguration("Broken.sfp").GetDescription());
            Assert.DoesNotContain("Broken.sfp", Manager.GetListOfConfiguration());

            // The depot's own check of the new file may hold it for a moment, so the open is retried.
            FileStream held = null;
            // FileShare.None keeps every other opener out; OpenOrCreate creates the file in the
            // depot.
            HostFixture.Retry(() => held = new FileStream(_mHost.DepotFile("Locked.sfp"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            using (var stream = held)
            {
                // A write through the held handle raises a change once the file is surely held.
                stream.WriteByte((byte)'#');
                stream.Flush();
                // The framework's reload meets the exclusive handle and records
                // FailedAsFileLocked.
                HostFixture.WaitUntil(() => Manager.TryGetIOConfiguration(_mHost.DepotFile("Locked.sfp"), out var configuration)
                    && configuration.CurrentLoadState == IOConfiguration.LoadState.FailedAsFileLocked);
                Assert.Equal("The file is in use by another program.", _mHost.GetConfiguration("Locked.sfp").GetDescription());
            }
        }

        [Fact]
        public void FinallyCleanupDropsTheEngineOfEveryConfiguration()
        {
            var bench = _mHost.GetConfiguration("Bench.sfp");
            // CleanupForShutdown drops state that the other tests use; the name's Finally prefix
            // is what FinallyLastOrderer sorts last.
            CleanupForShutdown();
            Assert.Null(bench.Engine);
        }
    }
}
