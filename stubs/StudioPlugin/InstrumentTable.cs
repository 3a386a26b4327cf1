// Part of the studio editor plugin stand-in: its own small table of instrument models, their
// attributes and the capabilities it supports.
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.TestStand.IOConfigurationPlugin;

namespace StudioPluginStandIn
{
    class AttributeDefinition
    {
        public AttributeDefinition(ulong id, string name, AttributeDataType type, string pythonName, string units = "",
            double low = 0, double high = 0, bool isChannelBased = false, bool isSweepable = false, string[] enumValues = null)
        {
            Id = id;
            Name = name;
            Type = type;
            PythonName = pythonName;
            Units = units;
            Low = low;
            High = high;
            IsChannelBased = isChannelBased;
            IsSweepable = isSweepable;
            EnumValues = enumValues ?? new string[0];
        }

        public ulong Id { get; }
        public string Name { get; }
        public AttributeDataType Type { get; }
        public string PythonName { get; }
        public string Units { get; }
        public double Low { get; }
        public double High { get; }
        public bool IsChannelBased { get; }
        public bool IsSweepable { get; }
        public string[] EnumValues { get; }
    }

    class InstrumentTable
    {
        static readonly InstrumentTable[] _sModels =
        {
            new InstrumentTable("DMM", "DMM-4081", new string[0],
                new AttributeDefinition(1001, "Range", AttributeDataType.Float64, "range", "V", 0.1, 1000, isSweepable: true),
                new AttributeDefinition(1002, "Function", AttributeDataType.Enumeration, "function",
                    enumValues: new[] { "DC Volts", "AC Volts", "2-Wire Resistance" }),
                new AttributeDefinition(1003, "Aperture Time", AttributeDataType.Float64, "aperture_time", "s", 0.00001, 10),
                new AttributeDefinition(1004, "Trigger Source", AttributeDataType.String, "trigger_source"),
                new AttributeDefinition(1005, "Auto Zero", AttributeDataType.Boolean, "auto_zero")),
            new InstrumentTable("DCPower", "SMU-4139", new[] { "0", "1", "2", "3" },
                new AttributeDefinition(2001, "Voltage Level", AttributeDataType.Float64, "voltage_level", "V", -60, 60, true, true),
                new AttributeDefinition(2002, "Current Limit", AttributeDataType.Float64, "current_limit", "A", 0, 3, true, true),
                new AttributeDefinition(2003, "Output Enabled", AttributeDataType.Boolean, "output_enabled", isChannelBased: true),
                new AttributeDefinition(2004, "Samples To Average", AttributeDataType.Int32, "samples_to_average", "", 1, 4096, true))
        };

        static readonly PluginCapabilities[] _sUnsupportedCapabilities = { PluginCapabilities.LVNxgAdapter, PluginCapabilities.SupportsPinMap };

        InstrumentTable(string instrumentType, string model, string[] channels, params AttributeDefinition[] attributes)
        {
            InstrumentType = instrumentType;
            Model = model;
            Channels = channels;
            Attributes = attributes;
        }

        public string InstrumentType { get; }
        public string Model { get; }
        public string[] Channels { get; }
        public AttributeDefinition[] Attributes { get; }

        /// <summary>
        /// Returns null when the table does not hold the model.
        /// </summary>
        public static InstrumentTable Find(string instrumentType, string model)
        {
            return _sModels.FirstOrDefault(m => m.InstrumentType == instrumentType && m.Model == model);
        }

        public static bool IsKnownType(string instrumentType)
        {
            return _sModels.Any(m => m.InstrumentType == instrumentType);
        }

        public static bool IsCapabilitySupported(string instrumentType, PluginCapabilities capability)
        {
            return IsKnownType(instrumentType) && !_sUnsupportedCapabilities.Contains(capability);
        }

        public static bool IsRuntimeCapabilitySupported(string instrumentType, PluginRuntimeCapabilities capability)
        {
            switch (capability)
            {
                case PluginRuntimeCapabilities.SupportsAutoLayout:
                case PluginRuntimeCapabilities.SupportsEditInTestStand:
                    return false;
                case PluginRuntimeCapabilities.SupportsMonitorDevice:
                    return IsKnownType(instrumentType);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Throws ArgumentException when the model or the attribute is not in the table.
        /// </summary>
        public static AttributeDefinition GetAttribute(string instrumentType, string model, ulong attributeId)
        {
            var definition = Find(instrumentType, model)?.Attributes.FirstOrDefault(a => a.Id == attributeId);
            return definition ?? throw new ArgumentException($"Attribute {attributeId} is not defined for {instrumentType} {model}.");
        }

        public static IEnumerable<string> GetChannels(string instrumentType, string model, ulong attributeId)
        {
            return GetAttribute(instrumentType, model, attributeId).IsChannelBased ? Find(instrumentType, model).Channels : new string[0];
        }
    }
}
