/*
 * Keeps one process-wide settings object that lists each I/O configuration plugin, keyed by plugin
 * ID, with its name, description and selected editor version. GetInstance builds it once from the
 * discovered plugins and then merges entries read from an XML file in the TestStand configuration
 * folder, so installed plugins are already in the dictionary when stored entries are matched. A
 * named system mutex serializes reads and writes of that file across processes, and the file's
 * last write time is cached so an unchanged file is not parsed again. Saving writes every entry
 * except installed plugins that failed to load.
 */
using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public class IOConfigurationPluginsSetting
    {
        /// <summary>
        /// Guards only singleton creation in GetInstance.
        /// </summary>
        private static readonly object _sObjLock = new object();
        /// <summary>
        /// Names both the cross-process mutex and the root element of the current XML format.
        /// </summary>
        private const string SettingsMutexName = "IOConfigurationSettings";
        private const string IOConfigurationSettingsFileName = "IOConfigurationSettings.ini";
        private static volatile IOConfigurationPluginsSetting _sInstance;
        /// <summary>
        /// Last write time of the settings file at its most recent successful merge, as
        /// invariant-culture text; a matching time makes LoadDataFromCfgFile skip parsing.
        /// </summary>
        private static volatile string _sCfgFileDateTime;
        private readonly string _mCfgFilePath;
        private Dictionary<string, IOConfigurationPluginSetting> _mPlugins;

        /// <summary>
        /// Keeps valid installed plugins and every entry that came only from the file, leaving out
        /// installed plugins that reported an error. ToList yields the List&lt;T&gt; that
        /// IOConfigurationSetting's constructor casts to.
        /// </summary>
        private IReadOnlyList<IOConfigurationPluginSetting> PluginsInfo => _mPlugins.Select(pluginKeyValuePair => pluginKeyValuePair.Value).Where(plugin => plugin.IsValidPlugin || !plugin.IsInstalled).ToList();

        /// <summary>
        ///     This method returns the plugin at the specified index from the plugins list. If the index is out of range, returns
        ///     null
        /// </summary>
        /// <param name="index">index of the plugin in the plugin list</param>
        /// <returns></returns>
        public IOConfigurationPluginSetting GetPluginInfo(int index)
        {
            // The index follows the dictionary's enumeration order and covers all entries,
            // including those that PluginsInfo filters out; ElementAt walks the entries on each
            // call.
            if (index <= _mPlugins.Count - 1 && index >= 0)
            {
                return _mPlugins.ElementAt(index).Value;
            }

            return null;
        }

        /// <summary>
        ///     This method returns the plugin with the specified id from the plugins list. If no such plugin exists, returns
        ///     null
        /// </summary>
        /// <param name="pluginId"></param>
        /// <returns></returns>
        public IOConfigurationPluginSetting GetPluginInfo(string pluginId)
        {
            // A null pluginId makes ContainsKey throw ArgumentNullException rather than return
            // null.
            if (!_mPlugins.ContainsKey(pluginId))
            {
                return null;
            }

            return _mPlugins[pluginId];
        }

        /// <summary>
        /// Only the first call's engine and plugins are used; later calls return the same instance
        /// without reloading the file.
        /// </summary>
        public static IOConfigurationPluginsSetting GetInstance(IEngine engine, IEnumerable<IIOConfigurationPluginInternal> plugins)
        {
            lock (_sObjLock)
            {
                return _sInstance ?? (_sInstance = new IOConfigurationPluginsSetting(engine, plugins));
            }
        }

        private IOConfigurationPluginsSetting(IEngine engine, IEnumerable<IIOConfigurationPluginInternal> plugins)
        {
            _mCfgFilePath = Path.Combine(engine.GetTestStandPath(TestStandPaths.Config), IOConfigurationSettingsFileName);
            // Installed plugins must be listed first, because UpdatePluginsList matches stored
            // entries against them.
            InitializePluginList(plugins, engine);
            LoadDataFromCfgFile(engine);
        }

        public int GetNumPlugins()
        {
            return _mPlugins.Count;
        }

        internal void LoadDataFromCfgFile(IEngine engine)
        {
            using (var mutex = new Mutex(false, SettingsMutexName))
            {
                mutex.WaitOne();
                try
                {
                    // Opening a missing file throws and the exception is swallowed below, so a
                    // first run starts with only the installed plugins.
                    using (var stream = new FileStream(_mCfgFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // Returning here still releases the mutex in the finally block.
                        if (string.Compare(_sCfgFileDateTime, File.GetLastWriteTime(_mCfgFilePath).ToString(CultureInfo.InvariantCulture), StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            return;
                        }

                        // The bytes are copied into memory so they can be parsed twice: first in
                        // the current format, then, on failure, as the older list rooted at
                        // "Plugins".
                        using (var memStream = new MemoryStream())
                        {
                            stream.CopyTo(memStream);
                            IEnumerable<IOConfigurationPluginSetting> pluginList;
                            try
                            {
                                pluginList = DeserializeData(memStream).PluginSetting;
                            }
                            catch (Exception)
                            {
                                pluginList = DeserializeOldData(memStream);
                            }

                            UpdatePluginsList(pluginList, engine);
                            // The time is recorded only after a successful merge, so a file that
                            // failed to parse is tried again on the next call.
                            _sCfgFileDateTime = File.GetLastWriteTime(_mCfgFilePath).ToString(CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file; serialization and file errors reach the
        /// caller after the mutex is released.
        /// </summary>
        public void SaveDataInConfigFile()
        {
            using (var mutex = new Mutex(false, SettingsMutexName))
            {
                mutex.WaitOne();
                try
                {
                    using (var fileStream = new FileStream(_mCfgFilePath, FileMode.Create, FileAccess.Write))
                    {
                        // MemoryStream.WriteTo copies the whole buffer regardless of position, so
                        // the unrewound stream from SerializeData is written in full.
                        SerializeData(new IOConfigurationSetting(PluginsInfo)).WriteTo(fileStream);
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        ///     Initializes the plugin list.
        /// </summary>
        /// <param name="plugins">Plugins.</param>
        /// <param name="engine"></param>
        private void InitializePluginList(IEnumerable<IIOConfigurationPluginInternal> plugins, IEngine engine)
        {
            _mPlugins = new Dictionary<string, IOConfigurationPluginSetting>();
            var index = 0;
            foreach (var plugin in plugins)
            {
                // Entries without an ID are keyed by path plus the running index; for example, the
                // plugin at index 2 with path "a.dll" gets key "a.dll2". A duplicate ID overwrites
                // the earlier entry through the indexer.
                var pluginId = plugin.ID ?? plugin.PluginPath + index.ToString();
                //index has been appended to avoid any error due to same plugin path
                _mPlugins[pluginId] = new IOConfigurationPluginSetting(plugin, engine);
                index++;
            }
        }

        /// <summary>
        ///     Updates the plugins list if any new plugin is available or some plugin has been removed.
        /// </summary>
        /// <param name="pluginsInfo">Returns the plugin infos.</param>
        /// <param name="engine"></param>
        private void UpdatePluginsList(IEnumerable<IOConfigurationPluginSetting> pluginsInfo, IEngine engine)
        {
            foreach (var plugin in pluginsInfo)
            {
                // Installed plugins take precedence, so a stored entry never overwrites one that
                // was discovered at startup; only its selected version is kept, if the plugin
                // still supports it. An entry is matched by its PluginId, which for a plugin
                // without an ID is its bare path and not its key.
                var existingPlugin = _mPlugins.Values.FirstOrDefault(setting => setting.PluginId == plugin.PluginId);
                if (existingPlugin == null)
                {
                    // A stored entry with no installed match becomes a not-installed entry. If the
                    // file holds the same ID twice, the second one matches this new entry, whose
                    // SupportedVersions is empty, so its version is dropped.
                    _mPlugins.Add(plugin.PluginId, new IOConfigurationPluginSetting(plugin, engine));
                }
                else if (existingPlugin.SupportedVersions.Contains(plugin.SelectedVersion))
                {
                    existingPlugin.SelectedVersion = plugin.SelectedVersion;
                }
            }
        }

        /// <summary>
        ///     This method serializes the provided data and returns the memory stream.
        /// </summary>
        /// <param name="dataObject">Object to be serialized.</param>
        /// <returns>Memory stream containing serialized data.</returns>
        private static MemoryStream SerializeData(IOConfigurationSetting dataObject)
        {
            // The stream is returned positioned at its end, not rewound.
            var stream = new MemoryStream();
            var rootElement = new XmlRootAttribute(SettingsMutexName);
            var serializer = new XmlSerializer(dataObject.GetType(), rootElement);
            serializer.Serialize(stream, dataObject);
            return stream;
        }

        private static IEnumerable<IOConfigurationPluginSetting> DeserializeOldData(Stream stream)
        {
            var rootElement = new XmlRootAttribute("Plugins");
            var serializer = new XmlSerializer(typeof(List<IOConfigurationPluginSetting>), rootElement);
            // Rewinds because the failed attempt in DeserializeData has already read from the
            // stream.
            stream.Seek(0, SeekOrigin.Begin);
            return (List<IOConfigurationPluginSetting>)serializer.Deserialize(stream);
        }

        private static IOConfigurationSetting DeserializeData(Stream stream)
        {
            var rootElement = new XmlRootAttribute(SettingsMutexName);
            stream.Seek(0, SeekOrigin.Begin);
            var serializer = new XmlSerializer(typeof(IOConfigurationSetting), rootElement);
            return (IOConfigurationSetting)serializer.Deserialize(stream);
        }

        [Serializable]
        [XmlType("IOConfigurationSettings")]
        public class IOConfigurationSetting
        {
            /// <summary>
            /// XmlSerializer requires this parameterless constructor.
            /// </summary>
            public IOConfigurationSetting()
            {
            }

            public IOConfigurationSetting(IReadOnlyList<IOConfigurationPluginSetting> pluginSetting)
            {
                // The cast throws InvalidCastException unless the argument is a List<T>, which is
                // what PluginsInfo returns.
                PluginSetting = (List<IOConfigurationPluginSetting>)pluginSetting;
            }

            private IOConfigurationSetting(List<IOConfigurationPluginSetting> pluginSetting)
            {
                PluginSetting = pluginSetting;
            }

            [XmlElement("PluginSettings")]
            public List<IOConfigurationPluginSetting> PluginSetting { get; set; }
        }

        [Serializable]
        [XmlType("Plugin")]
        public class IOConfigurationPluginSetting
        {
            /// <summary>
            /// Error text that GetAdditionalInfo shows for installed plugins that are not valid.
            /// </summary>
            private readonly string _mErrMsg;
            [XmlAttribute("Id")]
            public string PluginId { get; set; }
            [XmlAttribute("Name")]
            public string Name { get; set; }
            [XmlAttribute("SelectedVersion")]
            public string SelectedVersion { get; set; }
            /// <summary>
            /// Description, IsValidPlugin and IsInstalled are get-only, so XmlSerializer skips them
            /// and the file keeps only Id, Name and SelectedVersion.
            /// </summary>
            public string Description { get; }
            [XmlIgnore]
            public List<string> SupportedVersions { get; }
            public bool IsValidPlugin { get; }
            public bool IsInstalled { get; }

            /// <summary>
            /// Used by XmlSerializer; deserialized entries keep default values for the get-only
            /// properties, so IsValidPlugin is false.
            /// </summary>
            public IOConfigurationPluginSetting()
            {
            }

            /// <summary>
            /// Builds a not-installed entry from a stored one; a blank selected version becomes the
            /// localized SELECT_VER_LABEL text, and a missing description becomes empty.
            /// </summary>
            internal IOConfigurationPluginSetting(IOConfigurationPluginSetting pluginSetting, IEngine engine)
            {
                PluginId = pluginSetting.PluginId;
                SelectedVersion = !string.IsNullOrEmpty(pluginSetting.SelectedVersion) ? pluginSetting.SelectedVersion : IOConfigFrameworkUtil.GetLocalizedStr(
                    engine,
                    "IO_CONFIGURATION_SETTINGS_DLG",
                    "SELECT_VER_LABEL");
                Name = pluginSetting.Name;
                IsValidPlugin = pluginSetting.IsValidPlugin;
                IsInstalled = false;
                Description = pluginSetting.Description ?? string.Empty;
                SupportedVersions = new List<string>();
            }

            /// <summary>
            /// Builds an installed entry; when the plugin is valid and lists versions, the first
            /// version is selected, otherwise the plugin's own error text is kept.
            /// </summary>
            internal IOConfigurationPluginSetting(IIOConfigurationPluginInternal plugin, IEngine engine)
            {
                SupportedVersions = new List<string>();
                IsInstalled = true;
                SelectedVersion = String.Empty;

                try
                {
                    IsValidPlugin = !plugin.PluginContainError;
                    PluginId = plugin.ID ?? plugin.PluginPath;
                    Name = plugin.DisplayName ?? Path.GetFileName(plugin.PluginPath);
                    Description = plugin.EditorDescription ?? plugin.PluginPath;

                    // GetSupportedEditorVersions is called twice; a valid plugin with no versions
                    // keeps an empty SelectedVersion and takes the error branch.
                    if (IsValidPlugin && plugin.GetSupportedEditorVersions().Count() > 0)
                    {
                        SupportedVersions = plugin.GetSupportedEditorVersions().ToList();
                        SelectedVersion = SupportedVersions.FirstOrDefault();
                    }
                    else
                    {
                        _mErrMsg = plugin.ErrorDescription;
                    }
                }
                catch (Exception e)
                {
                    // Any exception while reading plugin details marks the entry invalid, and
                    // fields set before the failure keep their values.
                    IsValidPlugin = false;
                    _mErrMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "FILED_TO_GET_PLUGIN_INFO",
                        e.Message);
                }
            }

            /// <summary>
            /// Returns one of three localized statuses; only an installed, invalid plugin passes
            /// its error text as a format argument.
            /// </summary>
            public string GetAdditionalInfo(IEngine engine)
            {
                if (IsInstalled)
                {
                    if (!IsValidPlugin)
                    {
                        return IOConfigFrameworkUtil.GetLocalizedStr(
                            engine,
                            "IO_CONFIGURATION_SETTINGS_DLG",
                            "PLUGIN_INSTALLED_NOT_AVAILABLE",
                            _mErrMsg);
                    }
                    return IOConfigFrameworkUtil.GetLocalizedStr(engine, "IO_CONFIGURATION_SETTINGS_DLG", "PLUGIN_INSTALLED");
                }
                return IOConfigFrameworkUtil.GetLocalizedStr(engine, "IO_CONFIGURATION_SETTINGS_DLG", "PLUGIN_NOT_INSTALLED");
            }
        }
    }
}
