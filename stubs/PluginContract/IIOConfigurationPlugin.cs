// Stand-in for the plugin contract that the sequencer host ships: the interfaces and enums that
// I/O configuration plugins implement. It holds only the members that the framework and the
// studio plugin stand-in use.
using System;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.IOConfigurationPlugin
{
    /// <summary>
    /// What an I/O configuration plugin offers the framework, exported through MEF.
    /// </summary>
    public interface IIOConfigurationPlugin
    {
        string DisplayName { get; }
        string EditorDescription { get; }
        string Extension { get; }
        string ID { get; }

        /// <summary>
        /// A type name plus the name of a static Icon property of that type, e.g. "A.B.Icons.Main".
        /// </summary>
        string ImageResourceName { get; }
        string EditorName { get; }
        string Version { get; }
        string OldestCompatibleVersion { get; }

        void Initialize();
        void Cleanup();

        IEnumerable<string> GetSupportedEditorVersions();
        bool IsFileSupported(string version, string filePath);
        bool VerifyIfRunnable(string version, string filePath);
        byte[] SerializeFromFile(string version, string filePath);
        string DeserializeToFile(string version, byte[] serializedData, string directoryPath, string name, bool overwriteFile);

        ulong GetCreatableSessionCount(byte[] serializedData);
        ISessionInformation GetSessionInformation(byte[] serializedData, ulong index);
        ICustomPanelInformation GetCustomPanelInformation(byte[] serializedData, ulong index);
        IEnumerable<IAttribute> GetAttributes(byte[] serializedData, ulong index, AttributeFilter attributeFilter);
        IEnumerable<IAttribute> GetSweepableAttributes(string instrumentType, string instrumentModel);
        IEnumerable<string> GetChannelNamesForAttribute(string instrumentType, string instrumentModel, ulong attributeID);
        IEnumerable<string> GetEnumValuesForAttribute(string instrumentType, string instrumentModel, ulong attributeID);
        Tuple<double, double> GetRangeForAttributes(string instrumentType, string instrumentModel, ulong attributeID);

        bool IsCapabilitySupported(string instrumentType, PluginCapabilities pluginCapabilities);
        bool IsRuntimeCapabilitySupported(string instrumentType, PluginRuntimeCapabilities pluginRuntimeCapabilities);

        void LaunchApplicationForRoundTrip(string version, string filePath, string pinMapFilePath, long parentWindowHandle, bool isPinAware);
        void LaunchApplicationAndMonitorDevice(string version, string aliasName);
        void LaunchApplicationAndMonitorIOConfiguration(string version, string seralizedDataFilePath, string pinMapFilePath, bool isPinAware);
        void LaunchApplicationAndCreateDebugLayout(string version, string pinMapFilePath, bool isPinAware);
    }

    /// <summary>
    /// One session of a configuration.
    /// </summary>
    public interface ISessionInformation
    {
        string AliasName { get; }
        string InstrumentType { get; }
        string InstrumentModel { get; }
        string Location { get; }
        string ChannelList { get; }
        bool IsCustomPanel { get; }
    }

    /// <summary>
    /// One attribute of a session, with its current value as text.
    /// </summary>
    public interface IAttribute
    {
        ulong ID { get; }
        string DisplayName { get; }
        AttributeDataType Type { get; }
        string CurrentValue { get; }
        string Units { get; }
        bool IsChannelBased { get; }
        string ChannelName { get; }
        string PythonPropertyName { get; }
    }

    /// <summary>
    /// The panel that a custom-panel session shows.
    /// </summary>
    public interface ICustomPanelInformation
    {
        string Description { get; }
        string LongDescription { get; }
        string PanelName { get; }
        string PanelRuntimeConfiguration { get; }
    }

    public enum AttributeFilter
    {
        AFilterNone
    }

    public enum AttributeDataType
    {
        Float64,
        Int32,
        UInt32,
        Int64,
        UInt64,
        String,
        Enumeration,
        Boolean
    }

    public enum PluginCapabilities
    {
        GAdapter,
        LVNxgAdapter,
        CVIAdapter,
        DotNetAdapter,
        PythonAdapter,
        SupportsSequenceContext,
        SupportsPinMap
    }

    public enum PluginRuntimeCapabilities
    {
        SupportsDebugLayout,
        SupportsAutoLayout,
        SupportsEdit,
        SupportsMonitorDevice,
        SupportsMonitorConfig,
        SupportsEditInTestStand
    }
}
