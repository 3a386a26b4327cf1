// Stand-in for the sequencer host's engine API: a plain engine that lets the framework run. It
// keeps its Config, Temp and user temp folders under one root that its creator gives, reads
// resource strings from the *Strings.ini files beside the program, and knows a fixed set of
// adapters. Only the members that the framework and the host's part use are here.
using System;
using System.Collections.Generic;
using System.IO;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TestStandPaths
    {
        Config,
        Temp,
        UserTempDir
    }

    public enum PropertyValueTypes
    {
        PropValType_NamedType
    }

    public enum AutoCreateVariableLocationOptions
    {
        Locals,
        FileGlobals,
        StationGlobals
    }

    public interface IEngine
    {
        int AppMainHwnd { get; }
        StationOptions StationOptions { get; }
        string GetTestStandPath(TestStandPaths path);
        string CreateTempFile(string prefix, string extension, string directory);
        void DoDotNetGarbageCollection(int generation);
        PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options);
        string GetResourceString(string category, string symbol, string defaultString, out bool found);
        Adapter GetAdapterByKeyName(string adapterKeyName);
    }

    public class Engine : IEngine
    {
        #region Fields
        static readonly Dictionary<string, string> _sAdapterDisplayNames = new Dictionary<string, string>
        {
            { "G Flexible VI Adapter", "LabVIEW" },
            { "LabVIEW NXG Adapter", "LabVIEW NXG" },
            { "C/CVI Flexible Prototype Adapter", "LabWindows/CVI" },
            { "DLL Flexible Prototype Adapter", "C/C++ DLL" },
            { "DotNet Adapter", ".NET" },
            { "Python Adapter", "Python" },
            { "ActiveX Automation Adapter", "ActiveX/COM" },
            { "Sequence Adapter", "Sequence" }
        };

        readonly Dictionary<TestStandPaths, string> _mPaths = new Dictionary<TestStandPaths, string>();
        readonly Dictionary<string, string> _mResourceStrings = new Dictionary<string, string>();
        #endregion

        /// <summary>
        /// Creates the engine's folders under rootDirectory and reads the resource string files.
        /// </summary>
        public Engine(string rootDirectory)
        {
            _mPaths[TestStandPaths.Config] = Path.Combine(rootDirectory, "Cfg");
            _mPaths[TestStandPaths.Temp] = Path.Combine(rootDirectory, "Temp");
            _mPaths[TestStandPaths.UserTempDir] = Path.Combine(rootDirectory, "UserTemp");
            foreach (var path in _mPaths.Values)
            {
                Directory.CreateDirectory(path);
            }

            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*Strings.ini"))
            {
                ReadStringFile(file);
            }
        }

        /// <summary>
        /// This stub always returns 0, whereas the TestStand engine's AppMainHwnd returns whatever
        /// main-window handle the application has set on it.
        /// </summary>
        public int AppMainHwnd => 0;

        public StationOptions StationOptions { get; } = new StationOptions();

        public string GetTestStandPath(TestStandPaths path)
        {
            return _mPaths[path];
        }

        public string CreateTempFile(string prefix, string extension, string directory)
        {
            while (true)
            {
                var path = Path.Combine(directory, prefix + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
                try
                {
                    new FileStream(path, FileMode.CreateNew).Dispose();
                    return path;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Name taken: try another.
                }
            }
        }

        public void DoDotNetGarbageCollection(int generation)
        {
            GC.Collect(generation);
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            // This stub ignores valueType, asArray and options and always returns a single empty
            // object of the given type name, whereas TestStand's NewPropertyObject builds an array
            // when asArray is true and honours the value type and options.
            return new PropertyObject(typeName);
        }

        public string GetResourceString(string category, string symbol, string defaultString, out bool found)
        {
            found = _mResourceStrings.TryGetValue(category + "|" + symbol, out var value);
            return found ? value : defaultString;
        }

        /// <summary>
        /// Throws ArgumentException for a key name that names no adapter.
        /// </summary>
        public Adapter GetAdapterByKeyName(string adapterKeyName)
        {
            if (!_sAdapterDisplayNames.TryGetValue(adapterKeyName, out var displayName))
            {
                throw new ArgumentException("Unknown adapter key name: " + adapterKeyName);
            }

            return new Adapter(displayName);
        }

        /// <summary>
        /// Reads "[CATEGORY]" headers and "SYMBOL = text" lines; lines starting with ';' are comments.
        /// </summary>
        void ReadStringFile(string file)
        {
            string category = string.Empty;
            foreach (var rawLine in File.ReadAllLines(file))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    category = line.Substring(1, line.Length - 2);
                    continue;
                }

                int separator = line.IndexOf('=');
                if (line.StartsWith(";") || separator < 1)
                {
                    continue;
                }

                _mResourceStrings[category + "|" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }
    }

    public class StationOptions
    {
        public AutoCreateVariableLocationOptions AutoCreateVariableLocation { get; set; } = AutoCreateVariableLocationOptions.Locals;
    }

    public class Adapter
    {
        public Adapter(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }

    public class StepType
    {
        public StepType(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A step of the given type with its own property tree.
    /// </summary>
    public class Step
    {
        readonly PropertyObject _mPropertyObject;

        public Step(string stepTypeName)
        {
            StepType = new StepType(stepTypeName);
            _mPropertyObject = new PropertyObject(stepTypeName);
        }

        public StepType StepType { get; }

        public PropertyObject AsPropertyObject()
        {
            return _mPropertyObject;
        }
    }
}
