using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using Microsoft.Win32;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using NationalInstruments.TestStand.IOConfigurationPlugin;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace IOConfigurationFramework.Tests
{
    /// <summary>
    /// The host's set-up, done once before the framework's singletons are first used: a working
    /// directory holding the plugin folder under its literal name, `public` pointing at a folder
    /// whose depot holds the sample files, and the engine.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public const string PluginFolderName = @"C:\Program Files\National Instruments\Shared\TestStand\IOConfiguration Plugins\";
        public const string StudioId = IOConfigsConstants.InstrStudioPluginId;

        public HostFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "iocfg-" + Guid.NewGuid().ToString("N"));
            PluginFolder = Path.Combine(Root, PluginFolderName);
            Directory.CreateDirectory(PluginFolder);
            var binaries = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(binaries, "StudioPlugin.dll"), Path.Combine(PluginFolder, "StudioPlugin.dll"));
            File.Copy(typeof(HostFixture).Assembly.Location, Path.Combine(PluginFolder, "UnsupportedPlugin.dll"));
            // A second copy exports both plugins again under the same IDs.
            File.Copy(typeof(HostFixture).Assembly.Location, Path.Combine(PluginFolder, "SameIds.dll"));
            File.WriteAllText(Path.Combine(PluginFolder, "NotDotNet.dll"), "not an assembly");
            CompileFailingPlugin();

            Directory.SetCurrentDirectory(Root);
            Environment.SetEnvironmentVariable("public", Path.Combine(Root, "Public"));
            Directory.CreateDirectory(IOConfigsConstants.ImportDepotPath);
            foreach (var sample in Directory.GetFiles(Path.Combine(binaries, "samples")))
            {
                File.Copy(sample, DepotFile(Path.GetFileName(sample)));
            }

            Engine = new Engine(Path.Combine(Root, "Engine"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "Registry"));
            RegisterStudioApplication();
            Environment.SetEnvironmentVariable("PATH", Path.Combine(binaries, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public const string StudioKey = @"SOFTWARE\National Instruments\InstrumentStudio 2025";

        /// <summary>
        /// Installs the studio application stand-in: an empty application file and its registry
        /// entry. Mono keeps registry key folders in lower case while the framework looks for the
        /// key's cased name among the sub-key names, so a folder of that name is made beside it.
        /// </summary>
        public void RegisterStudioApplication()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, "Studio")).FullName;
            File.WriteAllText(Path.Combine(folder, "InstrumentStudio.exe"), string.Empty);
            using (var key = Registry.LocalMachine.CreateSubKey(StudioKey + @"\CurrentVersion"))
            {
                key.SetValue("Path", folder);
            }

            Directory.CreateDirectory(Path.Combine(Root, "Registry", "LocalMachine", "software", "national instruments", "InstrumentStudio 2025"));
        }

        public string Root { get; }
        public string PluginFolder { get; }
        public Engine Engine { get; }

        public string DepotFile(string name) => Path.Combine(IOConfigsConstants.ImportDepotPath, name);

        /// <summary>
        /// Writes the file beside the depot and moves it in, so that the depot sees it whole.
        /// </summary>
        public void AddToDepot(string name, string content)
        {
            var staged = Path.Combine(Root, name);
            File.WriteAllText(staged, content);
            File.Move(staged, DepotFile(name));
        }

        public IOConfiguration GetConfiguration(string name)
        {
            Assert.True(IOConfigurationManager.GetInstance(Engine).TryGetIOConfiguration(DepotFile(name), out var configuration));
            return configuration;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// Retries a file operation that meets the framework's own exclusive check of the file.
        /// </summary>
        public static void Retry(Action fileOperation)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    fileOperation();
                    return;
                }
                catch (IOException) when (i < 50)
                {
                    Thread.Sleep(20);
                }
            }
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Failing.dll derives its one type from an assembly that is not deployed beside it.
        /// </summary>
        void CompileFailingPlugin()
        {
            var provider = new CSharpCodeProvider();
            var missing = Path.Combine(Root, "MissingBase.dll");
            foreach (var (output, source, references) in new[]
            {
                (missing, "public class MissingBase { }", new string[0]),
                (Path.Combine(PluginFolder, "Failing.dll"), "public class Failing : MissingBase { }", new[] { missing })
            })
            {
                var results = provider.CompileAssemblyFromSource(new CompilerParameters(references, output), source);
                Assert.False(results.Errors.HasErrors);
            }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>
    /// Runs the test methods whose names start with "Finally" after all others of their class.
    /// </summary>
    public class FinallyLastOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name.StartsWith("Finally"));
        }
    }

    /// <summary>
    /// A plugin of version 1 whose oldest compatible version the framework does not support.
    /// The fixture deploys this assembly into the plugin folder to export it and the one below.
    /// </summary>
    [Export(typeof(IIOConfigurationPlugin))]
    public class UnsupportedPlugin : IIOConfigurationPlugin
    {
        public const string PluginId = "{0E3A6F2C-51D4-4B7E-9E33-2B4C7A1D0F01}";
        public string DisplayName => "Old Plugin";
        public string EditorDescription => "An editor of an older framework.";
        public string Extension => "old";
        public string ID => PluginId;
        public string ImageResourceName => "IOConfigurationFramework.Tests.NoIcons.Icon";
        public string EditorName => "OldEditor.exe";
        public string Version => "1.0.0.0";
        public string OldestCompatibleVersion => "0.9.0.0";
        public IEnumerable<string> GetChannelNamesForAttribute(string instrumentType, string instrumentModel, ulong attributeID) => new[] { instrumentType + "/" + instrumentModel + "/" + attributeID };
        public bool IsFileSupported(string version, string filePath) => false;
        public void Initialize() => throw new NotSupportedException();
        public void Cleanup() => throw new NotSupportedException();
        public IEnumerable<string> GetSupportedEditorVersions() => throw new NotSupportedException();
        public bool VerifyIfRunnable(string version, string filePath) => throw new NotSupportedException();
        public byte[] SerializeFromFile(string version, string filePath) => throw new NotSupportedException();
        public string DeserializeToFile(string version, byte[] serializedData, string directoryPath, string name, bool overwriteFile) => throw new NotSupportedException();
        public ulong GetCreatableSessionCount(byte[] serializedData) => throw new NotSupportedException();
        public ISessionInformation GetSessionInformation(byte[] serializedData, ulong index) => throw new NotSupportedException();
        public ICustomPanelInformation GetCustomPanelInformation(byte[] serializedData, ulong index) => throw new NotSupportedException();
        public IEnumerable<IAttribute> GetAttributes(byte[] serializedData, ulong index, AttributeFilter attributeFilter) => throw new NotSupportedException();
        public IEnumerable<IAttribute> GetSweepableAttributes(string instrumentType, string instrumentModel) => throw new NotSupportedException();
        public IEnumerable<string> GetEnumValuesForAttribute(string instrumentType, string instrumentModel, ulong attributeID) => throw new NotSupportedException();
        public Tuple<double, double> GetRangeForAttributes(string instrumentType, string instrumentModel, ulong attributeID) => throw new NotSupportedException();
        public bool IsCapabilitySupported(string instrumentType, PluginCapabilities pluginCapabilities) => throw new NotSupportedException();
        public bool IsRuntimeCapabilitySupported(string instrumentType, PluginRuntimeCapabilities pluginRuntimeCapabilities) => throw new NotSupportedException();
        public void LaunchApplicationForRoundTrip(string version, string filePath, string pinMapFilePath, long parentWindowHandle, bool isPinAware) => throw new NotSupportedException();
        public void LaunchApplicationAndMonitorDevice(string version, string aliasName) => throw new NotSupportedException();
        public void LaunchApplicationAndMonitorIOConfiguration(string version, string seralizedDataFilePath, string pinMapFilePath, bool isPinAware) => throw new NotSupportedException();
        public void LaunchApplicationAndCreateDebugLayout(string version, string pinMapFilePath, bool isPinAware) => throw new NotSupportedException();
    }

    /// <summary>
    /// A supported plugin of version 1, so the framework uses its old channel-name call.
    /// </summary>
    [Export(typeof(IIOConfigurationPlugin))]
    public class VersionOnePlugin : UnsupportedPlugin, IIOConfigurationPlugin
    {
        public new const string PluginId = "{0E3A6F2C-51D4-4B7E-9E33-2B4C7A1D0F02}";
        public new string ID => PluginId;
        public new string OldestCompatibleVersion => "1.0.0.0";
        public new IEnumerable<string> GetSupportedEditorVersions() => new[] { "1.0" };
    }
}
