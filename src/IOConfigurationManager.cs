/*
 * Keeps one IOConfiguration per file in the import depot folder, keyed by full path, for the whole
 * process. GetInstance builds the single instance lazily under a static lock, and the constructor
 * creates the folder if needed and wires a FileSystemWatcher, which stays disabled at first. The
 * first call to TryGetIOConfiguration, GetListOfConfiguration or InitializeAndLoadFiles scans the
 * folder once, adds each file with whatever plugin claims it, and only then turns on the watcher.
 * From then on, create, delete, rename and change events update the dictionary and raise
 * ImportDepotModified. Cleanup undoes this in order: watcher, plugins, configurations, engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public sealed class IOConfigurationManager
    {
        // private members

        private static readonly object _sObjLock = new object();
        /// <summary>
        /// CleanupForShutdown cleans this instance but leaves the field set, so later GetInstance
        /// calls return the same object.
        /// </summary>
        private static IOConfigurationManager _sInstance;
        // The watcher raises its events on worker threads, so the configurations are only used
        // under their own lock; ImportDepotModified is raised after the lock is released.
        private readonly Dictionary<string, IOConfiguration> _mConfigurations;
        private readonly FileSystemWatcher _mFolderWatcher;
        private Engine _mEngine;
        /// <summary>
        /// Set before the folder scan, so the scan runs at most once per instance.
        /// </summary>
        private bool _mIsInitCalled;
        /// <summary>
        /// The engine argument is used only by the call that creates the instance; later calls
        /// ignore it.
        /// </summary>
        public static IOConfigurationManager GetInstance(Engine engine)
        {
            lock (_sObjLock)
            {
                return _sInstance ?? (_sInstance = new IOConfigurationManager(engine));
            }
        }

        public static void CleanupForShutdown()
        {
            lock (_sObjLock)
            {
                _sInstance?.Cleanup();
            }
        }

        #region Constructor & Initialize
        private IOConfigurationManager(Engine engine)
        {
            _mEngine = engine;
            _mIsInitCalled = false;

            _mConfigurations = new Dictionary<string, IOConfiguration>();
            _mFolderWatcher = new FileSystemWatcher();
            InitializeFolderWatcher();
        }

        #endregion Constructor & Initialize

        #region Public Methods
        /// <summary>
        /// The watcher stops first; plugin cleanup runs before configuration cleanup; the engine
        /// reference is dropped before the garbage collection request.
        /// </summary>
        public void Cleanup()
        {
            // Turning off events first means no new create or change event adds or refreshes a
            // configuration while the cleanup loops run.
            _mFolderWatcher.EnableRaisingEvents = false;
            this.CallCleanupForPlugins();
            this.CallCleanup();
            // The field is cleared before the garbage collection request, so this manager no
            // longer holds the engine when that collection runs.
            IEngine engineTmp = _mEngine;
            _mEngine = null;
            engineTmp?.DoDotNetGarbageCollection(1);
        }

        public bool TryGetIOConfiguration(string filePath, out IOConfiguration configInfo)
        {
            // The first lookup therefore triggers the one-time scan, and an unknown path returns
            // false with a null configuration.
            InitializeAndLoadFiles();
            lock (_mConfigurations)
            {
                if (_mConfigurations.ContainsKey(filePath))
                {
                    configInfo = _mConfigurations[filePath];
                    return true;
                }
            }
            configInfo = null;
            return false;
        }

        #endregion Public Methods

        public IReadOnlyList<string> GetListOfConfiguration()
        {
            InitializeAndLoadFiles();

            List<string> configList = new List<string>();
            lock (_mConfigurations)
            {
                foreach (var config in _mConfigurations)
                {
                    // Files with no matching plugin are still tracked with a null Plugin, but they
                    // are left out of this list. The list is a copy built under the lock, so
                    // callers can use it while the dictionary keeps changing.
                    if (config.Value.CurrentLoadState == IOConfiguration.LoadState.Loaded
                        && config.Value.Plugin != null)
                    {
                        configList.Add(IOConfigFrameworkUtil.GetIOConfigName(config.Value.PathOnDisk, true));
                    }
                }
            }
            return configList;
        }

        public void InitializeAndLoadFiles()
        {
            if (_mIsInitCalled)
                return;

            _mIsInitCalled = true;
            // Only top-level files are read, which matches the watcher's default of ignoring
            // subdirectories.
            string[] filePaths = Directory.GetFiles(IOConfigsConstants.ImportDepotPath);

            foreach (var path in filePaths)
            {
                AddNewFileToManager(path);
            }

            // Enabled only after the scan, so files already present are added here and not by
            // Created events. A later duplicate event is ignored by the ContainsKey check.
            _mFolderWatcher.EnableRaisingEvents = true;
        }

        public void CallCleanupForPlugins()
        {
            lock (_mConfigurations)
            {
                foreach (var configuration in _mConfigurations)
                {
                    try
                    {
                        // A failure in one plugin's Cleanup is swallowed so the remaining
                        // configurations still get their call. A null Plugin is skipped.
                        configuration.Value.Plugin?.Cleanup();
                    }
                    catch (Exception)
                    {
                        // Ignore cleanup errors
                    }
                }
            }
        }

        public void CallCleanup()
        {
            lock (_mConfigurations)
            {
                foreach (var configuration in _mConfigurations)
                {
                    try
                    {
                        configuration.Value.Cleanup();
                    }
                    catch (Exception)
                    {
                        // Ignore cleanup errors
                    }
                }
            }
        }

        #region FileSystemWatcher Private Methods
        private void InitializeFolderWatcher()
        {
            string folderPath = IOConfigsConstants.ImportDepotPath;
            // Setting FileSystemWatcher.Path throws if the directory does not exist, so the folder
            // is created first.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            _mFolderWatcher.Path = folderPath;
            _mFolderWatcher.Created += OnNewIOConfigFileCreated;
            _mFolderWatcher.Deleted += OnExistingIOConfigFileDeleted;
            _mFolderWatcher.Renamed += OnExistingIOConfigFileRenamed;
            _mFolderWatcher.Changed += OnExistingIOConfigFileChanged;
            // With Attributes, Security and Size included, one save can raise several Changed
            // events, and each one refreshes the configuration and raises IOConfigModified.
            _mFolderWatcher.NotifyFilter =
                NotifyFilters.Attributes
                | NotifyFilters.CreationTime
                | NotifyFilters.FileName
                | NotifyFilters.LastWrite
                | NotifyFilters.Security
                | NotifyFilters.Size;
            _mFolderWatcher.EnableRaisingEvents = false; // Disabled during initialize phase
        }

        private void OnNewIOConfigFileCreated(object sender, FileSystemEventArgs e)
        {
            AddNewFileToManager(e.FullPath);
        }

        /// <summary>
        /// A file is added even when no plugin claims it. It then gets a null plugin and the last
        /// plugin's error message. The plugin search runs while the lock is held.
        /// </summary>
        private void AddNewFileToManager(string fullPath)
        {
            IOConfiguration config;
            lock (_mConfigurations)
            {
                if (_mConfigurations.ContainsKey(fullPath))
                {
                    // We have already added the file
                    return;
                }

                IIOConfigurationPluginInternal plugin;
                string errMsg;
                IOConfigFrameworkHelper.TryGetPluginForFile(
                    fullPath,
                    _mEngine,
                    out plugin,
                    out errMsg);

                config = new IOConfiguration(
                    _mEngine,
                    fullPath,
                    plugin,
                    errMsg
                );
                _mConfigurations.Add(fullPath, config);
            }
            // Raised outside the lock so handlers can call back into this manager. For files found
            // by the initial scan, the event runs on the scanning thread.
            OnImportDepotModified(new ImportDepotModifiedEventArgs(ImportDepotChangeType.IOConfigAdded, config));
        }

        private void OnExistingIOConfigFileDeleted(object sender, FileSystemEventArgs e)
        {
            IOConfiguration ioConfiguration;
            lock (_mConfigurations)
            {
                if (!_mConfigurations.ContainsKey(e.FullPath))
                {
                    // We do not have this file, do nothing
                    return;
                }

                // The removed configuration is handed to subscribers as it is, with no Cleanup
                // call here.
                ioConfiguration = _mConfigurations[e.FullPath];
                _mConfigurations.Remove(e.FullPath);
            }
            OnImportDepotModified(new ImportDepotModifiedEventArgs(ImportDepotChangeType.IOConfigDeleted, ioConfiguration));
        }

        private void OnExistingIOConfigFileRenamed(object sender, RenamedEventArgs e)
        {
            IOConfiguration ioConfiguration;
            lock (_mConfigurations)
            {
                if (!_mConfigurations.ContainsKey(e.OldFullPath))
                {
                    // We do not have this file, do nothing
                    return;
                }

                ioConfiguration = _mConfigurations[e.OldFullPath];
                // The same object is kept, renamed and stored under the new key, so anyone holding
                // a reference to it sees the new name. If the new path is already a key, Add
                // throws after the old key has been removed.
                ioConfiguration.UpdateName(e.FullPath);
                _mConfigurations.Remove(e.OldFullPath);
                _mConfigurations.Add(e.FullPath, ioConfiguration);
            }
            // OldPath lets listeners find whatever they stored under the previous name.
            OnImportDepotModified(new ImportDepotModifiedEventArgs(ImportDepotChangeType.IOConfigRenamed, ioConfiguration, e.OldFullPath));
        }

        private void OnExistingIOConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            IOConfiguration ioConfiguration = null;
            lock (_mConfigurations)
            {
                if (_mConfigurations.ContainsKey(e.FullPath))
                {
                    ioConfiguration = _mConfigurations[e.FullPath];
                    // Refresh runs under the lock so a rename or delete event cannot run at the
                    // same time. Changes to files that are not tracked raise no event.
                    ioConfiguration.Refresh();
                }
            }
            if (ioConfiguration != null)
            {
                OnImportDepotModified(new ImportDepotModifiedEventArgs(ImportDepotChangeType.IOConfigModified, ioConfiguration));
            }
        }

        #region Event Utils
        public class ImportDepotModifiedEventArgs : EventArgs
        {
            public ImportDepotChangeType ChangeType { get; }
            public IOConfiguration IOConfig { get; }
            public string OldPath { get; }
            /// <summary>
            /// OldPath stays empty except for renames.
            /// </summary>
            public ImportDepotModifiedEventArgs(ImportDepotChangeType changeType, IOConfiguration config, string oldPath = "")
            {
                ChangeType = changeType;
                IOConfig = config;
                OldPath = oldPath;
            }
        }

        public delegate void ImportDepotModifiedEventHandler(object sender, ImportDepotModifiedEventArgs e);

        public event ImportDepotModifiedEventHandler ImportDepotModified;

        private void OnImportDepotModified(ImportDepotModifiedEventArgs e)
        {
            // An exception thrown by a handler propagates into the watcher callback or into the
            // scan that raised it.
            ImportDepotModified?.Invoke(this, e);
        }
        #endregion Event Utils
        #endregion FileSystemWatcher Private Methods
    }
}
