/*
 * Reads the sample files Bench.sfp and PowerPanel.sfp from the depot through the shared host and
 * checks what the framework derives from them. It checks the text that each DescriptionType yields
 * for a configuration and its sessions, and the step-data tree that ToPropertyObject builds from a
 * configuration. Bench.sfp holds two instrument sessions and PowerPanel.sfp holds a custom panel.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.IOConfigurationFramework;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using Xunit;
using static NationalInstruments.TestStand.IOConfigurationFramework.IOConfigFrameworkUtil;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        [Fact]
        public void AConfigurationLoadsItsSessionsAndDescribesThem()
        {
            // GetConfiguration asserts that the manager tracks the depot file, so a missing sample
            // fails here rather than with a null reference.
            var bench = _mHost.GetConfiguration("Bench.sfp");
            Assert.Equal(IOConfiguration.LoadState.Loaded, bench.CurrentLoadState);
            Assert.Equal("Bench", bench.DisplayName);
            // ShortPath swaps the depot folder for its abbreviated form and keeps the file name.
            Assert.Equal(Path.Combine(@"%public%\Documents\...\IO Configurations", "Bench.sfp"), bench.ShortPath);
            Assert.Equal(IOConfigFrameworkHelper.GetIconPath(_mHost.Engine, HostFixture.StudioId), bench.IconPath);
            // The description is the path, the session count, then one line per session; SMU1's
            // line carries its description, while DMM1's carries the same text as its Concise
            // form.
            Assert.Equal(string.Join(Environment.NewLine, "Path\t: " + bench.PathOnDisk, "Session(s): 2", "DMM1 {DMM;Dev1;DMM-4081}",
                "SMU1 {Supply for the unit under test}"), bench.GetDescription());

            var dmm = bench.Sessions[0];
            Assert.Equal("DMM1 {Type:DMM; Location:Dev1; Model:DMM-4081}", dmm.GetDescription(DescriptionType.Verbose));
            Assert.Equal("Type:DMM; Location:Dev1; Model:DMM-4081", dmm.GetDescription(DescriptionType.WithoutSessionName));
            Assert.Equal("DMM;Dev1;DMM-4081", dmm.GetDescription(DescriptionType.Concise));
            // For an instrument session ConciseWithId is empty; for a custom panel it gives the
            // panel's description.
            Assert.Equal(string.Empty, dmm.GetDescription(DescriptionType.ConciseWithId));
            Assert.Equal(new[] { "1001", "1002", "1004", "1005" }, dmm.AllAttributes.Keys);
            // A multi-channel key is the channel name followed by the attribute id: "12001" is
            // attribute 2001 on channel 1, while the DMM's keys are bare ids.
            Assert.Equal(new[] { "02001", "12001", "02002" }, bench.Sessions[1].AllAttributes.Keys);
            // Splitting on the braces takes the description between them without fixing the rest
            // of the verbose form.
            Assert.Equal("Supply for the unit under test", bench.Sessions[1].GetDescription(DescriptionType.Verbose).Split('{', '}')[1]);
        }

        [Fact]
        public void ACustomPanelSessionGivesItsPanelDescriptionsAndNoAttributes()
        {
            var panel = _mHost.GetConfiguration("PowerPanel.sfp").Sessions[0];
            Assert.True(panel.SessionInformation.IsCustomPanel);
            // A custom panel has no attributes at all.
            Assert.Empty(panel.AllAttributes);
            Assert.Equal("Power_Panel", panel.GetCustomPanelName());
            Assert.Equal("Power rails", panel.GetDescription(DescriptionType.ConciseWithId));
            Assert.Equal("Power rails", panel.GetDescription(DescriptionType.ConciseWithName));
            Assert.Equal("Shows the voltage and current of every power rail.", panel.GetDescription(DescriptionType.Verbose));
            Assert.Equal("Shows the voltage and current of every power rail.", panel.GetDescription(DescriptionType.VerboseWithId));
            // WithoutSessionName has no panel form and throws instead of returning text.
            Assert.Throws<ArgumentOutOfRangeException>(() => panel.GetDescription(DescriptionType.WithoutSessionName));
        }

        [Fact]
        public void AConfigurationBecomesStepDataOfTheNamedTypes()
        {
            var bench = _mHost.GetConfiguration("Bench.sfp");
            var root = bench.ToPropertyObject(_mHost.Engine);
            Assert.Equal(IOConfigsConstants.ConfigurationTypeName, root.TypeName);
            Assert.Equal("Bench", root.GetValString("DisplayName", 0));
            Assert.Equal(HostFixture.StudioId, root.GetValString("PluginId", 0));
            Assert.Equal("sfp", root.GetValString("Extension", 0));
            // SerializedData holds the configuration file's whole text.
            Assert.Equal(File.ReadAllText(bench.PathOnDisk), root.GetValString("SerializedData", 0));

            var sessions = root.GetPropertyObject("IOSessions", 0);
            Assert.Equal(2, sessions.GetNumElements());
            var smu = sessions.GetPropertyObjectByOffset(1, 0);
            Assert.Equal(IOConfigsConstants.SessionDisplayInfoTypeName, smu.TypeName);
            Assert.Equal("SMU1", smu.GetValString("DisplayName", 0));
            // CheckState is 1 here and 0 for the custom panel in ACustomPanelBecomesPanelStepData.
            Assert.Equal(1, smu.GetValNumber("CheckState", 0));
            // The session data hangs under the element's Attributes, not under the element itself.
            var data = smu.Attributes.GetPropertyObject("SessionData", 0);
            // Index is the session's position in the file, 1 for the second session.
            Assert.Equal(1, data.GetValNumber("Index", 0));
            // EditorName is the plugin's EditorName, "StudioEditor.exe", without its extension.
            Assert.Equal("StudioEditor", data.GetValString("EditorName", 0));
            Assert.Equal("Supply for the unit under test", data.GetValString("SessionInfo.Description", 0));
            Assert.Equal("0,1", data.GetValString("SessionInfo.ChannelList", 0));

            // Offset 1 is the "12001" entry: attribute 2001 on channel 1.
            var voltage = data.GetPropertyObject("AllAttributes", 0).GetPropertyObjectByOffset(1, 0);
            Assert.Equal(IOConfigsConstants.SessionAttributeTypeName, voltage.TypeName);
            Assert.Equal(2001, voltage.GetValNumber("Id", 0));
            Assert.Equal((double)AttributeDataType.Float64, voltage.GetValNumber("Type", 0));
            Assert.Equal("3.3", voltage.GetValString("DefaultValue", 0));
            Assert.Equal("1", voltage.GetValString("ChannelName", 0));
            Assert.Equal(-60, voltage.GetValNumber("LowLimit", 0));
            Assert.Equal(60, voltage.GetValNumber("HighLimit", 0));
            // The session's channel list "0,1" limits the model's channels, as
            // GetChannelNamesForAttributeEx does, leaving both channels.
            Assert.Equal(new[] { "0", "1" }, Elements(voltage.GetPropertyObject("ChannelNames", 0)));
            Assert.Equal(2, data.GetPropertyObject("SweepableAttributes", 0).GetNumElements());

            // A dotted path reaches the DMM's AllAttributes; offset 1 is attribute 1002.
            var function = sessions.GetPropertyObjectByOffset(0, 0).Attributes.GetPropertyObject("SessionData.AllAttributes", 0).GetPropertyObjectByOffset(1, 0);
            Assert.Equal(new[] { "DC Volts", "AC Volts", "2-Wire Resistance" }, Elements(function.GetPropertyObject("EnumValues", 0)));
            // An enumerated attribute gets no LowLimit property at all rather than zero limits.
            Assert.False(function.Exists("LowLimit"));
        }

        [Fact]
        public void ACustomPanelBecomesPanelStepData()
        {
            var panel = _mHost.GetConfiguration("PowerPanel.sfp").ToPropertyObject(_mHost.Engine).GetPropertyObject("IOSessions", 0).GetPropertyObjectByOffset(0, 0);
            Assert.Equal("Power_Panel", panel.GetValString("DisplayName", 0));
            Assert.Equal(0, panel.GetValNumber("CheckState", 0));
            var data = panel.Attributes.GetPropertyObject("SessionData", 0);
            Assert.True(data.GetValBoolean("IsCustomPanel", 0));
            Assert.Equal("Power rails", data.GetValString("CustomPanelInfo.Description", 0));
            // For a panel, SerializedData holds the panel's own data, not the file's text.
            Assert.Equal("rails=3;refresh=100ms", data.GetValString("SerializedData", 0));
        }

        static string[] Elements(NationalInstruments.TestStand.Interop.API.PropertyObject array)
        {
            // The empty lookup string names the element itself, so each element's string value is
            // read.
            return Enumerable.Range(0, array.GetNumElements()).Select(i => array.GetPropertyObjectByOffset(i, 0).GetValString("", 0)).ToArray();
        }
    }
}
