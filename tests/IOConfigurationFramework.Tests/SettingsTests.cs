using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        IOConfigurationPluginsSetting Settings => IOConfigurationPluginsSetting.GetInstance(_mHost.Engine, IOConfigFrameworkHelper.GetAllPlugins(_mHost.Engine));

        [Fact]
        public void SettingsHoldEachInstalledPluginWithItsVersionsAndTexts()
        {
            var studio = Settings.GetPluginInfo(HostFixture.StudioId);
            Assert.Equal("2.0", studio.SelectedVersion);
            Assert.Equal(new[] { "2.0", "1.0" }, studio.SupportedVersions);
            Assert.Equal("Installed.", studio.GetAdditionalInfo(_mHost.Engine));
            Assert.Equal($"Installed but not available: The plugin Old Plugin ({UnsupportedPlugin.PluginId}) is not supported by this version of the framework.",
                Settings.GetPluginInfo(UnsupportedPlugin.PluginId).GetAdditionalInfo(_mHost.Engine));
            Assert.NotNull(Settings.GetPluginInfo(0));
            Assert.Null(Settings.GetPluginInfo(-1));
            Assert.Null(Settings.GetPluginInfo(Settings.GetNumPlugins()));
            Assert.Null(Settings.GetPluginInfo("{none}"));
        }

        [Fact]
        public void SettingsAreSavedWithoutFailedPluginsAndLoadedInBothFileFormats()
        {
            var file = Path.Combine(_mHost.Engine.GetTestStandPath(TestStandPaths.Config), "IOConfigurationSettings.ini");
            Settings.SaveDataInConfigFile();
            var saved = XDocument.Load(file);
            Assert.Equal("IOConfigurationSettings", saved.Root.Name.LocalName);
            var ids = saved.Root.Elements("PluginSettings").Select(plugin => (string)plugin.Attribute("Id")).ToList();
            Assert.Contains(HostFixture.StudioId, ids);
            Assert.DoesNotContain(UnsupportedPlugin.PluginId, ids);
            Assert.DoesNotContain(ids, id => id.EndsWith("Failing.dll"));

            LoadSettingsFile(file, "<IOConfigurationSettings><PluginSettings Id=\"{retired}\" Name=\"Retired\" SelectedVersion=\"3.1\" /></IOConfigurationSettings>", 2020);
            var retired = Settings.GetPluginInfo("{retired}");
            Assert.False(retired.IsInstalled);
            Assert.Equal("3.1", retired.SelectedVersion);
            Assert.Equal("Not installed.", retired.GetAdditionalInfo(_mHost.Engine));

            LoadSettingsFile(file, "<Plugins><Plugin Id=\"{older}\" Name=\"Older\" /></Plugins>", 2021);
            Assert.Equal("Select a version", Settings.GetPluginInfo("{older}").SelectedVersion);
            Assert.Equal("2.0", Settings.GetPluginInfo(HostFixture.StudioId).SelectedVersion);
        }

        /// <summary>
        /// The settings are read again when a plugin's selected version is looked up.
        /// </summary>
        void LoadSettingsFile(string file, string content, int year)
        {
            File.WriteAllText(file, content);
            File.SetLastWriteTime(file, new DateTime(year, 1, 1));
            Assert.True(IOConfigFrameworkHelper.TryGetPluginForFile(_mHost.DepotFile("Bench.sfp"), _mHost.Engine, out _, out _));
        }
    }
}
