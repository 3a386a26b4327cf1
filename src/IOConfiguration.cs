/*
 * Wraps an IO configuration file on disk, loads it through a plugin, and exposes its sessions and
 * attributes as TestStand PropertyObjects and as text descriptions. Assigning a plugin reads the
 * file into a UTF-8 string, and assigning that string rebuilds the session list, so the plugin
 * must be in place before any data is loaded. Each IOSessionInfo keeps a back reference to its
 * IOConfiguration and reads the plugin and serialized data through it. AttributeInfo and its enum
 * and numeric subclasses hold per-attribute data that sessions write into their PropertyObjects.
 * Load failures are recorded in a load state rather than thrown, and GetDescription turns that
 * state into user-facing text.
 */
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public class IOConfiguration
    {
        #region enums
        /// <summary>
        /// Result of the last load attempt, set by the constructor and SetSerializedData and read
        /// by GetDescription to pick the message to show.
        /// </summary>
        public enum LoadState
        {
            Loaded,
            FailedAsFileLocked,
            FailedAsFileUnsupported,
            FailedAsErrorOccured
        }
        #endregion

        #region Variables
        /// <summary>
        /// Plugin output decoded as UTF-8; null until a load succeeds, and left unchanged when a
        /// later load fails.
        /// </summary>
        private string _mSerializedDataStr;
        /// <summary>
        /// Text shown for FailedAsErrorOccured, filled from the caught exception in
        /// SetSerializedData or by the plugin lookup in Refresh.
        /// </summary>
        private string _mErrorMessage;
        /// <summary>
        /// Set to null by Cleanup; calls made after that, such as GetDescription, pass null on to
        /// the helpers.
        /// </summary>
        private Engine _mEngine;
        private IIOConfigurationPluginInternal _mPlugin;
        #endregion

        #region Properties
        #region Public Properties
        public string PathOnDisk { get; private set; }
        public string ShortPath
        {
            get { return GetShortPath(); }
        }

        public Engine Engine => _mEngine;

        private string GetShortPath()
        {
            // An empty path yields an empty string rather than a shortened depot path.
            if (String.IsNullOrEmpty(PathOnDisk))
            {
                return String.Empty;
            }

            string sharedDirectory = IOConfigsConstants.ImportDepotRelativePath;
            int lastIndex = sharedDirectory.LastIndexOf('\\');
            // Keeps the first 19 characters of the shared directory path and its last segment with
            // the leading backslash. For the import depot path that gives "%public%\Documents\...\IO
            // Configurations"; the file name is then appended, so ShortPath never reflects the
            // file's real directory.
            string directory = sharedDirectory.Substring(0, 19) + "..." + sharedDirectory.Substring(lastIndex, (sharedDirectory.Length - lastIndex));
            string filename = Path.GetFileName(PathOnDisk);
            return Path.Combine(directory, filename);
        }

        public LoadState CurrentLoadState { get; private set; }
        public String DisplayName { get; private set; }

        public string IconPath { get; private set; }

        public IIOConfigurationPluginInternal Plugin
        {
            get { return _mPlugin; }
            // Assigning a plugin with the same ID as the current one, ignoring case, does nothing,
            // so re-reading the same file goes through Refresh, which calls SetSerializedData
            // directly. Any other assignment reloads the file and looks up the icon for the new
            // plugin ID.
            private set
            {
                if (_mPlugin != null && value != null && IOConfigFrameworkUtil.StringEqualsIgnoreCase(_mPlugin.ID, value.ID))
                {
                    // The propId of _mPlugin and value are same
                    return;
                }
                _mPlugin = value;
                SetSerializedData();
                IconPath = IOConfigFrameworkHelper.GetIconPath(_mEngine, _mPlugin.ID);
            }
        }

        public string SerializedDataStr
        {
            get { return _mSerializedDataStr; }
            // Equal strings are ignored, so re-reading an unchanged file keeps the existing
            // IOSessionInfo objects; any change discards them and rebuilds Sessions from the new
            // data.
            private set
            {
                if (_mSerializedDataStr == value)
                {
                    return;
                }
                _mSerializedDataStr = value;
                UpdateSessionInfo();
            }
        }

        /// <summary>
        /// Cleared and refilled in place by UpdateSessionInfo, so callers holding this list see its
        /// contents replaced.
        /// </summary>
        public List<IOSessionInfo> Sessions { get; } = new List<IOSessionInfo>();

        #endregion
        #endregion

        #region Constructor
        /// <summary>
        /// UpdateName runs first so PathOnDisk and DisplayName exist even when loading fails;
        /// assigning Plugin then reads the file and sets CurrentLoadState.
        /// </summary>
        public IOConfiguration(Engine engine, string path, IIOConfigurationPluginInternal plugin, string errMsg)
        {
            _mEngine = engine;
            _mErrorMessage = errMsg;
            PathOnDisk = path;
            UpdateName(path);
            // With no plugin, the file is unsupported and SerializedDataStr stays null.
            if (plugin != null)
            {
                Plugin = plugin;
            }
            else
            {
                CurrentLoadState = LoadState.FailedAsFileUnsupported;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Drops the engine reference before requesting a .NET collection, so this object no longer
        /// keeps the engine alive; the local copy is needed because the field is already null when
        /// the call is made. A second call finds null and does nothing.
        /// </summary>
        public void Cleanup()
        {
            IEngine engine = _mEngine;
            _mEngine = null;
            if (engine != null)
            {
                engine.DoDotNetGarbageCollection(1);
            }
        }

        /// <summary>
        /// Without a plugin, asks the helper to match one to the file; on success the Plugin setter
        /// loads the data, on failure the lookup's message replaces _mErrorMessage and the load
        /// state stays as it was. With a plugin, only the file is re-read.
        /// </summary>
        internal void Refresh()
        {
            if (Plugin == null)
            {
                IIOConfigurationPluginInternal plugin;
                if (IOConfigFrameworkHelper.TryGetPluginForFile(PathOnDisk, _mEngine, out plugin, out _mErrorMessage))
                {
                    Plugin = plugin;
                }
            }
            else
            {
                SetSerializedData();
            }
        }

        /// <summary>
        /// The /select switch with the quoted path opens the containing folder with this file
        /// selected; the quotes keep paths that contain spaces in one argument.
        /// </summary>
        public void OpenInExplorer()
        {
            string args = "/select, \"" + PathOnDisk + "\"";
            Process.Start("explorer.exe", args);
        }

        /// <summary>
        /// Builds a TestStand object of the configuration type. The file is expected to exist when
        /// this is called, since the extension and last write time are read from PathOnDisk;
        /// PluginId is written as null when no plugin was found, and the timestamp uses the
        /// invariant culture, so it does not vary with the machine's locale.
        /// </summary>
        public PropertyObject ToPropertyObject(IEngine engine)
        {
            //Root page
            PropertyObject root = engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, false, IOConfigsConstants.ConfigurationTypeName, 0);

            //Display name
            root.SetValString("DisplayName", 0, IOConfigFrameworkUtil.GetLocalizedStr(engine,
                "IO_CONFIGURATION_STEPTYPE", "DEFAULT_CONFIGURATION_NAME_FORMAT", DisplayName));

            //Plugin Id
            root.SetValString("PluginId", 0, Plugin?.ID);

            //Serialized Data
            root.SetValString("SerializedData", 0, SerializedDataStr);

            // Extension
            root.SetValString("Extension", 0, Path.GetExtension(PathOnDisk).TrimStart('.'));

            // Timestamp
            root.SetValString("TimeStamp", 0, new FileInfo(PathOnDisk).LastWriteTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

            //Load Sessions
            int index = 0;
            // Sessions go into the IOSessions array in list order at consecutive offsets, so array
            // positions match Sessions indices.
            foreach (IOSessionInfo session in Sessions)
            {
                PropertyObject sessionPropObj = session.ToPropertyObject(engine);
                root.GetPropertyObject("IOSessions", 0).SetPropertyObjectByOffset(index++, 1, sessionPropObj);
            }

            return root;
        }

        /// <summary>
        /// Loaded gives a multi-line summary; each failed state maps to a localized error message,
        /// with the path and, for FailedAsErrorOccured, the stored error text passed as arguments.
        /// </summary>
        public string GetDescription()
        {
            string description = string.Empty;
            switch (CurrentLoadState)
            {
                case LoadState.Loaded:
                    description = GetDescriptionForLoadedConfig();
                    break;
                case LoadState.FailedAsFileLocked:
                    description = IOConfigFrameworkUtil.GetLocalizedErrorMessage(_mEngine, "FILE_LOCKED");
                    break;
                case LoadState.FailedAsFileUnsupported:
                    description = IOConfigFrameworkUtil.GetLocalizedErrorMessage(_mEngine, "FILE_NOT_SUPPORTED", PathOnDisk);
                    break;
                case LoadState.FailedAsErrorOccured:
                    description = IOConfigFrameworkUtil.GetLocalizedErrorMessage(_mEngine, "ERROR_LOADING_IOCONFIG_INFO", PathOnDisk, _mErrorMessage);
                    break;
            }
            return description;
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Changes only the path and display name; the serialized data and sessions stay as they
        /// are until the next Refresh.
        /// </summary>
        internal void UpdateName(string filePath)
        {
            PathOnDisk = filePath;
            DisplayName = IOConfigFrameworkUtil.GetIOConfigName(filePath, false);
        }
        #endregion

        #region Private Methods
        private string GetDescriptionForLoadedConfig()
        {
            int sessionCount = Sessions.Count;
            // The capacity of sessionCount + 2 is only a starting size in characters; the builder
            // grows as needed.
            StringBuilder sb = new StringBuilder(sessionCount + 2);
            sb.AppendLine("Path\t: " + PathOnDisk);
            sb.AppendLine("Session(s): " + sessionCount);
            for (int i = 0; i < sessionCount; i++)
            {
                sb.AppendLine(Sessions[i].GetDescription(IOConfigFrameworkUtil.DescriptionType.ConciseWithName));
            }
            // TrimEnd(null) strips trailing whitespace, including the newline after the last line.
            // With two sessions the result is four lines: the path, the count 2, then one concise
            // line per session.
            return sb.ToString().TrimEnd(null);
        }

        /// <summary>
        /// A locked file leaves the previous data and sessions in place and only changes the state.
        /// </summary>
        private void SetSerializedData()
        {
            if (Plugin == null)
            {
                CurrentLoadState = LoadState.FailedAsFileUnsupported;
                return;
            }
            if (IOConfigFrameworkUtil.IsFileLocked(PathOnDisk))
            {
                CurrentLoadState = LoadState.FailedAsFileLocked;
                return;
            }
            try
            {
                // Assigning SerializedDataStr runs UpdateSessionInfo inside this try, so a failure
                // while building sessions also lands in the catch, after the new string has
                // already been stored.
                SerializedDataStr = Encoding.UTF8.GetString(Plugin.SerializeFromFile(IOConfigFrameworkHelper.GetSelectedVersionByPluginId(Plugin.ID, _mEngine), PathOnDisk));
                CurrentLoadState = LoadState.Loaded;
            }
            catch (Exception e)
            {
                CurrentLoadState = LoadState.FailedAsErrorOccured;
                _mErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Needs Plugin and a non-null SerializedDataStr; it runs only from the SerializedDataStr
        /// setter, which SetSerializedData reaches after checking the plugin.
        /// </summary>
        private void UpdateSessionInfo()
        {
            byte[] data = Encoding.UTF8.GetBytes(SerializedDataStr);
            ulong sessionCount = Plugin.GetCreatableSessionCount(data);
            //clear sessionInfo
            Sessions.Clear();
            // Session indices run from 0 to count minus 1; a count of 0 leaves Sessions empty.
            for (ulong sessionIndex = 0; sessionIndex < sessionCount; sessionIndex++)
            {
                ISessionInformation sessionInformation = Plugin.GetSessionInformation(data, sessionIndex);
                IOSessionInfo sessionInfo = new IOSessionInfo(this, sessionIndex, sessionInformation);
                // The full attribute list comes from the serialized data for this index, while
                // sweepable attributes are looked up by the session's instrument type and model.
                sessionInfo.PopulateAttributesAndCustomPanelInfo(Plugin, data, Plugin.GetAttributes(data, sessionIndex, AttributeFilter.AFilterNone), Plugin.GetSweepableAttributes(sessionInfo.SessionInformation.InstrumentType, sessionInfo.SessionInformation.InstrumentModel));
                Sessions.Add(sessionInfo);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Opens the editor for this file with no plugin given, then reloads only when forceRefresh
        /// is set; without it the object keeps its old data even if the file changed.
        /// </summary>
        public void ShowSfPAndRefresh(IEngine engine, bool forceRefresh)
        {
            IOConfigFrameworkHelper.EditIOConfiguration(engine, /*plugin:*/null, this.PathOnDisk, engine.AppMainHwnd, false, "");
            if (forceRefresh)
            {
                this.Refresh();
            }
        }
        #endregion
    }

    /// <summary>
    /// One session of a loaded configuration, identified by its position in the plugin's session
    /// list; the plugin, editor name and serialized data are read through ParentConfig each time
    /// they are used, so they follow later changes to the parent.
    /// </summary>
    public class IOSessionInfo
    {
        #region Variables
        /// <summary>
        /// Computed once in the constructor and never refreshed afterwards.
        /// </summary>
        private readonly string _mSessionDescription;
        #endregion

        #region Properties

        private IOConfiguration ParentConfig { get; }
        private ulong Index { get; }
        private string PluginId
        {
            get { return ParentConfig.Plugin.ID; }
        }
        private string EditorName
        {
            get { return ParentConfig.Plugin.EditorName; }
        }

        public ISessionInformation SessionInformation { get; }
        #endregion


        public Dictionary<string, AttributeInfo> AllAttributes { get; }
        /// <summary>
        /// Filled only for sessions that are not custom panels, like AllAttributes; the keys are
        /// chosen by PopulateAttributesInformation.
        /// </summary>
        private Dictionary<string, AttributeInfo> SweepableAttributes { get; }

        #region Constructor
        /// <summary>
        /// ParentConfig must be set before GetSessionDescription runs, because that method reads
        /// the plugin version through it.
        /// </summary>
        public IOSessionInfo(IOConfiguration parentConfig, ulong index, ISessionInformation sessionInformation)
        {
            this.ParentConfig = parentConfig;
            this.Index = index;
            this.SessionInformation = sessionInformation;
            this.AllAttributes = new Dictionary<string, AttributeInfo>();
            this.SweepableAttributes = new Dictionary<string, AttributeInfo>();
            this._mSessionDescription = GetSessionDescription(sessionInformation);
        }

        private string GetSessionDescription(ISessionInformation sessionInfo)
        {
            System.Version sessionDescriptionAllowedVersion = new System.Version(2, 0, 0, 0);
            System.Version pluginVersion = new System.Version(ParentConfig.Plugin.Version);
            if (pluginVersion < sessionDescriptionAllowedVersion)
            {
                return String.Empty;
            }
            var property = sessionInfo.GetType().GetProperty("Description");
            if (property != null)
            {
                return property.GetValue(sessionInfo, null) as String;
            }
            throw new InvalidProgramException();
        }
        #endregion

        #region Public & Internal Methods

        /// <summary>
        /// Custom panel sessions get only panel information and keep both attribute dictionaries
        /// empty; other sessions fill AllAttributes from allAttributes and SweepableAttributes from
        /// sweepableAttributes.
        /// </summary>
        internal void PopulateAttributesAndCustomPanelInfo(IIOConfigurationPluginInternal plugin, byte[] serializedData, IEnumerable<IAttribute> allAttributes, IEnumerable<IAttribute> sweepableAttributes)
        {
            if (this.SessionInformation.IsCustomPanel)
            {
                UpdateCustomPanelInformation();
            }
            else
            {
                IOConfigFrameworkUtil.PopulateAttributesInformation(plugin, Index, serializedData, allAttributes, AllAttributes, SessionInformation.InstrumentType, SessionInformation.InstrumentModel);
                IOConfigFrameworkUtil.PopulateAttributesInformation(plugin, Index, serializedData, sweepableAttributes, SweepableAttributes, SessionInformation.InstrumentType, SessionInformation.InstrumentModel);
            }
        }

        /// <summary>
        /// Removes everything from the last dot on: Editor.exe becomes Editor, a.b.c becomes a.b,
        /// and a name with no dot is returned unchanged.
        /// </summary>
        private string GetEditorNameWithoutExt()
        {
            string editorName = EditorName;
            int lastIndex = editorName.LastIndexOf('.');
            if (lastIndex > -1)
            {
                editorName = editorName.Substring(0, lastIndex);
            }
            return editorName;
        }

        /// <summary>
        /// Custom panel details cached from the plugin; an empty description is treated as not yet
        /// loaded.
        /// </summary>
        string mCustomPanelDescription;
        string mCustomPanelLongDescription;
        string mCustomPanelName;
        string mCustomPanelRuntimeConfiguration;
        /// <summary>
        /// Stays null until UpdateCustomPanelInformation has run, which happens only for custom
        /// panel sessions.
        /// </summary>
        public string GetCustomPanelName()
        {
            return mCustomPanelName;
        }

        /// <summary>
        /// Reads ParentConfig.SerializedDataStr, which is already assigned when this runs during
        /// session rebuilding. Spaces in the panel name become underscores, so My Panel is stored
        /// as My_Panel. If the plugin returns an empty description, the cache never counts as
        /// filled and the plugin is asked again on the next call.
        /// </summary>
        void UpdateCustomPanelInformation()
        {
            if (!String.IsNullOrEmpty(mCustomPanelDescription))
            {
                return;
            }
            ICustomPanelInformation info = this.ParentConfig.Plugin.GetCustomPanelInformation(Encoding.UTF8.GetBytes(this.ParentConfig.SerializedDataStr), this.Index);
            mCustomPanelDescription = info.Description;
            mCustomPanelLongDescription = info.LongDescription;
            mCustomPanelName = info.PanelName;
            mCustomPanelName = mCustomPanelName.Replace(" ", "_");
            mCustomPanelRuntimeConfiguration = info.PanelRuntimeConfiguration;
        }

        /// <summary>
        /// CheckState is written as 0 for custom panels and 1 for all other sessions.
        /// </summary>
        public PropertyObject ToPropertyObject(IEngine engine)
        {
            //Root page
            PropertyObject root = engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, false, IOConfigsConstants.SessionDisplayInfoTypeName, 0);

            //Display name
            root.SetValString("DisplayName", 0, SessionInformation.AliasName);

            //Description
            root.SetValString("Description", 0, GetDescription(IOConfigFrameworkUtil.DescriptionType.Concise));

            //Expression
            root.SetValString("SessionExpr", 0, String.Empty);

            //CheckState
            root.SetValNumber("CheckState", 0, this.SessionInformation.IsCustomPanel ? 0 : 1);

            PropertyObject sessionData = root.Attributes.GetPropertyObject("SessionData", 0);

            sessionData.SetValNumber("Index", 0, Index);
            sessionData.SetValString("PluginId", 0, PluginId);
            sessionData.SetValString("EditorName", 0, GetEditorNameWithoutExt());
            sessionData.SetValString("SerializedData", 0, ParentConfig.SerializedDataStr);
            sessionData.SetValBoolean("IsCustomPanel", 0, SessionInformation.IsCustomPanel);
            // Custom panels overwrite the DisplayName and SerializedData written above with the
            // panel name and runtime configuration, so these writes must come after the earlier
            // ones.
            if (this.SessionInformation.IsCustomPanel)
            {
                root.SetValString("DisplayName", 0, mCustomPanelName);
                sessionData.SetValString("CustomPanelInfo.Description", 0, mCustomPanelDescription);
                sessionData.SetValString("CustomPanelInfo.LongDescription", 0, mCustomPanelLongDescription);
                sessionData.SetValString("CustomPanelInfo.PanelName", 0, mCustomPanelName);
                sessionData.SetValString("SerializedData", 0, mCustomPanelRuntimeConfiguration);
            }
            sessionData.SetValString("SessionInfo.LogicalName", 0, SessionInformation.AliasName);
            sessionData.SetValString("SessionInfo.ModelName", 0, SessionInformation.InstrumentModel);
            sessionData.SetValString("SessionInfo.Description", 1, _mSessionDescription);
            sessionData.SetValString("SessionInfo.InstrumentType", 0, SessionInformation.InstrumentType);
            sessionData.SetValString("SessionInfo.ChannelList", 0, SessionInformation.ChannelList);
            sessionData.SetValString("SessionInfo.Location", 0, SessionInformation.Location);

            //Attributes
            int index = 0;
            int sweepableIndex = 0;
            // Attributes are written in dictionary enumeration order, each array with its own
            // offset counter starting at 0.
            foreach (KeyValuePair<string, AttributeInfo> entry in AllAttributes)
            {
                PropertyObject attrPropObject = entry.Value.ToPropertyObject(engine);
                sessionData.GetPropertyObject("AllAttributes", 0).SetPropertyObjectByOffset(index++, 1, attrPropObject);
            }

            foreach (KeyValuePair<string, AttributeInfo> entry in SweepableAttributes)
            {
                PropertyObject attrPropObject = entry.Value.ToPropertyObject(engine);
                sessionData.GetPropertyObject("SweepableAttributes", 0).SetPropertyObjectByOffset(sweepableIndex++, 1, attrPropObject);
            }

            return root;
        }

        /// <summary>
        /// For custom panels this may fetch the descriptions itself, but unlike
        /// UpdateCustomPanelInformation it leaves the panel name and runtime configuration unset.
        /// </summary>
        public string GetDescription(IOConfigFrameworkUtil.DescriptionType type)
        {
            if (this.SessionInformation.IsCustomPanel)
            {
                if (String.IsNullOrEmpty(mCustomPanelDescription))
                {
                    ICustomPanelInformation info = this.ParentConfig.Plugin.GetCustomPanelInformation(Encoding.UTF8.GetBytes(this.ParentConfig.SerializedDataStr), this.Index);
                    mCustomPanelDescription = info.Description;
                    mCustomPanelLongDescription = info.LongDescription;
                }
                switch (type)
                {
                    case IOConfigFrameworkUtil.DescriptionType.Concise:
                    case IOConfigFrameworkUtil.DescriptionType.ConciseWithId:
                    case IOConfigFrameworkUtil.DescriptionType.ConciseWithName:
                        return mCustomPanelDescription;
                    case IOConfigFrameworkUtil.DescriptionType.Verbose:
                    case IOConfigFrameworkUtil.DescriptionType.VerboseWithId:
                        return mCustomPanelLongDescription;
                    default:
                        // Description types other than the five handled here are rejected for
                        // custom panels.
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }
            else
            {
                // Other sessions format their fields through the shared helper, including the
                // description read in the constructor.
                return IOConfigFrameworkUtil.GetFormattedSessionDescription(type, SessionInformation.AliasName,
                    SessionInformation.InstrumentType, SessionInformation.InstrumentModel,
                    SessionInformation.Location, SessionInformation.ChannelList, _mSessionDescription);
            }
        }
        #endregion
    }

    /// <summary>
    /// Pairs a plugin attribute with the channel names it applies to and writes both into a session
    /// attribute PropertyObject; subclasses add their own fields after the base fields are written.
    /// </summary>
    public class AttributeInfo
    {
        public IAttribute Attribute { get; }

        private List<string> ChannelNames { get; }

        public AttributeInfo(IAttribute attr, List<string> channelNames)
        {
            this.Attribute = attr;
            this.ChannelNames = channelNames;
        }

        public virtual PropertyObject ToPropertyObject(IEngine engine)
        {
            //Attribute page
            PropertyObject attribute = engine.NewPropertyObject(PropertyValueTypes.PropValType_NamedType, false, IOConfigsConstants.SessionAttributeTypeName, 0);
            attribute.SetValNumber("Id", 0, Attribute.ID);
            attribute.SetValString("DisplayName", 0, Attribute.DisplayName);
            attribute.SetValNumber("Type", 0, (int)Attribute.Type);
            attribute.SetValString("DefaultValue", 0, Attribute.CurrentValue);
            attribute.SetValString("Units", 0, Attribute.Units);
            attribute.SetValBoolean("IsChannelBased", 0, Attribute.IsChannelBased);
            attribute.SetValString("ChannelName", 0, Attribute.ChannelName);
            attribute.SetValString("PythonPropertyName", 0, Attribute.PythonPropertyName);

            // The ChannelNames array is first grown to the list size, then each element is set by
            // offset, with the empty lookup string addressing the element itself. An empty list
            // leaves the array as the type defines it.
            int channelCount = this.ChannelNames.Count;
            if (channelCount > 0)
            {
                attribute.GetPropertyObject("ChannelNames", 0).InsertElements(0, channelCount, 0);
                int index = 0;
                foreach (string channel in this.ChannelNames)
                {
                    attribute.GetPropertyObject("ChannelNames", 0).GetPropertyObjectByOffset(index++, 0).SetValString("", 0, channel);
                }
            }
            return attribute;
        }
    }

    /// <summary>
    /// Adds the allowed enum values, written into the EnumValues array the same way the base class
    /// writes channel names.
    /// </summary>
    class EnumAttributeInfo : AttributeInfo
    {
        List<string> EnumValues { get; }

        public EnumAttributeInfo(IAttribute attr, List<string> channelNames, List<string> enumValues) : base(attr, channelNames)
        {
            this.EnumValues = enumValues;
        }

        public override PropertyObject ToPropertyObject(IEngine engine)
        {
            //Attribute page
            PropertyObject attributeWithEnum = base.ToPropertyObject(engine);

            int enumValuesCount = this.EnumValues.Count;
            if (enumValuesCount > 0)
            {
                attributeWithEnum.GetPropertyObject("EnumValues", 0).InsertElements(0, enumValuesCount, 0);
                int index = 0;
                foreach (string value in this.EnumValues)
                {
                    attributeWithEnum.GetPropertyObject("EnumValues", 0).GetPropertyObjectByOffset(index++, 0).SetValString("", 0, value);
                }
            }

            return attributeWithEnum;
        }
    }

    /// <summary>
    /// Adds numeric limits, stored and written as given, with no check that LowLimit is below
    /// HighLimit.
    /// </summary>
    class NumericAttributeInfo : AttributeInfo
    {
        double LowLimit { get; }
        double HighLimit { get; }

        public NumericAttributeInfo(IAttribute attr, List<string> channelNames, double lowLimit, double highLimit) : base(attr, channelNames)
        {
            this.LowLimit = lowLimit;
            this.HighLimit = highLimit;
        }

        public override PropertyObject ToPropertyObject(IEngine engine)
        {
            //Attribute page
            PropertyObject attributeWithNumeric = base.ToPropertyObject(engine);

            attributeWithNumeric.SetValNumber("LowLimit", 0, LowLimit);
            attributeWithNumeric.SetValNumber("HighLimit", 0, HighLimit);

            return attributeWithNumeric;
        }
    }
}
