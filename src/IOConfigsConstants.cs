/*
 * Gathers the fixed strings that the I/O configuration code shares: TestStand property lookup
 * names, type names, a plugin ID, the import folder and the adapters allowed to create sessions.
 * Composite lookups join simpler names with '.' and reach into a property object's attributes
 * through an "Attributes." prefix, so renaming a base constant changes every path built from it.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public static class IOConfigsConstants
    {
        public const string CreateSessionStepDescriptionLookup = "StepDescription";
        public const string CreateSessionInLookup = "Adapter";
        public const string IOConfigurationsLookup = "IOConfigurations";
        /// <summary>
        /// DisplayNameLookup, SessionDisplayNameLookup and AttrDisplayNameLookup all hold the same
        /// text, "DisplayName".
        /// </summary>
        public const string DisplayNameLookup = "DisplayName";
        public const string ExtensionLookup = "Extension";
        public const string EnableStatusLookup = "CheckState";
        public const string PluginIdLookup = "PluginId";
        public const string SerializedDataLookup = "SerializedData";
        public const string TimeStampLookup = "TimeStamp";
        public const string IOSessionsLookup = "IOSessions";
        public const string SessionDisplayNameLookup = "DisplayName";
        public const string SessionDescriptionLookup = "Description";
        public const string SessionValueExprLookup = "SessionExpr";
        public const string SessionDataLookup = "SessionData";
        public const string SessionIndexLookup = "Index";
        public const string EditorNameLookup = "EditorName";
        public const string SessionInfoLookup = "SessionInfo";
        public const string LogicalNameLookup = "LogicalName";
        public const string ModelNameLookup = "ModelName";
        public const string InstrumentTypeLookup = "InstrumentType";
        public const string LocationLookup = "Location";
        public const string ChannelListLookup = "ChannelList";
        public const string SweepableAttributesLookup = "SweepableAttributes";
        public const string AllAttributesLookup = "AllAttributes";
        public const string AttrIdLookup = "Id";
        public const string AttrDisplayNameLookup = "DisplayName";
        public const string AttrTypeLookup = "Type";
        public const string AttrDefaultValueLookup = "DefaultValue";
        public const string AttrUnitsLookup = "Units";
        public const string AttrIsChannelBasedLookup = "IsChannelBased";
        public const string AttrChannelNameLookup = "ChannelName";
        public const string AttrPythonNameLookup = "PythonPropertyName";
        public const string AttrLowLimitLookup = "LowLimit";
        public const string AttrHighLimitLookup = "HighLimit";
        public const string AttrChannelNamesLookup = "ChannelNames";
        public const string AttrEnumValuesLookup = "EnumValues";
        public const string IsAutoCreatedLookup = "IsAutoCreated";
        public const string IsCustomPanelLookup = "IsCustomPanel";
        public const string CustomPanelLookup = "CustomPanelInfo";
        
        /// <summary>
        /// Subproperty paths under CustomPanelInfo; for example, CustomPanelName is
        /// "CustomPanelInfo.PanelName".
        /// </summary>
        public const string CustomPanelLongDescription = CustomPanelLookup + ".LongDescription";
        public const string CustomPanelDescription = CustomPanelLookup + ".Description";
        public const string CustomPanelName = CustomPanelLookup + ".PanelName";
        public const string SessionInfoAliasNameLookup = SessionInfoLookup + "." + LogicalNameLookup;

        /// <summary>
        /// Attribute paths expand fully at compile time; for example, AttributeAliasNameLookup
        /// becomes "Attributes.SessionData.SessionInfo.LogicalName", and the other Attribute paths
        /// follow the same pattern under SessionData or SessionData.SessionInfo.
        /// </summary>
        public const string AttributeSessionIndexLookup = "Attributes." + SessionDataLookup + "." + SessionIndexLookup;
        public const string AttributeEditorNameLookup = "Attributes." + SessionDataLookup + "." + EditorNameLookup;
        public const string AttributeSerializedDataLookup =
            "Attributes." + SessionDataLookup + "." + SerializedDataLookup;

        public const string AttributePluginIdLookup =
            "Attributes." + SessionDataLookup + "." + PluginIdLookup;

        public const string AttributeAliasNameLookup =
            "Attributes." + SessionDataLookup + "." + SessionInfoAliasNameLookup;
        public const string AttributeInstrumentTypeLookup = "Attributes." + SessionDataLookup + "." + SessionInfoLookup + "." + InstrumentTypeLookup;
        public const string AttributeModelNameLookup = "Attributes." + SessionDataLookup + "." + SessionInfoLookup + "." + ModelNameLookup;
        public const string AttributeSessionDescriptionNameLookup =
            "Attributes." + SessionDataLookup + "." + SessionInfoLookup + "." + SessionDescriptionLookup;
        public const string AttributeLocationLookup = "Attributes." + SessionDataLookup + "." + SessionInfoLookup + "." + LocationLookup;
        public const string AttributeChannelListLookup = "Attributes." + SessionDataLookup + "." + SessionInfoLookup + "." + ChannelListLookup;
        public const string AttributeIsCustomPanelLookup = "Attributes."+ SessionDataLookup + "." + IsCustomPanelLookup;

        public const string AttributeCustomPanelDescriptionLookup =
            "Attributes." + SessionDataLookup + "." + CustomPanelDescription;
        public const string AttributeCustomPanelLongDescriptionLookup = "Attributes." + SessionDataLookup + "." + CustomPanelLongDescription;
        public const string AttributeCustomPanelNameLookup = "Attributes." + SessionDataLookup + "." + CustomPanelName;

        /// <summary>
        /// Expands to "IOConfigurations[0].IOSessions", which addresses only the sessions of the
        /// first configuration.
        /// </summary>
        public const string IOSessionsFromStepLookup = IOConfigurationsLookup + "[0]" + "." + IOSessionsLookup;

        public const string SessionAttributeTypeName = "NI_IOSessionAttribute";
        public const string SessionDisplayInfoTypeName = "NI_SessionDisplayInfo";
        public const string IOSessionTypeName = "NI_IOSession";
        public const string ConfigurationTypeName = "NI_IOConfiguration";
        /// <summary>
        /// CreateSessionStepTypeName, ApplySessionStepTypeName and
        /// ApplySessionAndTakeMeasurementsStepTypeName are matched exactly against StepType.Name by
        /// the step-type checks in IOConfigFrameworkUtil.
        /// </summary>
        public const string CreateSessionStepTypeName = "NI_CreateIOSessionAndApplyIOConfig";
        public const string ApplySessionStepTypeName = "NI_ApplyIOConfig";
        public const string SessionToCloseTypeName = "NI_SessionToClose";
        public const string ApplySessionAndTakeMeasurementsStepTypeName = "NI_ApplyIOConfigAndTakeMeasurements";

        public const string InstrStudioPluginId = "{B6E2A126-04EB-4D58-998D-5C56B28D02F3}";

        /// <summary>
        /// %public% is resolved later by Environment.ExpandEnvironmentVariables; an undefined
        /// variable would stay in the path as literal text.
        /// </summary>
        internal const string ImportDepotRelativePath = @"%public%\Documents\National Instruments\TestStand\Shared\IO Configurations";
        /// <summary>
        /// Expands the path on every read and neither creates nor checks the folder.
        /// </summary>
        public static string ImportDepotPath { get { return Environment.ExpandEnvironmentVariables(ImportDepotRelativePath); } }

        /// <summary>
        /// readonly fixes only the field, so the list itself is a single shared instance whose
        /// entries can still be modified.
        /// </summary>
        public static readonly List<string> AdaptersAvailableForCreatingIOSessions = new List<string>()
        {
            "G Flexible VI Adapter",
            "C/CVI Flexible Prototype Adapter",
            "DLL Flexible Prototype Adapter",
            "DotNet Adapter",
            "Python Adapter"
        };

        public const string LocalsVariableLocationName = "Locals";
    }
}
