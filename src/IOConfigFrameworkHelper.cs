using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationPlugin;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    /// <summary>
    /// Static entry points that wrap the plugin manager and turn plugin failures into localized
    /// exceptions or out error messages.
    /// </summary>
    public static class IOConfigFrameworkHelper
    {
        /// <summary>
        /// Launches Instrument Studio in debug mode.
        /// </summary>
        /// <param name="engine">
        ///     TestStand Engine Instance.
        /// </param>
        public static void LaunchInstrumentStudioInDebugMode(IEngine engine)
        {
            // Every failure, including the localized ones thrown inside, is rewrapped as
            // LAUNCH_INSTRUMENT_STUDIO_ERROR with the inner message as its argument.
            try
            {
                if (!IOConfigFrameworkUtil.IsInstrumentStudioInstalled(engine))
                {
                    var errMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTRUMENT_STUDIO_PLUGIN_NOT_FOUND");
                    throw new Exception(errMsg);
                }

                // An installed tool does not guarantee its plugin loaded, so a null plugin is
                // reported with the same message as a missing install.
                var instrumentStudioEditorPlugin = GetInstrumentStudioEditorPlugin(engine);
                if (instrumentStudioEditorPlugin == null)
                {
                    var errMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTRUMENT_STUDIO_PLUGIN_NOT_FOUND");
                    throw new Exception(errMsg);
                }

                // This check either returns true or throws, so the launch below never silently
                // skips.
                if (IsRuntimeCapabilitySupported(
                    engine,
                    instrumentStudioEditorPlugin,
                    PluginRuntimeCapabilities.SupportsDebugLayout))
                {
                    // The plugin ID here must match the one used in
                    // GetInstrumentStudioEditorPlugin; the empty string and false are passed
                    // unchanged to the plugin.
                    instrumentStudioEditorPlugin.LaunchApplicationAndCreateDebugLayout(
                        GetSelectedVersionByPluginId(IOConfigsConstants.InstrStudioPluginId, engine),
                        string.Empty,
                        false);
                }
            }
            catch (Exception exception)
            {
                var errMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "LAUNCH_INSTRUMENT_STUDIO_ERROR",
                        exception.Message);
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Gets the Instrument Studio Editor Plugin.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        public static IIOConfigurationPluginInternal GetInstrumentStudioEditorPlugin(IEngine engine)
        {
            // The error message is discarded; callers only see null when lookup fails.
            TryGetPluginById(
                engine,
                IOConfigsConstants.InstrStudioPluginId,
                out var plugin,
                out _);
            return plugin;
        }

        /// <summary>
        /// Tries getting the plugin for the file.
        /// </summary>
        /// <param name="sfpFilePath">
        /// sfpFilePath. File Path of the SFP to check for plugin.
        /// </param>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="plugin">
        /// Plugin to set.
        /// </param>
        /// <param name="errMsg">
        /// Error Message to set if any error found.
        /// </param>
        /// <returns>
        /// True/False depending on success or failure.
        /// </returns>
        public static bool TryGetPluginForFile(
            string sfpFilePath,
            IEngine engine,
            out IIOConfigurationPluginInternal plugin,
            out string errMsg)
        {
            // Both outs are reset first so a caller never sees values left from a previous call.
            errMsg = string.Empty;
            plugin = null;

            // Each loaded plugin is tried in turn and the first whose manager lookup does not
            // throw wins, so enumeration order decides which plugin claims a file.
            foreach (IIOConfigurationPluginInternal validPlugin in GetAllValidPlugins(engine))
            {
                try
                {
                    // The lookup is keyed by file, but the version passed comes from the plugin
                    // currently being tried.
                    plugin = IOConfigurationPluginManager
                        .GetInstance(engine)
                        .GetPluginForFile(
                            engine,
                            GetSelectedVersionByPluginId(validPlugin.ID, engine),
                            sfpFilePath);
                    // Clears any message left by an earlier plugin that threw.
                    errMsg = string.Empty;
                    return true;
                }
                catch (Exception exception)
                {
                    // Only the last plugin's failure message survives; earlier ones are
                    // overwritten.
                    errMsg = exception.Message;
                }
            }

            // Reached when no plugin matched or none loaded; with no loaded plugins errMsg stays
            // empty and plugin stays null.
            return false;
        }

        /// <summary>
        /// Tries getting the plugin based on the plugin id.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="plugin">
        /// Plugin to set.
        /// </param>
        /// <param name="pluginId">
        /// Plugin Id to get plugin for.
        /// </param>
        /// <param name="errMsg">
        /// Error Message to set if any error found.
        /// </param>
        /// <returns>
        /// True/False depending on success or failure.
        /// </returns>
        public static bool TryGetPluginById(
            IEngine engine,
            string pluginId,
            out IIOConfigurationPluginInternal plugin,
            out string errMsg)
        {
            // Null or empty IDs are rejected before the manager is asked.
            if (string.IsNullOrEmpty(pluginId))
            {
                plugin = null;
                errMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "PLUGIN_ID_NOT_FOUND");
                return false;
            }

            try
            {
                // A missing or failing plugin is reported by an exception from the manager, which
                // is turned into false here.
                plugin = IOConfigurationPluginManager
                    .GetInstance(engine)
                    .GetPlugin(engine, pluginId);
                errMsg = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                plugin = null;
                errMsg = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Gets all the plugins.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <returns>
        /// List of all the plugins.
        /// </returns>
        public static IEnumerable<IIOConfigurationPluginInternal> GetAllPlugins(IEngine engine)
        {
            return IOConfigurationPluginManager.GetInstance(engine).GetAllPlugins();
        }

        /// <summary>
        /// Gets the icon path for plugin.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="pluginId">
        /// Plugin Id to get the icon path for.
        /// </param>
        /// <returns>
        /// Icon path.
        /// </returns>
        public static string GetIconPath(IEngine engine, string pluginId)
        {
            IIOConfigurationPluginInternal plugin;
            if (!TryGetPluginById(engine, pluginId, out plugin, out _))
            {
                // Fallback icon used whenever the plugin cannot be resolved, including for an
                // empty ID.
                return IOConfigIconStrings.NoIOConfigEditorFound;
            }
            return plugin.IconFilePath;
        }

        /// <summary>
        /// Checks if plugin capability is supported.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="pluginId">
        /// Plugin ID to check.
        /// </param>
        /// <param name="instrumentType">
        /// Instrument type.
        /// </param>
        /// <param name="capability">
        /// Capability to check for.
        /// </param>
        /// <param name="errMsg">
        /// Error message to be set if any error should occur.
        /// </param>
        /// <returns>
        /// True/False depending on the success or failure.
        /// </returns>
        public static bool IsPluginCapabilitySupported(
            IEngine engine,
            string pluginId,
            string instrumentType,
            PluginCapabilities capability,
            out string errMsg)
        {
            // When the lookup fails, errMsg already holds the lookup error and is returned as is.
            if (TryGetPluginById(engine, pluginId, out IIOConfigurationPluginInternal plugin, out errMsg))
            {
                try
                {
                    var isSupported = plugin.IsCapabilitySupported(instrumentType, capability);

                    // A false result gets a user-facing message; unlisted capabilities give an
                    // empty message.
                    if(!isSupported)
                    {
                        errMsg = GetErrorMsgForNotSupportedCapability(
                            engine,
                            instrumentType,
                            capability);
                    }

                    return isSupported;
                }
                catch (Exception ex)
                {
                    // Exceptions from the plugin's own check are reported as unsupported rather
                    // than thrown.
                    errMsg = ex.Message;
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the adapter capability based on the key name.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="adapterKeyName">
        /// adapterKeyName.
        /// </param>
        /// <returns>
        /// Adapter Capability.
        /// </returns>
        public static PluginCapabilities GetAdapterCapability(IEngine engine, string adapterKeyName)
        {
            // Both the C/CVI and the DLL adapter key names map to CVIAdapter.
            switch (adapterKeyName)
            {
                case "G Flexible VI Adapter":
                    return PluginCapabilities.GAdapter;
                case "LabVIEW NXG Adapter":
                    return PluginCapabilities.LVNxgAdapter;
                case "C/CVI Flexible Prototype Adapter":
                    return PluginCapabilities.CVIAdapter;
                case "DotNet Adapter":
                    return PluginCapabilities.DotNetAdapter;
                case "DLL Flexible Prototype Adapter":
                    return PluginCapabilities.CVIAdapter;
                case "Python Adapter":
                    return PluginCapabilities.PythonAdapter;
                // Any other key never returns a value: an unknown key throws
                // INVALID_ADAP_KEY_NAME, and a known but unlisted adapter throws
                // FEATURE_NOT_SUPPORTED_INVALID_ADAP with its display name.
                default:
                    // Perform some validation to check if currently we support it or not:
                    Adapter invalidAdapter;
                    try
                    {
                        invalidAdapter = engine.GetAdapterByKeyName(adapterKeyName);
                    }
                    catch(Exception)
                    {
                        throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                            engine,
                            "INVALID_ADAP_KEY_NAME",
                            adapterKeyName));
                    }
                    throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "FEATURE_NOT_SUPPORTED_INVALID_ADAP",
                        invalidAdapter.DisplayName));
            }
        }

        /// <summary>
        /// Edits the IO configuration.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="pluginId">
        /// Plugin ID.
        /// </param>
        /// <param name="serializedData">
        /// Serialized Data containing the IO Config features.
        /// </param>
        /// <param name="fileName">
        /// File Name for temp file to be created.
        /// </param>
        /// <param name="parentWindowHandle">
        /// Parent Window Handle in Long format.
        /// </param>
        /// <param name="updatedConfigInfo">
        /// IO Config New Updated Info. If no change, this can be null.
        /// </param>
        /// <returns>
        /// True/False depending on whether the IO configuration has been modified or not.
        /// </returns>
        public static bool EditIOConfiguration(
            Engine engine,
            string pluginId,
            byte[] serializedData,
            string fileName,
            long parentWindowHandle,
            out IOConfiguration updatedConfigInfo)
        {
            // Set before any throw so the out parameter is always assigned.
            updatedConfigInfo = null;

            if (!TryGetPluginById(engine, pluginId, out IIOConfigurationPluginInternal plugin, out string errMsg))
            {
                throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "FAILED_TO_OPEN_SFP",
                    errMsg));
            }

            try
            {
                // The file is written to and read back from the TestStand temp folder; filePath
                // must match where DeserializeToFile writes for the timestamp check to work.
                string tempPath = engine.GetTestStandPath(TestStandPaths.Temp);
                string filePath = Path.Combine(tempPath, fileName);

                // Deserialize to a temporary file
                string deserializedFilePath = plugin.DeserializeToFile(
                    GetSelectedVersionByPluginId(pluginId, engine),
                    serializedData,
                    tempPath,
                    fileName,
                    true);

                // Get timeStamp before modal edit
                DateTime originalTimeStamp = new FileInfo(filePath).LastWriteTime;

                // Edit the IO configuration
                EditIOConfiguration(engine, plugin, deserializedFilePath, parentWindowHandle, false, "");

                // Check if the file changed or if IO configuration needs to be added, and set the updatedConfigInfo accordingly:
                return GetUpdatedConfigInfo(engine, plugin, filePath, originalTimeStamp, errMsg, out updatedConfigInfo);
            }
            catch (Exception ex)
            {
                // Any failure in deserialize, edit or change detection surfaces as
                // FAILED_TO_OPEN_SFP.
                throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "FAILED_TO_OPEN_SFP",
                    ex.Message));
            }
        }

        /// <summary>
        /// Edits the IO configuration.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="plugin">
        /// Plugin to Edit.
        /// </param>
        /// <param name="filePath">
        /// File Path of the file to be edited.
        /// </param>
        /// <param name="parentWindowHandle">
        /// Parent Window Handle.
        /// </param>
        /// <param name="isPinAware">
        /// Flag to indicate whether the sfp is pin aware or not.
        /// </param>
        /// <param name="pinMapFilePath">
        /// PinMap File Path if sfp is pin aware.
        /// </param>
        internal static void EditIOConfiguration(
            IEngine engine,
            IIOConfigurationPluginInternal plugin,
            string filePath,
            long parentWindowHandle,
            bool isPinAware = false,
            string pinMapFilePath = "")
        {
            // A supplied plugin is used as is; only a null plugin triggers a search by file
            // contents.
            if (plugin == null && !TryGetPluginForFile(filePath, engine, out plugin, out string errMsg))
            {
                string resourceErrMessage = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "PLUGIN_FOR_FILE_NOT_FOUND",
                    filePath);

                throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "FAILED_TO_OPEN_SFP",
                    resourceErrMessage));
            }

            // Check if the plugin supports modal edit mode:
            try
            {
                // Throws with a localized message when editing is unsupported, which the catch
                // below rewraps.
                if (IsRuntimeCapabilitySupported(engine, plugin, PluginRuntimeCapabilities.SupportsEdit))
                {
                    // Called only after the capability check passed; the round-trip call is
                    // expected to return once the user finishes editing.
                    plugin.LaunchApplicationForRoundTrip(
                        GetSelectedVersionByPluginId(plugin.ID, engine),
                        filePath,
                        pinMapFilePath,
                        parentWindowHandle,
                        isPinAware);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                    engine,
                    "FAILED_TO_OPEN_SFP",
                    ex.Message));
            }
        }

        /// <summary>
        /// Gets the selected version by plugin id.
        /// </summary>
        /// <param name="pluginId">
        /// Plugin Id to get the selected version for.
        /// </param>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <returns>
        /// Selected Version of the plugin.
        /// </returns>
        internal static string GetSelectedVersionByPluginId(
            string pluginId,
            IEngine engine)
        {
            // Settings are reloaded from the config file on every call, so a version changed on
            // disk is picked up without a restart.
            IOConfigurationPluginsSetting pluginsSetting = IOConfigurationPluginsSetting.GetInstance(
                engine,
                GetAllPlugins(engine));
            pluginsSetting.LoadDataFromCfgFile(engine);
            // The plugin's settings entry is used directly with no null check.
            return pluginsSetting.GetPluginInfo(pluginId).SelectedVersion;
        }

        #region Private Methods

        /// <summary>
        /// Gets all the plugins which have been loaded without error.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <returns>
        /// List of valid plugins.
        /// </returns>
        private static IEnumerable<IIOConfigurationPluginInternal> GetAllValidPlugins(IEngine engine)
        {
            return IOConfigurationPluginManager.GetInstance(engine).GetAllPluginsWhichLoadedWithoutError();
        }

        /// <summary>
        /// Gets the updated configuration info.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="plugin">
        /// Plugin.
        /// </param>
        /// <param name="filePath">
        /// ConfigFile Path.
        /// </param>
        /// <param name="originalTimeStamp">
        /// Original TimeStamp to compare for edits.
        /// </param>
        /// <param name="errMsg">
        /// Error Message if any.
        /// </param>
        /// <param name="updatedConfigInfo">
        /// Updated Config Info if Edits found.
        /// </param>
        /// <returns>True if updated config info found else false.</returns>
        private static bool GetUpdatedConfigInfo(
            Engine engine,
            IIOConfigurationPluginInternal plugin,
            string filePath,
            DateTime originalTimeStamp,
            string errMsg,
            out IOConfiguration updatedConfigInfo)
        {
            // Sleeps at least once, then polls every 100 ms until the editor releases the file;
            // there is no time limit, so a file that stays locked blocks this thread.
            do
            {
                Thread.Sleep(100);
            }
            while (IOConfigFrameworkUtil.IsFileLocked(filePath));

            // A strictly later write time counts as modified; a save within the timestamp
            // resolution of the original would be missed.
            bool modified = new FileInfo(filePath).LastWriteTime > originalTimeStamp;
            updatedConfigInfo = modified ?
                new IOConfiguration(engine, filePath, plugin, errMsg) : null;
            // The temp file is removed even when unchanged; the IOConfiguration built above is
            // created before deletion.
            File.Delete(filePath);
            return modified;
        }

        /// <summary>
        /// Gets the error message for not supported runtime capability which can be shown to end users.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="capability">
        /// Capability which is not supported.
        /// </param>
        /// <param name="plugin">
        /// Plugin which is missing the capability.
        /// </param>
        /// <param name="instrumentType">
        /// Instrument Type of the plugin.
        /// </param>
        /// <returns>
        /// Error Message.
        /// </returns>
        private static string GetErrorMsgForNotSupportedRuntimeCapability(
            IEngine engine,
            PluginRuntimeCapabilities capability,
            IIOConfigurationPlugin plugin,
            string instrumentType)
        {
            switch(capability)
            {
                case PluginRuntimeCapabilities.SupportsDebugLayout:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_DEBUG_LAYOUT",
                        plugin.DisplayName,
                        plugin.ID);
                case PluginRuntimeCapabilities.SupportsAutoLayout:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_AUTO_LAYOUT",
                        plugin.DisplayName,
                        plugin.ID);
                case PluginRuntimeCapabilities.SupportsEdit:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_MODAL_EDIT",
                        plugin.DisplayName,
                        plugin.ID);
                case PluginRuntimeCapabilities.SupportsMonitorDevice:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_MONITORING_DEVICE",
                        plugin.DisplayName,
                        plugin.ID,
                        instrumentType);
                case PluginRuntimeCapabilities.SupportsMonitorConfig:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_MONITORING_CONFIG",
                        plugin.DisplayName,
                        plugin.ID);
                case PluginRuntimeCapabilities.SupportsEditInTestStand:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_DOES_NOT_SUPPORT_EDIT",
                        plugin.DisplayName,
                        plugin.ID);
                // Unlisted runtime capabilities produce an empty message, so the resulting
                // exception has no text.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Gets the error message for not supported instrument capability which can be shown to end users.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="capability">
        /// Capability which is not supported.
        /// </param>
        /// <param name="instrumentType">
        /// Instrument Type of the plugin.
        /// </param>
        /// <returns>
        /// Error Message.
        /// </returns>
        private static string GetErrorMsgForNotSupportedCapability(
            IEngine engine,
            string instrumentType,
            PluginCapabilities capability)
        {
            // All adapter capabilities share one resource key and differ only in the display name
            // inserted.
            switch(capability)
            {
                case PluginCapabilities.DotNetAdapter:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_ADAPTER_CAPABILITY",
                        instrumentType,
                        ".NET");
                case PluginCapabilities.GAdapter:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_ADAPTER_CAPABILITY",
                        instrumentType,
                        "LabVIEW");
                case PluginCapabilities.LVNxgAdapter:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_ADAPTER_CAPABILITY",
                        instrumentType,
                        "LabVIEW NXG");
                case PluginCapabilities.PythonAdapter:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_ADAPTER_CAPABILITY",
                        instrumentType,
                        "Python");
                case PluginCapabilities.CVIAdapter:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_ADAPTER_CAPABILITY",
                        instrumentType,
                        "C/C++ DLL or LabWindows/CVI");
                case PluginCapabilities.SupportsSequenceContext:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_CAPABILITY",
                        instrumentType,
                        capability.ToString());
                case PluginCapabilities.SupportsPinMap:
                    return IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "INSTR_DOES_NOT_SUPPORT_CAPABILITY",
                        instrumentType,
                        capability.ToString());
                // Unlisted capabilities give an empty message.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Checks if runtime capability is supported.
        /// </summary>
        /// <param name="engine">
        /// TestStand Engine Instance.
        /// </param>
        /// <param name="plugin">
        /// Plugin.
        /// </param>
        /// <param name="capability">
        /// Runtime Capability to check for.
        /// </param>
        /// <param name="instrumentType">
        /// Instrument Type to perform the check against.
        /// </param>
        /// <returns>
        /// True/False depending on whether supported or not.
        /// </returns>
        private static bool IsRuntimeCapabilitySupported(
            IEngine engine,
            IIOConfigurationPlugin plugin,
            PluginRuntimeCapabilities capability,
            string instrumentType = "")
        {
            // Returns true or throws; never returns false, so callers' if-blocks only guard
            // against the exception path.
            if (plugin.IsRuntimeCapabilitySupported(instrumentType, capability))
            {
                return true;
            }

            var errMsg = GetErrorMsgForNotSupportedRuntimeCapability(
                engine,
                capability,
                plugin,
                instrumentType);

            throw new Exception(errMsg);
        }

        /// <summary>
        /// Gets the auto-create variable location from the station options.
        /// </summary>
        /// <param name="engine">TestStand Engine Instance.</param>
        /// <returns>Auto-create variable location.</returns>
        public static AutoCreateVariableLocationOptions GetVariableLocationFromSettings(IEngine engine)
        {
            return engine.StationOptions.AutoCreateVariableLocation;
        }
        #endregion

        /// <summary>
        /// Launches the plugin's application to monitor a device.
        /// </summary>
        /// <param name="pluginId">Plugin ID.</param>
        /// <param name="aliasName">Alias name of the device to be monitored.</param>
        /// <param name="instrumentType">Instrument type.</param>
        /// <param name="engine">TestStand Engine</param>
        public static void MonitorSfp(string pluginId, string aliasName, string instrumentType, IEngine engine)
        {
            // All failures are rewrapped as FAILED_TO_MONITOR_DEVICE with the alias and inner
            // message.
            try
            {
                if (!IOConfigFrameworkUtil.IsInstrumentStudioInstalled(engine))
                {
                    var errMsg = IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                                            engine,
                                            "INSTRUMENT_STUDIO_PLUGIN_NOT_FOUND");
                    throw new Exception(errMsg);
                }

                if (TryGetPluginById(engine, pluginId, out IIOConfigurationPluginInternal plugin, out string errorMsg))
                {
                    // The instrument type is passed so the plugin can decline monitoring for
                    // specific instrument types.
                    if (IsRuntimeCapabilitySupported(engine, plugin, PluginRuntimeCapabilities.SupportsMonitorDevice, instrumentType))
                    {
                        plugin.LaunchApplicationAndMonitorDevice(GetSelectedVersionByPluginId(pluginId, engine), aliasName);
                    }
                }
                else
                {
                    throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "PLUGIN_WITH_ID_NOT_FOUND",
                        pluginId));
                }
            }
            catch(Exception ex)
            {
                throw new Exception(IOConfigFrameworkUtil.GetLocalizedErrorMessage(
                        engine,
                        "FAILED_TO_MONITOR_DEVICE",
                        aliasName,
                        ex.Message));
            }
        }
    }
}
