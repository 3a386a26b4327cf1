// Stand-in for the studio editor plugin: a small working replacement that the framework finds
// through MEF in its plugin folder. It reads its own plain-text configuration files (.sfp, see
// SfpFile.cs) and knows instruments from its own table (InstrumentTable.cs). The editor and
// studio application it would open are not here: the launch methods report what they were asked
// to open, and the round trip runs the command that STUDIO_EDITOR_COMMAND names, if any.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.IOConfigurationPlugin;

namespace StudioPluginStandIn
{
    [Export(typeof(IIOConfigurationPlugin))]
    public class StudioEditorPlugin : IIOConfigurationPlugin
    {
        #region Plugin Properties
        public string DisplayName => "Studio Editor";
        public string EditorDescription => "Edits instrument sessions in .sfp files.";
        public string Extension => "sfp";
        public string ID => "{B6E2A126-04EB-4D58-998D-5C56B28D02F3}";
        public string ImageResourceName => typeof(PluginIcons).FullName + "." + nameof(PluginIcons.Blank);
        public string EditorName => "StudioEditor.exe";
        public string Version => "2.0.0.0";
        public string OldestCompatibleVersion => "1.0.0.0";
        #endregion

        public void Initialize()
        {
        }

        public void Cleanup()
        {
        }

        #region Files
        public IEnumerable<string> GetSupportedEditorVersions()
        {
            return new[] { "2.0", "1.0" };
        }

        public bool IsFileSupported(string version, string filePath)
        {
            return string.Equals(Path.GetExtension(filePath), "." + Extension, StringComparison.OrdinalIgnoreCase);
        }

        public bool VerifyIfRunnable(string version, string filePath)
        {
            try
            {
                SerializeFromFile(version, filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the file's bytes; throws InvalidDataException when the file is not a valid .sfp.
        /// </summary>
        public byte[] SerializeFromFile(string version, string filePath)
        {
            var data = File.ReadAllBytes(filePath);
            SfpFile.Parse(data);
            return data;
        }

        public string DeserializeToFile(string version, byte[] serializedData, string directoryPath, string name, bool overwriteFile)
        {
            var filePath = Path.Combine(directoryPath, name);
            if (!overwriteFile && File.Exists(filePath))
            {
                throw new IOException($"{filePath} already exists.");
            }

            File.WriteAllBytes(filePath, serializedData);
            return filePath;
        }
        #endregion

        #region Sessions and attributes
        public ulong GetCreatableSessionCount(byte[] serializedData)
        {
            return (ulong)SfpFile.Parse(serializedData).Sessions.Count;
        }

        public ISessionInformation GetSessionInformation(byte[] serializedData, ulong index)
        {
            return SfpFile.Parse(serializedData).GetSession(index);
        }

        public ICustomPanelInformation GetCustomPanelInformation(byte[] serializedData, ulong index)
        {
            var session = SfpFile.Parse(serializedData).GetSession(index);
            return session.IsCustomPanel ? session : throw new InvalidOperationException($"Session {session.AliasName} is not a custom panel.");
        }

        public IEnumerable<IAttribute> GetAttributes(byte[] serializedData, ulong index, AttributeFilter attributeFilter)
        {
            var session = SfpFile.Parse(serializedData).GetSession(index);
            return session.AttributeValues.Select(value => new PluginAttribute(
                InstrumentTable.GetAttribute(session.InstrumentType, session.InstrumentModel, value.Item1), value.Item3, value.Item2)).ToList();
        }

        /// <summary>
        /// Empty for a model that is not in the table, such as a custom panel's.
        /// </summary>
        public IEnumerable<IAttribute> GetSweepableAttributes(string instrumentType, string instrumentModel)
        {
            var model = InstrumentTable.Find(instrumentType, instrumentModel);
            return model == null ? new List<IAttribute>() : model.Attributes.Where(a => a.IsSweepable)
                .Select(a => (IAttribute)new PluginAttribute(a, string.Empty, string.Empty)).ToList();
        }

        public IEnumerable<string> GetChannelNamesForAttribute(string instrumentType, string instrumentModel, ulong attributeID)
        {
            return InstrumentTable.GetChannels(instrumentType, instrumentModel, attributeID);
        }

        /// <summary>
        /// Called by the framework through reflection: a session with a channel list limits the
        /// model's channels to that list.
        /// </summary>
        public IEnumerable<string> GetChannelNamesForAttributeEx(ulong sessionIndex, byte[] serializedData, string instrumentType, string instrumentModel, ulong attributeID)
        {
            var channels = InstrumentTable.GetChannels(instrumentType, instrumentModel, attributeID);
            var channelList = SfpFile.Parse(serializedData).GetSession(sessionIndex).ChannelList;
            if (channelList.Length == 0 || !channels.Any())
            {
                return channels;
            }

            return channelList.Split(',').Select(channel => channel.Trim()).Where(channels.Contains).ToList();
        }

        public IEnumerable<string> GetEnumValuesForAttribute(string instrumentType, string instrumentModel, ulong attributeID)
        {
            return InstrumentTable.GetAttribute(instrumentType, instrumentModel, attributeID).EnumValues;
        }

        public Tuple<double, double> GetRangeForAttributes(string instrumentType, string instrumentModel, ulong attributeID)
        {
            var definition = InstrumentTable.GetAttribute(instrumentType, instrumentModel, attributeID);
            return Tuple.Create(definition.Low, definition.High);
        }
        #endregion

        #region Capabilities
        public bool IsCapabilitySupported(string instrumentType, PluginCapabilities pluginCapabilities)
        {
            return InstrumentTable.IsCapabilitySupported(instrumentType, pluginCapabilities);
        }

        public bool IsRuntimeCapabilitySupported(string instrumentType, PluginRuntimeCapabilities pluginRuntimeCapabilities)
        {
            return InstrumentTable.IsRuntimeCapabilitySupported(instrumentType, pluginRuntimeCapabilities);
        }
        #endregion

        #region Launch
        /// <summary>
        /// Stands in for the editor: runs the command that STUDIO_EDITOR_COMMAND names with the
        /// file's path and waits for it to end; with none set it returns at once.
        /// </summary>
        public void LaunchApplicationForRoundTrip(string version, string filePath, string pinMapFilePath, long parentWindowHandle, bool isPinAware)
        {
            Console.WriteLine($"Studio editor {version}: edit {filePath}");
            var editor = Environment.GetEnvironmentVariable("STUDIO_EDITOR_COMMAND");
            if (string.IsNullOrEmpty(editor))
            {
                return;
            }

            using (var process = Process.Start(new ProcessStartInfo(editor, "\"" + filePath + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void LaunchApplicationAndMonitorDevice(string version, string aliasName)
        {
            Console.WriteLine($"Studio application {version}: monitor device {aliasName}");
        }

        public void LaunchApplicationAndMonitorIOConfiguration(string version, string seralizedDataFilePath, string pinMapFilePath, bool isPinAware)
        {
            Console.WriteLine($"Studio application {version}: monitor configuration {seralizedDataFilePath}");
        }

        public void LaunchApplicationAndCreateDebugLayout(string version, string pinMapFilePath, bool isPinAware)
        {
            Console.WriteLine($"Studio application {version}: debug layout");
        }
        #endregion
    }

    /// <summary>
    /// The plugin's icon, named by ImageResourceName: a blank placeholder.
    /// </summary>
    public static class PluginIcons
    {
        public static Icon Blank
        {
            get
            {
                using (var bitmap = new Bitmap(16, 16))
                {
                    return Icon.FromHandle(bitmap.GetHicon());
                }
            }
        }
    }
}
