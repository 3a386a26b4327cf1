/*
 * Tests for plugin discovery and lookup through IOConfigFrameworkHelper, run against the engine of
 * the shared host fixture. Each test calls GetAllPlugins or a lookup helper and checks the wrapped
 * plugin objects: the studio plugin's name and icon file, error entries for an unsupported plugin
 * and for a DLL that fails to load, lookups by ID and by file returning one instance, the error
 * texts when nothing matches, and channel-name queries on version-two and version-one plugins.
 * HostTests is partial and spread over several test files. Its "Host" collection gives every part
 * the same HostFixture, and the named orderer sets the run order.
 */
using System;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.IOConfigurationFramework;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    [Collection("Host")]
    [TestCaseOrderer("IOConfigurationFramework.Tests.FinallyLastOrderer", "IOConfigurationFramework.Tests")]
    public partial class HostTests
    {
        /// <summary>
        /// Shared by the whole collection, so changes that tests make to its engine, settings file,
        /// registry or environment remain visible to later tests.
        /// </summary>
        readonly HostFixture _mHost;

        /// <summary>
        /// xUnit passes in the collection fixture; every test instance gets the same fixture
        /// object.
        /// </summary>
        public HostTests(HostFixture host)
        {
            _mHost = host;
        }

        [Fact]
        public void DiscoveryWrapsTheStudioPluginAndWritesItsIcon()
        {
            var plugins = IOConfigFrameworkHelper.GetAllPlugins(_mHost.Engine).ToList();
            // Single throws when the studio ID appears zero times or more than once, so this also
            // checks that it was wrapped exactly once.
            var studio = plugins.Single(plugin => plugin.ID == HostFixture.StudioId);
            Assert.False(studio.PluginContainError);
            Assert.Equal("Studio Editor", studio.DisplayName);
            Assert.EndsWith(".ico", studio.IconFilePath);
            // The length check proves discovery actually wrote icon bytes, not just a path.
            Assert.True(new FileInfo(studio.IconFilePath).Length > 0);
            // Looking the icon up by ID must give back the same path that discovery stored on the
            // wrapper.
            Assert.Equal(studio.IconFilePath, IOConfigFrameworkHelper.GetIconPath(_mHost.Engine, HostFixture.StudioId));
        }

        [Fact]
        public void DiscoveryMarksAnUnsupportedVersionRecordsAFailingDllAndSkipsOtherFiles()
        {
            var plugins = IOConfigFrameworkHelper.GetAllPlugins(_mHost.Engine).ToList();
            // Two files export the same plugins: the failed one stays once for each file, the
            // loaded one once.
            Assert.Equal(2, plugins.Count(plugin => plugin.ID == UnsupportedPlugin.PluginId));
            Assert.Single(plugins, plugin => plugin.ID == VersionOnePlugin.PluginId);
            var old = plugins.First(plugin => plugin.ID == UnsupportedPlugin.PluginId);
            Assert.True(old.PluginContainError);
            Assert.Equal($"The plugin Old Plugin ({UnsupportedPlugin.PluginId}) is not supported by this version of the framework.", old.ErrorDescription);
            // Only one entry ends with Failing.dll. Its ID is null because the load failed before
            // an ID could be read, and the error text names the missing base type.
            var failing = plugins.Single(plugin => plugin.PluginPath.EndsWith("Failing.dll"));
            Assert.True(failing.PluginContainError);
            Assert.Null(failing.ID);
            Assert.Contains("MissingBase", failing.ErrorDescription);
            // A file that is not a .NET assembly produces no entry at all, not an error entry.
            Assert.DoesNotContain(plugins, plugin => plugin.PluginPath.EndsWith("NotDotNet.dll"));
        }

        [Fact]
        public void PluginsAreFoundByIdByFileAndAsTheStudioEditor()
        {
            // On success the error comes back as an empty string, not null.
            Assert.True(IOConfigFrameworkHelper.TryGetPluginById(_mHost.Engine, HostFixture.StudioId, out var byId, out var error));
            Assert.Equal(string.Empty, error);
            Assert.True(IOConfigFrameworkHelper.TryGetPluginForFile(_mHost.DepotFile("Bench.sfp"), _mHost.Engine, out var byFile, out error));
            // Assert.Same requires the very same wrapper object from all three lookups, not equal
            // copies.
            Assert.Same(byId, byFile);
            Assert.Same(byId, IOConfigFrameworkHelper.GetInstrumentStudioEditorPlugin(_mHost.Engine));
        }

        [Fact]
        public void LookupsGiveTheirErrorTextsWhenNoPluginFits()
        {
            // An unknown ID gives false, a null plugin and a text that quotes the ID; an empty ID
            // gives a different text.
            Assert.False(IOConfigFrameworkHelper.TryGetPluginById(_mHost.Engine, "{none}", out var plugin, out var error));
            Assert.Null(plugin);
            Assert.Equal("No I/O configuration plugin with ID {none} is installed.", error);
            Assert.False(IOConfigFrameworkHelper.TryGetPluginById(_mHost.Engine, string.Empty, out plugin, out error));
            Assert.Equal("The plugin ID is missing.", error);
            // For an unknown ID the icon lookup returns a fixed constant instead of failing.
            Assert.Equal(IOConfigIconStrings.NoIOConfigEditorFound, IOConfigFrameworkHelper.GetIconPath(_mHost.Engine, "{none}"));
            Assert.False(IOConfigFrameworkHelper.TryGetPluginForFile("notes.txt", _mHost.Engine, out plugin, out error));
            Assert.Null(plugin);
            Assert.Equal("No installed plugin supports the file notes.txt.", error);
        }

        [Fact]
        public void ChannelNamesComeFromTheSessionForVersionTwoAndFromTheOldCallBefore()
        {
            IOConfigFrameworkHelper.TryGetPluginById(_mHost.Engine, HostFixture.StudioId, out var studio, out _);
            var data = File.ReadAllBytes(_mHost.DepotFile("Bench.sfp"));
            // Bench.sfp holds two sessions that can be created.
            Assert.Equal(2UL, studio.GetCreatableSessionCount(data));
            // The version-two studio plugin answers the extended call from the serialized data.
            Assert.Equal(new[] { "0", "1" }, studio.GetChannelNamesForAttributeEx(1, data, "DCPower", "SMU-4139", 2001));
            // The older call without data is not served by the studio plugin and throws
            // InvalidProgramException.
            Assert.Throws<InvalidProgramException>(() => ((IIOConfigurationPlugin)studio).GetChannelNamesForAttribute("DCPower", "SMU-4139", 2001));

            IOConfigFrameworkHelper.TryGetPluginById(_mHost.Engine, VersionOnePlugin.PluginId, out var old, out _);
            // The version-one plugin's answer is just its three arguments joined by slashes, which
            // shows the data passed in was not used.
            Assert.Equal(new[] { "DCPower/SMU-4139/2001" }, old.GetChannelNamesForAttributeEx(1, data, "DCPower", "SMU-4139", 2001));
        }
    }
}
