/*
 * Tests for IOConfigurationPluginsSetting, the per-plugin settings built from the discovered
 * plugins and stored as XML in IOConfigurationSettings.ini under the engine's config directory.
 * They check versions and info texts, lookups by index and by ID, saving without failed plugins,
 * loading of two root layouts, and that a plugin with no ID keeps one entry across a restart.
 * Loading is triggered indirectly: LoadSettingsFile rewrites the file with a new write time and
 * then does a file lookup, which reads the settings again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        /// <summary>
        /// Evaluated on every use, so each Settings access passes the freshly discovered plugin
        /// list to GetInstance.
        /// </summary>
        IOConfigurationPluginsSetting Settings => IOConfigurationPluginsSetting.GetInstance(_mHost.Engine, IOConfigFrameworkHelper.GetAllPlugins(_mHost.Engine));

        [Fact]
        public void SettingsHoldEachInstalledPluginWithItsVersionsAndTexts()
        {
            var studio = Settings.GetPluginInfo(HostFixture.StudioId);
            // With supported versions "2.0" then "1.0", the selected version shown is "2.0", the
            // first in the list.
            Assert.Equal("2.0", studio.SelectedVersion);
            Assert.Equal(new[] { "2.0", "1.0" }, studio.SupportedVersions);
            Assert.Equal("Installed.", studio.GetAdditionalInfo(_mHost.Engine));
            // For a plugin that failed discovery, the info text puts a prefix in front of the
            // discovery error.
            Assert.Equal($"Installed but not available: The plugin Old Plugin ({UnsupportedPlugin.PluginId}) is not supported by this version of the framework.",
                Settings.GetPluginInfo(UnsupportedPlugin.PluginId).GetAdditionalInfo(_mHost.Engine));
            // Index lookups return null for -1 and for the plugin count instead of throwing, so
            // the valid range is 0 to count minus one.
            Assert.NotNull(Settings.GetPluginInfo(0));
            Assert.Null(Settings.GetPluginInfo(-1));
            Assert.Null(Settings.GetPluginInfo(Settings.GetNumPlugins()));
            Assert.Null(Settings.GetPluginInfo("{none}"));
        }

        [Fact]
        public void SettingsAreSavedWithoutFailedPluginsAndLoadedInBothFileFormats()
        {
            var file = Path.Combine(_mHost.Engine.GetTestStandPath(TestStandPaths.Config), "IOConfigurationSettings.ini");
            // Saving writes the file whose path is built above, and the test parses it as XML
            // despite the .ini extension.
            Settings.SaveDataInConfigFile();
            var saved = XDocument.Load(file);
            Assert.Equal("IOConfigurationSettings", saved.Root.Name.LocalName);
            var ids = saved.Root.Elements("PluginSettings").Select(plugin => (string)plugin.Attribute("Id")).ToList();
            Assert.Contains(HostFixture.StudioId, ids);
            // Failed plugins are left out when saving: the unsupported plugin by ID, and the
            // failing DLL, whose entry would be keyed by its path.
            Assert.DoesNotContain(UnsupportedPlugin.PluginId, ids);
            Assert.DoesNotContain(ids, id => id.EndsWith("Failing.dll"));

            // Uses the current root layout with an ID that is not installed. The entry is kept,
            // marked not installed, and keeps its stored version "3.1".
            LoadSettingsFile(file, "<IOConfigurationSettings><PluginSettings Id=\"{retired}\" Name=\"Retired\" SelectedVersion=\"3.1\" /></IOConfigurationSettings>", 2020);
            var retired = Settings.GetPluginInfo("{retired}");
            Assert.False(retired.IsInstalled);
            Assert.Equal("3.1", retired.SelectedVersion);
            Assert.Equal("Not installed.", retired.GetAdditionalInfo(_mHost.Engine));

            // Uses the older layout, a Plugins root with Plugin children. An entry with no
            // SelectedVersion shows the prompt text, while the installed studio plugin keeps
            // "2.0".
            LoadSettingsFile(file, "<Plugins><Plugin Id=\"{older}\" Name=\"Older\" /></Plugins>", 2021);
            Assert.Equal("Select a version", Settings.GetPluginInfo("{older}").SelectedVersion);
            Assert.Equal("2.0", Settings.GetPluginInfo(HostFixture.StudioId).SelectedVersion);
        }

        [Fact]
        public void APluginWithoutAnIdKeepsOneEntryAndItsSelectedVersionAfterARestart()
        {
            var file = Path.Combine(_mHost.Engine.GetTestStandPath(TestStandPaths.Config), "IOConfigurationSettings.ini");
            // Builds a wrapper through its non-public constructor by reflection, giving the
            // engine, a NoIdPlugin and this test assembly's path as the plugin path.
            var plugin = (IIOConfigurationPluginInternal)Activator.CreateInstance(typeof(IOConfigurationPlugin), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { _mHost.Engine, new NoIdPlugin(), typeof(HostFixture).Assembly.Location, false, string.Empty }, null);
            // Each call stands in for a restart: a new settings object built through the
            // non-public constructor with only this one plugin.
            IOConfigurationPluginsSetting Start() => (IOConfigurationPluginsSetting)Activator.CreateInstance(typeof(IOConfigurationPluginsSetting),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { _mHost.Engine, new[] { plugin } }, null);

            // Deleting the file first means the "before" object starts from defaults.
            File.Delete(file);
            var before = Start();
            Assert.Equal("2.0", before.GetPluginInfo(0).SelectedVersion);
            before.GetPluginInfo(0).SelectedVersion = "1.0";
            before.SaveDataInConfigFile();
            // Sets a fixed write time on the saved file, as LoadSettingsFile does, before the
            // second object is built.
            File.SetLastWriteTime(file, new DateTime(2022, 1, 1));

            var after = Start();
            // The saved path-keyed entry and the installed plugin merge into one entry instead of
            // two.
            Assert.Equal(1, after.GetNumPlugins());
            Assert.True(after.GetPluginInfo(0).IsInstalled);
            Assert.Equal("1.0", after.GetPluginInfo(0).SelectedVersion);
        }

        /// <summary>
        /// A plugin that reports no ID, so its settings entry goes by its path.
        /// </summary>
        public class NoIdPlugin : VersionOnePlugin, IIOConfigurationPlugin
        {
            /// <summary>
            /// Because this class re-declares IIOConfigurationPlugin, calls made through the
            /// interface reach these hiding members instead of the inherited ones.
            /// </summary>
            public new string ID => null;
            public new IEnumerable<string> GetSupportedEditorVersions() => new[] { "2.0", "1.0" };
        }

        /// <summary>
        /// The settings are read again when a plugin's selected version is looked up.
        /// </summary>
        void LoadSettingsFile(string file, string content, int year)
        {
            File.WriteAllText(file, content);
            // Each caller passes a later year, so every rewrite gets a write time different from
            // the one read before.
            File.SetLastWriteTime(file, new DateTime(year, 1, 1));
            // The file lookup is done only to make the settings be read again; its plugin and
            // error are thrown away.
            Assert.True(IOConfigFrameworkHelper.TryGetPluginForFile(_mHost.DepotFile("Bench.sfp"), _mHost.Engine, out _, out _));
        }
    }
}
