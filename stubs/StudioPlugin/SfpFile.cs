// Part of the studio editor plugin stand-in: reads its plain-text configuration files (.sfp).
//
//   # comment
//   [Session]                      an instrument session
//   Alias=DMM1
//   InstrumentType=DMM
//   Model=DMM-4081
//   Location=Dev1
//   ChannelList=0,1                optional
//   Description=Bench multimeter   optional
//   Attribute.1001=10              attribute value by id
//   Attribute.2001.0=5             channel-based attribute value for channel 0
//   [CustomPanel]                  a custom panel session
//   Alias=Power
//   PanelName=Power Panel
//   Description=...
//   LongDescription=...
//   RuntimeConfiguration=...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NationalInstruments.TestStand.IOConfigurationPlugin;

namespace StudioPluginStandIn
{
    class SfpFile
    {
        static readonly string[] _sSessionKeys = { "Alias", "InstrumentType", "Model", "Location", "ChannelList", "Description" };
        static readonly string[] _sPanelKeys = { "Alias", "PanelName", "Description", "LongDescription", "RuntimeConfiguration" };

        public List<SfpSession> Sessions { get; } = new List<SfpSession>();

        /// <summary>
        /// Throws InvalidDataException, naming the line, for anything that is not a valid entry.
        /// </summary>
        public static SfpFile Parse(byte[] data)
        {
            var file = new SfpFile();
            SfpSession current = null;
            var lines = Encoding.UTF8.GetString(data).Split('\n');
            for (int lineNumber = 1; lineNumber <= lines.Length; lineNumber++)
            {
                var line = lines[lineNumber - 1].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line == "[Session]" || line == "[CustomPanel]")
                {
                    current = new SfpSession(line == "[CustomPanel]");
                    file.Sessions.Add(current);
                    continue;
                }

                int separator = line.IndexOf('=');
                if (current == null || separator < 1 || !current.TryAdd(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim()))
                {
                    throw new InvalidDataException($"Line {lineNumber}: \"{line}\" is not a valid entry.");
                }
            }

            file.Sessions.ForEach(session => session.Validate());
            return file;
        }

        public SfpSession GetSession(ulong index)
        {
            if (index >= (ulong)Sessions.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), index, "The configuration has no session at this index.");
            }

            return Sessions[(int)index];
        }

        internal class SfpSession : ISessionInformation, ICustomPanelInformation
        {
            readonly Dictionary<string, string> _mValues = new Dictionary<string, string>();

            public SfpSession(bool isCustomPanel)
            {
                IsCustomPanel = isCustomPanel;
            }

            public bool IsCustomPanel { get; }
            public string AliasName => Get("Alias");
            public string InstrumentType => Get("InstrumentType");
            public string InstrumentModel => Get("Model");
            public string Location => Get("Location");
            public string ChannelList => Get("ChannelList");

            /// <summary>
            /// Read by the framework through reflection for plugins of version 2 and later.
            /// </summary>
            public string Description => Get("Description");
            public string LongDescription => Get("LongDescription");
            public string PanelName => Get("PanelName");
            public string PanelRuntimeConfiguration => Get("RuntimeConfiguration");

            /// <summary>
            /// Attribute values as (id, channel, value); the channel is empty for attributes that
            /// are not channel-based.
            /// </summary>
            public List<Tuple<ulong, string, string>> AttributeValues { get; } = new List<Tuple<ulong, string, string>>();

            public bool TryAdd(string key, string value)
            {
                var parts = key.Split(new[] { '.' }, 3);
                if (!IsCustomPanel && parts[0] == "Attribute" && parts.Length > 1 && ulong.TryParse(parts[1], out var id))
                {
                    AttributeValues.Add(Tuple.Create(id, parts.Length > 2 ? parts[2] : string.Empty, value));
                    return true;
                }

                if (!(IsCustomPanel ? _sPanelKeys : _sSessionKeys).Contains(key) || _mValues.ContainsKey(key))
                {
                    return false;
                }

                _mValues[key] = value;
                return true;
            }

            /// <summary>
            /// A session needs an alias; an instrument session needs a model from the table, and
            /// its attributes must be that model's, with a channel exactly where channel-based.
            /// </summary>
            public void Validate()
            {
                if (AliasName.Length == 0)
                {
                    throw new InvalidDataException("A session has no Alias.");
                }

                if (IsCustomPanel)
                {
                    return;
                }

                var model = InstrumentTable.Find(InstrumentType, InstrumentModel)
                    ?? throw new InvalidDataException($"Session {AliasName}: unknown instrument {InstrumentType} {InstrumentModel}.");
                foreach (var attributeValue in AttributeValues)
                {
                    var definition = model.Attributes.FirstOrDefault(a => a.Id == attributeValue.Item1);
                    if (definition == null || definition.IsChannelBased != (attributeValue.Item2.Length > 0))
                    {
                        throw new InvalidDataException($"Session {AliasName}: attribute {attributeValue.Item1} does not fit {InstrumentModel}.");
                    }
                }
            }

            string Get(string key)
            {
                return _mValues.TryGetValue(key, out var value) ? value : string.Empty;
            }
        }
    }

    class PluginAttribute : IAttribute
    {
        readonly AttributeDefinition _mDefinition;

        public PluginAttribute(AttributeDefinition definition, string currentValue, string channelName)
        {
            _mDefinition = definition;
            CurrentValue = currentValue;
            ChannelName = channelName;
        }

        public ulong ID => _mDefinition.Id;
        public string DisplayName => _mDefinition.Name;
        public AttributeDataType Type => _mDefinition.Type;
        public string CurrentValue { get; }
        public string Units => _mDefinition.Units;
        public bool IsChannelBased => _mDefinition.IsChannelBased;
        public string ChannelName { get; }
        public string PythonPropertyName => _mDefinition.PythonName;
    }
}
