/*
 * Static helpers for the I/O configuration steps. They mark whether a step's plugin is installed,
 * cache per-attribute metadata fetched from a plugin, build session descriptions and file names,
 * and look up localized resource strings. Every localized-message method goes through the private
 * RStringFormat, which falls back to the key itself when the engine has no string for it. The
 * Instrument Studio check reads the 64-bit registry view through GetInstrumentStudioRegistryKey
 * and reports each missing piece by throwing an exception with a localized message.
 */
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public static class IOConfigFrameworkUtil
    {
        /// <summary>
        /// Selects the layout that GetFormattedSessionDescription returns; ConciseWithId and
        /// VerboseWithId have no case there and produce an empty string.
        /// </summary>
        public enum DescriptionType
        {
            Verbose,
            WithoutSessionName,
            Concise,
            ConciseWithName,
            ConciseWithId,
            VerboseWithId
        }

        /// <summary>
        /// Sets the step's IsPluginInstalled attribute to whether the plugin ID stored on the first
        /// IOConfigurations element resolves to a plugin; a step without that property is left
        /// unchanged.
        /// </summary>
        public static void IsPluginInstalled(
            IEngine engine,
            Step step)
        {
            var setupPropObj = step.AsPropertyObject();
            if (!setupPropObj.Exists(IOConfigsConstants.IOConfigurationsLookup))
            {
                return;
            }

            // Only the first configuration element is consulted; any further elements do not
            // affect the result.
            var propObj = setupPropObj.GetPropertyObject(IOConfigsConstants.IOConfigurationsLookup).GetPropertyObjectByOffset(0);
            var isPluginInstalled = IOConfigFrameworkHelper.TryGetPluginById(engine,
                propObj.GetValString(IOConfigsConstants.PluginIdLookup, 0),
                out _,
                out _);
            step.AsPropertyObject().Attributes.SetValBoolean("IsPluginInstalled", 1, isPluginInstalled);
        }

        /// <summary>
        /// Adds an AttributeInfo for each attribute whose key (ChannelName followed by ID) is not
        /// yet in attributeInfos. The dictionary belongs to the caller and accumulates across
        /// calls, so an attribute already present is neither queried from the plugin again nor
        /// replaced.
        /// </summary>
        public static void PopulateAttributesInformation(
            IIOConfigurationPluginInternal plugin,
            ulong sessionIndex,
            byte[] serializedData,
            IEnumerable<IAttribute> attributes,
            IDictionary<string, AttributeInfo> attributeInfos,
            string instrumentType,
            string instrumentModel)
        {
            foreach (var attribute in attributes)
            {
                if (!attributeInfos.ContainsKey(GetAttributeID(attribute)))
                {
                    AttributeInfo attributeInfo;
                    var channelNames = new List<string>();
                    // Channel names are requested from the plugin only for channel-based
                    // attributes; other attributes get an empty list.
                    if (attribute.IsChannelBased)
                    {
                        channelNames.AddRange(plugin.GetChannelNamesForAttributeEx(sessionIndex, serializedData, instrumentType, instrumentModel, attribute.ID));
                    }
                    switch (attribute.Type)
                    {
                        case AttributeDataType.Float64:
                        case AttributeDataType.Int32:
                        case AttributeDataType.UInt32:
                        case AttributeDataType.Int64:
                        case AttributeDataType.UInt64:
                            // All five numeric types share one range query, and the tuple's first
                            // and second items are passed to NumericAttributeInfo in that order.
                            var range = plugin.GetRangeForAttributes(instrumentType, instrumentModel, attribute.ID);
                            attributeInfo = new NumericAttributeInfo(attribute,
                                channelNames,
                                range.Item1,
                                range.Item2);
                            break;
                        case AttributeDataType.String:
                            attributeInfo = new AttributeInfo(attribute,
                                channelNames);
                            break;
                        case AttributeDataType.Enumeration:
                            // ToList enumerates the plugin's enum sequence once, at this point.
                            var enums = plugin.GetEnumValuesForAttribute(instrumentType, instrumentModel, attribute.ID);
                            attributeInfo = new EnumAttributeInfo(attribute,
                                channelNames,
                                enums.ToList());
                            break;
                        // Types without a specific case get the same plain AttributeInfo as
                        // strings, holding only the channel names.
                        default:
                            attributeInfo = new AttributeInfo(attribute,
                                channelNames);
                            break;
                    }

                    attributeInfos.Add(GetAttributeID(attribute), attributeInfo);
                }
            }
        }

        public static bool IsStepOfCreateSessionType(Step step)
        {
            return step.StepType.Name == IOConfigsConstants.CreateSessionStepTypeName;
        }

        public static bool IsStepOfApplySessionType(Step step)
        {
            return step.StepType.Name == IOConfigsConstants.ApplySessionStepTypeName;
        }

        public static bool IsStepofApplySessionAndTakeMeasurementsType(Step step)
        {
            return step.StepType.Name == IOConfigsConstants.ApplySessionAndTakeMeasurementsStepTypeName;
        }

        /// <summary>
        /// Builds the dictionary key by plain concatenation: channel "ch0" and ID 1250 give
        /// "ch01250", while an empty or null channel name yields just the ID digits.
        /// </summary>
        private static string GetAttributeID(IAttribute attr)
        {
            return attr.ChannelName + attr.ID;
        }

        /// <summary>
        /// A non-empty sessionDescription replaces both generated forms; otherwise they are built
        /// from type, location and model, plus the channel only when one is given. For type "DMM",
        /// location "Dev1", model "4081" and no channel, Verbose with alias "Meter" returns "Meter
        /// {Type:DMM; Location:Dev1; Model:4081}" and Concise returns "DMM;Dev1;4081".
        /// </summary>
        public static string GetFormattedSessionDescription(
            DescriptionType type,
            string aliasName,
            string instrumentType,
            string modelName,
            string location,
            string channelName,
            string sessionDescription)
        {
            string detailedDescription;
            string briefDescription;
            if (string.IsNullOrEmpty(sessionDescription))
            {
                if (string.IsNullOrEmpty(channelName))
                {
                    detailedDescription = string.Concat("Type:", instrumentType, "; Location:", location, "; Model:", modelName);
                    briefDescription = string.Concat(instrumentType, ";", location, ";", modelName);
                }
                else
                {
                    detailedDescription = string.Concat("Type:", instrumentType, "; Location:", location, "; Model:", modelName, "; Channel(s):",
                        channelName);
                    briefDescription = string.Concat(instrumentType, ";", location, ";", modelName, ";", channelName);
                }
            }
            else
            {
                detailedDescription = briefDescription = sessionDescription;
            }
            switch (type)
            {
                case DescriptionType.Verbose:
                    return aliasName + " {" + detailedDescription + "}";
                case DescriptionType.WithoutSessionName:
                    return detailedDescription;
                case DescriptionType.Concise:
                    return briefDescription;
                case DescriptionType.ConciseWithName:
                    return aliasName + " {" + briefDescription + "}";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Turns a display name into a file name: "Bench [x]" with extension "xml" gives
        /// "Bench.xml". The extension is passed without its dot.
        /// </summary>
        public static string GetFileNameFromDisplayName(string ioConfigDisplayName, string extension)
        {
            return StripTimeStampIfPresent(ioConfigDisplayName) + "." + extension;
        }

        /// <summary>
        /// Cuts at the first '[' and trims whitespace, so everything after that bracket is dropped
        /// even if it is not a timestamp; names without '[' are only trimmed.
        /// </summary>
        private static string StripTimeStampIfPresent(string ioConfigDisplayName)
        {
            var index = ioConfigDisplayName.IndexOf('[');
            if (index != -1)
            {
                return ioConfigDisplayName.Substring(0, index).Trim();
            }
            return ioConfigDisplayName.Trim();
        }

        /// <summary>
        /// Returns the file-name part of path, including the extension only when getExtension is
        /// true.
        /// </summary>
        public static string GetIOConfigName(string path, bool getExtension = false)
        {
            if (!getExtension)
            {
                return System.IO.Path.GetFileNameWithoutExtension(path);
            }
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// Reads key from the IO_CONFIG_ERROR_MSGS category and formats it with args.
        /// </summary>
        public static string GetLocalizedErrorMessage(IEngine engine, string key, params object[] args)
        {
            return RStringFormat(engine, "IO_CONFIG_ERROR_MSGS", key, args);
        }

        public static string GetLocalizedStr(IEngine engine, string category, string key, params object[] args)
        {
            return RStringFormat(engine, category, key, args);
        }

        /// <summary>
        /// Yields an empty string for a session variable that counts as not configured, and the
        /// Concise description otherwise, so an explicit description still takes priority over
        /// type, location and model.
        /// </summary>
        public static string GetIOSessionVariableDesc(
            IEngine engine,
            bool isAutoCreated,
            int numSweepableAttrs,
            string aliasName,
            string instrumentType,
            string modelName,
            string location,
            string channelName,
            string sessionDescription)
        {
            return IsIOSessionVarNotConfigured(isAutoCreated,
                numSweepableAttrs,
                instrumentType,
                modelName) ? string.Empty : GetFormattedSessionDescription(DescriptionType.Concise,
                aliasName,
                instrumentType,
                modelName,
                location,
                channelName,
                sessionDescription);
        }

        /// <summary>
        /// A variable counts as not configured only when all three hold: it was not auto-created,
        /// it has no sweepable attributes, and its instrument type or model is blank. An
        /// auto-created variable, or one with any sweepable attribute, is always treated as
        /// configured.
        /// </summary>
        public static bool IsIOSessionVarNotConfigured(
            bool isAutoCreated,
            int numSweepableAttrs,
            string instrumentType,
            string modelName)
        {
            return !isAutoCreated && numSweepableAttrs == 0 && (string.IsNullOrWhiteSpace(instrumentType) || string.IsNullOrWhiteSpace(modelName));
        }

        /// <summary>
        /// Looks up symbol in the engine's resource strings for category and formats it with args;
        /// found reports whether the lookup succeeded.
        /// </summary>
        private static string RStringFormat(
            IEngine engine,
            string category,
            string symbol,
            out bool found,
            params object[] args)
        {
            var value = engine.GetResourceString(category, symbol, "", out var isFound);
            found = isFound;
            if (!found)
            {
                // A missing resource returns the symbol itself, so callers still get a non-empty
                // text naming the key.
                return symbol;
            }
            // A format error, such as a placeholder index beyond the supplied args, is caught and
            // turned into a descriptive string instead of propagating.
            try
            {
                return string.Format(value, args);
            }
            catch
            {
                return "Error formatting \"" + value + "\" with args " + args;
            }
        }

        private static string RStringFormat(
            IEngine engine,
            string category,
            string symbol,
            params object[] args)
        {
            return RStringFormat(engine, category, symbol, out _, args);
        }

        /// <summary>
        /// Verifies Instr Studio is installed else throws exception with the description error
        /// </summary>
        /// <param name="engine"></param>
        /// <returns></returns>
        internal static bool IsInstrumentStudioInstalled(IEngine engine)
        {
            // The key is disposed when the method exits; a null key means no versioned Instrument
            // Studio key was found or the registry read failed.
            using var key = GetInstrumentStudioRegistryKey(out var registryKeyLocation);
            if (key == null)
            {
                throw new Exception(GetLocalizedErrorMessage(engine, "MISSING_INSTRUMENT_STUDIO_REGISTRY_KEY"));
            }
            var path = key.GetValue("Path") as string;
            if (path == null)
            {
                // Joins "HKLM" with the key location and turns backslashes into forward slashes
                // for display in the error message.
                var pathRegistryInstrStudio = Path.Combine("HKLM", registryKeyLocation).Replace("\\", "/");
                throw new Exception(GetLocalizedErrorMessage(engine, "MISSING_INSTRUMENT_STUDIO_PATH_REGISTRY_VALUE", pathRegistryInstrStudio));
            }
            var instrumentStudioPath = Path.Combine(path, "InstrumentStudio.exe");
            // Returns true only when the executable exists under the registered folder; every
            // other path throws, so callers never receive false.
            if (File.Exists(instrumentStudioPath))
            {
                return true;
            }
            throw new Exception(GetLocalizedErrorMessage(engine, "INSTRUMENT_STUDIO_PATH_ERROR", instrumentStudioPath));
        }


        /// <summary>
        /// Tries opening the specified file to check if it is in use(exclusive mode)
        /// </summary>
        internal static bool IsFileLocked(string filePath)
        {
            FileStream stream = null;

            // Only IOException counts as locked. A missing file also returns true, because
            // FileNotFoundException derives from IOException, while other exceptions such as
            // UnauthorizedAccessException propagate.
            try
            {
                var file = new FileInfo(filePath);
                // FileShare.None makes the open fail while any other handle is open on the file,
                // and read-write access also requires write permission.
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is: still being written to or being processed by another thread
                return true;
            }
            finally
            {
                // The probe handle is closed at once, so the check itself does not keep the file
                // locked.
                stream?.Close();
            }

            return false;
        }

        /// <summary>
        /// Uses ordinal comparison, so no culture rules apply; two nulls compare equal.
        /// </summary>
        internal static bool StringEqualsIgnoreCase(string str1, string str2)
        {
            return string.Equals(str1, str2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// gets the relevant registry key of Instrument Studio
        /// </summary>
        /// <returns>registry key of Instrument Studio</returns>
        private static Microsoft.Win32.RegistryKey GetInstrumentStudioRegistryKey(out string registryKeyLocation)
        {
            // Stays empty unless a versioned subkey is found, so the location is only meaningful
            // when a key is returned.
            registryKeyLocation = string.Empty;

            // Use Registry64 to read the 64-bit view of the registry on both 32-bit and 64-bit operating systems.
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\National Instruments");
                    // Collects the suffixes after "InstrumentStudio " and keeps the greatest by
                    // string comparison. With no matching subkeys Max returns null, and a missing
                    // National Instruments key also yields null through the null-conditional.
                    var instrStudioVerSubkey = key?.GetSubKeyNames().Where(subkey => subkey.StartsWith("InstrumentStudio "))
                        .Select(subkey => subkey.Substring("InstrumentStudio ".Length)).Max();
                    if (instrStudioVerSubkey == null)
                    {
                        return null;
                    }

                    var currentVersionSubkey = Path.Combine("InstrumentStudio " + instrStudioVerSubkey, "CurrentVersion");
                    registryKeyLocation = Path.Combine(@"SOFTWARE\National Instruments", currentVersionSubkey);
                    // The returned subkey remains open after key and baseKey are disposed; the
                    // caller owns it and must dispose it.
                    return key.OpenSubKey(currentVersionSubkey);
                }
            }
            catch (Exception)
            {
                // Any registry error, including denied access, is reported the same way as a
                // missing key.
                return null;
            }
        }
    }
}
