/*
 * Extends the plugin contract with loading and unloading, error state, the plugin and icon file
 * paths, and a channel-name query that also takes a session index and serialized data.
 */
using NationalInstruments.TestStand.IOConfigurationPlugin;
using System.Collections.Generic;

namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public interface IIOConfigurationPluginInternal : IIOConfigurationPlugin
    {
        string PluginPath { get; }
        bool PluginContainError { get; }

        string ErrorDescription { get; }
        void Load();

        void Unload();

        string IconFilePath { get; }

        IEnumerable<string> GetChannelNamesForAttributeEx(ulong sessionIndex, byte[] serializedData, string instrumentType, string instrumentModel, ulong attributeID);
    }
}
