/*
 * Wraps one plugin object found by the loader so the framework can call it in one way, or stands
 * in for a file that failed to load and has no plugin. The constructor records the path and error
 * state and rejects a plugin whose oldest compatible version is not 1.0.0.0. It also copies the
 * plugin's icon into a temp .ico file. Nearly every member forwards to the wrapped plugin. The
 * channel-name lookup alone picks between the old call and the newer one by the plugin's version,
 * and reaches the newer one through reflection.
 */
namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Reflection;

    using NationalInstruments.TestStand.Interop.API;
    using NationalInstruments.TestStand.IOConfigurationPlugin;

    /// <summary>
    /// Implements both interfaces so the manager can hand entries out as
    /// IIOConfigurationPluginInternal while plugin calls still pass through.
    /// </summary>
    public class IOConfigurationPlugin : IIOConfigurationPluginInternal, IIOConfigurationPlugin
    {
        /// <summary>
        /// This is null for an entry that records a load failure. The members below that
        /// dereference it with ! then throw NullReferenceException, so they need an entry whose
        /// PluginContainError is false.
        /// </summary>
        readonly IIOConfigurationPlugin? _mIOConfigurationPlugin;

        internal IOConfigurationPlugin(IEngine engine, IIOConfigurationPlugin? ioConfigurationPlugin, string? pluginPath, bool containsErrors, string? errorDescription)
        {
            _mIOConfigurationPlugin = ioConfigurationPlugin;
            PluginPath = pluginPath;
            ErrorDescription = errorDescription;
            PluginContainError = containsErrors;
            // The plugin's OldestCompatibleVersion must parse to a Version equal to 1.0.0.0. "1.0"
            // fails because Version compares every component and its unset build and revision are
            // -1, not 0, and an unparseable string throws here. On a mismatch the error passed in
            // is replaced by a localized message, but icon extraction below still runs.
            Version sfpVersion = new Version("1.0.0.0");
            if (_mIOConfigurationPlugin != null && sfpVersion != new Version(_mIOConfigurationPlugin.OldestCompatibleVersion))
            {
                ErrorDescription = IOConfigFrameworkUtil.GetLocalizedErrorMessage(engine, "PLUGIN_IS_NOT_SUPPORTED",
                    ioConfigurationPlugin!.DisplayName!, ioConfigurationPlugin.ID!);
                PluginContainError = true;
            }

            if (_mIOConfigurationPlugin != null)
            {
                ImageResourceName = _mIOConfigurationPlugin.ImageResourceName;
                // The resource name is split at its last dot, so "Vendor.Icons.Main" gives type
                // "Vendor.Icons" and property "Main". The type is looked up case-insensitively in
                // the plugin's assembly and comes back null rather than throwing when it is
                // absent.
                var iconClassAndPropertyName = ImageResourceName.Split('.');

                string resourceName = string.Join(".", iconClassAndPropertyName, 0, iconClassAndPropertyName.Length - 1);
                var iconClass = Assembly.LoadFrom(pluginPath).GetType(resourceName, false, true);
                if (iconClass != null)
                {
                    // The property is read as a static one with a null target, and a missing
                    // property yields null.
                    var iconData = (Icon?)iconClass.GetProperty(iconClassAndPropertyName[iconClassAndPropertyName.Length - 1])?.GetGetMethod().Invoke(null, null);
                    // A using block on a null icon is allowed and only skips disposal; a non-null
                    // icon is disposed after it is written.
                    using (iconData)
                    {
                        var testStandPath = engine.GetTestStandPath(TestStandPaths.UserTempDir);
                        // Each wrapper creates a new file in TestStand's user temp directory, and
                        // the file is still created, left empty, when iconData is null.
                        IconFilePath =  engine.CreateTempFile("IOConfigPluginIcon", ".ico", testStandPath);
                        using (var fileStreamWriter = File.Create(IconFilePath))
                        {
                            iconData?.Save(fileStreamWriter);
                        }
                    }
                }
            }
        }

        #region Plugin Properties
        /// <summary>
        /// Returns null for a load-failure entry instead of throwing, so failed entries can still
        /// be listed, and ID and EditorDescription behave the same way.
        /// </summary>
        public string? DisplayName
        {
            get
            {
                return _mIOConfigurationPlugin?.DisplayName;
            }
        }

        public string? EditorDescription
        {
            get
            {
                return _mIOConfigurationPlugin?.EditorDescription;
            }
        }

        public string Extension
        {
            get
            {
                return _mIOConfigurationPlugin!.Extension;
            }
        }

        /// <summary>
        /// Stays null when no plugin is wrapped or its icon type is not found.
        /// </summary>
        public string IconFilePath { get; }

        public string? ID
        {
            get
            {
                return _mIOConfigurationPlugin?.ID;
            }
        }

        /// <summary>
        /// Empty for a plugin that loaded and passed the version check; otherwise it holds the
        /// loader's message or the localized incompatibility text.
        /// </summary>
        public string? ErrorDescription { get; }

        public bool PluginContainError { get; }

        public string? PluginPath { get; }
        
        public string? ImageResourceName { get; }
        #endregion

        public string EditorName
        {
            get
            {
                return _mIOConfigurationPlugin!.EditorName;
            }
        }

        public string Version
        {
            get
            {
                return _mIOConfigurationPlugin!.Version;
            }
        }

        public string OldestCompatibleVersion
        {
            get
            {
                return _mIOConfigurationPlugin!.OldestCompatibleVersion;
            }
        }

        public string DeserializeToFile(string version, byte[] serializedData, string directoryPath, string name, bool overwriteFile)
        {
            return _mIOConfigurationPlugin!.DeserializeToFile(version, serializedData, directoryPath, name, overwriteFile);
        }

        public bool IsCapabilitySupported(string instrumentType, PluginCapabilities pluginCapabilities)
        {
            return _mIOConfigurationPlugin!.IsCapabilitySupported(instrumentType, pluginCapabilities);
        }

        public ISessionInformation GetSessionInformation(byte[] serializedData, ulong index)
        {
            return _mIOConfigurationPlugin!.GetSessionInformation(serializedData, index);
        }

        public ulong GetCreatableSessionCount(byte[] serializedData)
        {
            return _mIOConfigurationPlugin!.GetCreatableSessionCount(serializedData);
        }

        public Tuple<double, double> GetRangeForAttributes(string instrumentType, string instrumentModel, ulong attributeID)
        {
            return _mIOConfigurationPlugin!.GetRangeForAttributes(instrumentType, instrumentModel, attributeID);
        }

        public bool IsFileSupported(string version, string filePath)
        {
            return _mIOConfigurationPlugin!.IsFileSupported(version, filePath);
        }

        public void LaunchApplicationForRoundTrip(string version, string filePath, string pinMapFilePath, long parentWindowHandle, bool isPinAware)
        {
            _mIOConfigurationPlugin!.LaunchApplicationForRoundTrip(version, filePath, pinMapFilePath, parentWindowHandle, isPinAware);
        }

        public void LaunchApplicationAndMonitorDevice(string version, string aliasName)
        {
            _mIOConfigurationPlugin!.LaunchApplicationAndMonitorDevice(version, aliasName);
        }

        public void LaunchApplicationAndMonitorIOConfiguration(string version, string seralizedDataFilePath, string pinMapFilePath, bool isPinAware)
        {
            _mIOConfigurationPlugin!.LaunchApplicationAndMonitorIOConfiguration(version, seralizedDataFilePath, pinMapFilePath, isPinAware);
        }

        public void LaunchApplicationAndCreateDebugLayout(string version, string pinMapFilePath, bool isPinAware)
        {
            _mIOConfigurationPlugin!.LaunchApplicationAndCreateDebugLayout(version, pinMapFilePath, isPinAware);
        }

        public byte[] SerializeFromFile(string version, string filePath)
        {
            return _mIOConfigurationPlugin!.SerializeFromFile(version, filePath);
        }

        public void Initialize()
        {
            _mIOConfigurationPlugin!.Initialize();
        }

        public void Cleanup()
        {
            _mIOConfigurationPlugin!.Cleanup();
        }

        /// <summary>
        /// Plugins are created by the loader, so the wrapper neither loads nor unloads itself and
        /// both members throw.
        /// </summary>
        void IIOConfigurationPluginInternal.Load()
        {
            throw new NotSupportedException();
        }

        void IIOConfigurationPluginInternal.Unload()
        {
            throw new NotSupportedException();
        }

        IEnumerable<string> IIOConfigurationPlugin.GetSupportedEditorVersions()
        {
            return _mIOConfigurationPlugin!.GetSupportedEditorVersions();
        }

        public bool VerifyIfRunnable(string version, string filePath)
        {
            return _mIOConfigurationPlugin!.VerifyIfRunnable(version, filePath);
        }

        IEnumerable<IAttribute> IIOConfigurationPlugin.GetAttributes(byte[] serializedData, ulong index, AttributeFilter attributeFilter)
        {
            return _mIOConfigurationPlugin!.GetAttributes(serializedData, index, attributeFilter);
        }

        /// <summary>
        /// Channel names are served only through GetChannelNamesForAttributeEx, which calls the
        /// wrapped plugin directly.
        /// </summary>
        IEnumerable<string> IIOConfigurationPlugin.GetChannelNamesForAttribute(string instrumentType, string instrumentModel, ulong attributeID)
        {
            throw new InvalidProgramException("Invalid Method called");
        }

        IEnumerable<string> IIOConfigurationPluginInternal.GetChannelNamesForAttributeEx(ulong sessionIndex, byte[] serializedData, string instrumentType, string instrumentModel, ulong attributeID)
        {
            Version versionTwo = new Version(2, 0, 0, 0);
            Version pluginVersion = new Version(Version);
            if (pluginVersion < versionTwo)
            {
                return _mIOConfigurationPlugin!.GetChannelNamesForAttribute(instrumentType, instrumentModel, attributeID);
            }

            // The method is found by name on the plugin's runtime type because it is not on the
            // interface, and it binds to these five arguments in this order.
            object[] arguments = { sessionIndex, serializedData, instrumentType, instrumentModel, attributeID };
            try
            {
                return (IEnumerable<string>)_mIOConfigurationPlugin!.GetType().InvokeMember("GetChannelNamesForAttributeEx", BindingFlags.InvokeMethod, null, _mIOConfigurationPlugin, arguments, null, System.Globalization.CultureInfo.CurrentCulture, null);
            }
            catch (Exception e)
            {
                // A missing method, a binding mismatch, or an exception inside the plugin (wrapped
                // in TargetInvocationException) all land here, and the old lookup without session
                // data is used instead.
                Console.WriteLine(e);
                return _mIOConfigurationPlugin!.GetChannelNamesForAttribute(instrumentType, instrumentModel, attributeID);
            }
        }

        IEnumerable<string> IIOConfigurationPlugin.GetEnumValuesForAttribute(string instrumentType, string instrumentModel, ulong attributeID)
        {
            return _mIOConfigurationPlugin!.GetEnumValuesForAttribute(instrumentType, instrumentModel, attributeID);
        }

        public bool IsRuntimeCapabilitySupported(string instrumentType, PluginRuntimeCapabilities pluginRuntimeCapabilities)
        {
            return _mIOConfigurationPlugin!.IsRuntimeCapabilitySupported(instrumentType, pluginRuntimeCapabilities);
        }

        public IEnumerable<IAttribute> GetSweepableAttributes(string instrumentType, string instrumentModel)
        {
            return _mIOConfigurationPlugin!.GetSweepableAttributes(instrumentType, instrumentModel);
        }

        public ICustomPanelInformation GetCustomPanelInformation(byte[] serializedData, ulong index)
        {
            return _mIOConfigurationPlugin!.GetCustomPanelInformation(serializedData, index);
        }
    }
}
