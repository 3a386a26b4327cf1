/*
 * Tests for the editing, monitoring and launch paths that start outside programs. Editing runs a
 * shell script, named in STUDIO_EDITOR_COMMAND, that appends a session section to the file it is
 * given; each test clears that variable in a finally block. Monitoring and debug-layout launches
 * print a line that CaptureConsole collects. The registry test removes the studio application's
 * key and registers it again afterwards. The file-browser test reads the command line from the
 * file named in EXPLORER_OUTPUT.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    public partial class HostTests
    {
        [Fact]
        public void EditingRoundTripsThroughTheEditorAndGivesTheChangedConfiguration()
        {
            // The Bench configuration's serialized text, as UTF-8 bytes, is the data handed to the
            // editor.
            var data = Encoding.UTF8.GetBytes(_mHost.GetConfiguration("Bench.sfp").SerializedDataStr);
            var temp = _mHost.Engine.GetTestStandPath(TestStandPaths.Temp);
            UseEditorThatAddsASession();
            try
            {
                Assert.True(IOConfigFrameworkHelper.EditIOConfiguration(_mHost.Engine, HostFixture.StudioId, data, "Edited.sfp", 0, out var updated));
                // The script appended DMM3 after the two sessions Bench already holds, and the
                // temporary file named after the given name is gone afterwards.
                Assert.Equal(new[] { "DMM1", "SMU1", "DMM3" }, updated.Sessions.Select(session => session.SessionInformation.AliasName));
                Assert.False(File.Exists(Path.Combine(temp, "Edited.sfp")));
            }
            finally
            {
                // Cleared so the following edit, and later tests, run without the script.
                Environment.SetEnvironmentVariable("STUDIO_EDITOR_COMMAND", null);
            }

            // Without the script nothing changes: the call returns false with a null result and
            // still removes its temporary file.
            Assert.False(IOConfigFrameworkHelper.EditIOConfiguration(_mHost.Engine, HostFixture.StudioId, data, "Unchanged.sfp", 0, out var unchanged));
            Assert.Null(unchanged);
            Assert.False(File.Exists(Path.Combine(temp, "Unchanged.sfp")));
            // For an unknown plugin, the lookup error is wrapped in a "Failed to open" message.
            Assert.Equal("Failed to open the I/O configuration: No I/O configuration plugin with ID {none} is installed.",
                Assert.Throws<Exception>(() => IOConfigFrameworkHelper.EditIOConfiguration(_mHost.Engine, "{none}", data, "None.sfp", 0, out _)).Message);
        }

        [Fact]
        public void EditingADepotFileRefreshesItsConfiguration()
        {
            _mHost.AddToDepot("Edit.sfp", OneSession);
            // The depot is picked up asynchronously, so this waits until the new file is loaded
            // before using it.
            HostFixture.WaitUntil(() => Manager.TryGetIOConfiguration(_mHost.DepotFile("Edit.sfp"), out _));
            var configuration = _mHost.GetConfiguration("Edit.sfp");
            UseEditorThatAddsASession();
            try
            {
                configuration.ShowSfPAndRefresh(_mHost.Engine, true);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUDIO_EDITOR_COMMAND", null);
            }

            // The refresh also finishes later: one original session plus the appended one makes
            // two.
            HostFixture.WaitUntil(() => configuration.Sessions.Count == 2);
        }

        void UseEditorThatAddsASession()
        {
            var editor = Path.Combine(_mHost.Root, "editor.sh");
            // The script appends to its first argument, which is the file path the editor command
            // is given.
            File.WriteAllText(editor, "#!/bin/sh\nprintf '[Session]\\nAlias=DMM3\\nInstrumentType=DMM\\nModel=DMM-4081\\nLocation=Dev4\\n' >> \"$1\"\n");
            // Made executable, and the chmod is awaited so the script can run before it is first
            // used.
            System.Diagnostics.Process.Start("chmod", "+x \"" + editor + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("STUDIO_EDITOR_COMMAND", editor);
        }

        [Fact]
        public void MonitoringADeviceLaunchesTheStudioApplication()
        {
            Assert.Equal("Studio application 2.0: monitor device DMM1",
                CaptureConsole(() => IOConfigFrameworkHelper.MonitorSfp(HostFixture.StudioId, "DMM1", "DMM", _mHost.Engine)));
            // Scope devices cannot be monitored; the message carries the plugin's display name and
            // ID.
            Assert.Equal($"Failed to monitor the device Scope1: The plugin Studio Editor ({HostFixture.StudioId}) does not support monitoring devices of type Scope.",
                Assert.Throws<Exception>(() => IOConfigFrameworkHelper.MonitorSfp(HostFixture.StudioId, "Scope1", "Scope", _mHost.Engine)).Message);
        }

        [Fact]
        public void TheStudioApplicationOpensInDebugLayoutMode()
        {
            Assert.Equal("Studio application 2.0: debug layout", CaptureConsole(() => IOConfigFrameworkHelper.LaunchInstrumentStudioInDebugMode(_mHost.Engine)));
        }

        [Fact]
        public void WithoutTheStudioApplicationsRegistryKeyMonitoringAndDebugLayoutFail()
        {
            // Removing the key makes both launch paths fail. The finally block registers it again,
            // because later tests in the shared collection need it.
            Registry.LocalMachine.DeleteSubKeyTree(HostFixture.StudioKey);
            try
            {
                Assert.Equal("Failed to monitor the device DMM1: The registry key of the studio application is missing.",
                    Assert.Throws<Exception>(() => IOConfigFrameworkHelper.MonitorSfp(HostFixture.StudioId, "DMM1", "DMM", _mHost.Engine)).Message);
                Assert.Equal("Failed to launch the studio application: The registry key of the studio application is missing.",
                    Assert.Throws<Exception>(() => IOConfigFrameworkHelper.LaunchInstrumentStudioInDebugMode(_mHost.Engine)).Message);
            }
            finally
            {
                _mHost.RegisterStudioApplication();
            }
        }

        [Fact]
        public void ADepotFileIsShownInTheFileBrowser()
        {
            var output = Path.Combine(_mHost.Root, "explorer.txt");
            Environment.SetEnvironmentVariable("EXPLORER_OUTPUT", output);
            var bench = _mHost.GetConfiguration("Bench.sfp");
            bench.OpenInExplorer();
            // Waiting for the final newline makes sure the whole line has been written before it
            // is compared.
            HostFixture.WaitUntil(() => File.Exists(output) && File.ReadAllText(output).EndsWith("\n"));
            Assert.Equal($"explorer.exe /select, {bench.PathOnDisk}\n", File.ReadAllText(output));
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter, always puts the old writer back even if the action
        /// throws, and returns the trimmed text.
        /// </summary>
        static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }

            return writer.ToString().Trim();
        }
    }
}
