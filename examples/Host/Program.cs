// The host's part, as a sequencer host does it: create the engine, list the plugins and the
// import depot, turn one configuration into step data, check a create-session step, then reach
// the studio application, the editor and the file browser through their stand-ins.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;

namespace IOConfigurationExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The optional first argument names the engine's root folder; without one, a folder
            // named Engine under the current directory is used, and the engine creates its Cfg,
            // Temp and UserTemp folders beneath whichever root is chosen.
            var engine = new Engine(args.Length > 0 ? args[0] : Path.GetFullPath("Engine"));

            Console.WriteLine("Plugins:");
            foreach (var plugin in IOConfigFrameworkHelper.GetAllPlugins(engine))
            {
                // When PluginContainError is set, the version column shows "-" instead of the
                // plugin's Version, while the error text and icon path are still printed.
                Console.WriteLine($"  {plugin.DisplayName} {plugin.ID} version {(plugin.PluginContainError ? "-" : plugin.Version)}"
                    + $" error \"{plugin.ErrorDescription}\" icon {plugin.IconFilePath}");
            }

            var manager = IOConfigurationManager.GetInstance(engine);
            Console.WriteLine("Depot " + IOConfigsConstants.ImportDepotPath + ":");
            IOConfiguration first = null;
            // Sorting the full paths with the default, culture-aware string order makes the
            // listing and the choice of first configuration stable between runs, whatever order
            // Directory.GetFiles returns.
            foreach (var path in Directory.GetFiles(IOConfigsConstants.ImportDepotPath).OrderBy(p => p))
            {
                // The Boolean result is not checked, so each listed file is expected to produce a
                // configuration object.
                manager.TryGetIOConfiguration(path, out var configuration);
                Console.WriteLine($"  {configuration.DisplayName} ({configuration.CurrentLoadState}):");
                // Indents every line of a multi-line description: "a\nb" prints as "    a" and "
                // b" under the configuration's heading.
                Console.WriteLine("    " + configuration.GetDescription().Replace("\n", "\n    "));
                // Keeps only the earliest configuration in sorted order; the step data, the
                // create-session step and all the studio and editor calls below work on this one
                // configuration.
                first = first ?? configuration;
            }

            var stepData = first.ToPropertyObject(engine);
            Console.WriteLine($"Step data ({stepData.TypeName}) of {stepData.GetValString("DisplayName", 0)}, plugin {stepData.GetValString("PluginId", 0)}:");
            var sessions = stepData.GetPropertyObject("IOSessions", 0);
            for (int i = 0; i < sessions.GetNumElements(); i++)
            {
                var session = sessions.GetPropertyObjectByOffset(i, 0);
                // A session's details sit in its Attributes tree under SessionData, not among the
                // session's own sub-properties, so they are read through Attributes.
                var sessionData = session.Attributes.GetPropertyObject("SessionData", 0);
                Console.WriteLine($"  {session.GetValString("DisplayName", 0)}: {session.GetValString("Description", 0)}"
                    + $" [{sessionData.GetValString("SessionInfo.InstrumentType", 0)} {sessionData.GetValString("SessionInfo.ModelName", 0)}"
                    + $" at {sessionData.GetValString("SessionInfo.Location", 0)}, editor {sessionData.GetValString("EditorName", 0)}]");
                PrintAttributes("all", sessionData.GetPropertyObject("AllAttributes", 0));
                PrintAttributes("sweepable", sessionData.GetPropertyObject("SweepableAttributes", 0));
            }

            var step = new Step(IOConfigsConstants.CreateSessionStepTypeName);
            // On a fresh step the configurations array is empty, so offset 0 equals the element
            // count and option 1 appends stepData as the first element, where a plain set would
            // fail for lack of an element.
            step.AsPropertyObject().GetPropertyObject(IOConfigsConstants.IOConfigurationsLookup, 0).SetPropertyObjectByOffset(0, 1, stepData);
            // Must run before the next statement, which reads the IsPluginInstalled attribute from
            // the step's attributes.
            IOConfigFrameworkUtil.IsPluginInstalled(engine, step);
            Console.WriteLine($"Create-session step: {IOConfigFrameworkUtil.IsStepOfCreateSessionType(step)},"
                + $" plugin installed: {step.AsPropertyObject().Attributes.GetValBoolean("IsPluginInstalled", 0)}");

            // Installs the application file and registry entry before any of the following calls
            // reach the studio application.
            RegisterStudioApplication(Path.GetFullPath("Studio"));
            // The first session of the first configuration supplies the alias and instrument type
            // that MonitorSfp receives.
            var dmm = first.Sessions[0].SessionInformation;
            IOConfigFrameworkHelper.MonitorSfp(IOConfigsConstants.InstrStudioPluginId, dmm.AliasName, dmm.InstrumentType, engine);
            IOConfigFrameworkHelper.LaunchInstrumentStudioInDebugMode(engine);
            // The stored serialized text is passed back as UTF-8 bytes with only the file name,
            // not the full path, and the engine's main window handle as parent.
            var edited = IOConfigFrameworkHelper.EditIOConfiguration(engine, first.Plugin.ID, Encoding.UTF8.GetBytes(first.SerializedDataStr),
                Path.GetFileName(first.PathOnDisk), engine.AppMainHwnd, out var updated);
            // The updated configuration is read only when the edit reports success, so a refused
            // edit prints just "Edited: False".
            Console.WriteLine($"Edited: {edited}" + (edited ? $", now {updated.Sessions.Count} session(s)" : string.Empty));
            first.OpenInExplorer();

            // Called last, after every use of the manager and its configurations.
            IOConfigurationManager.CleanupForShutdown();
        }

        /// <summary>
        /// Installs the studio application stand-in: an empty application file and its registry
        /// entry. Mono keeps registry key folders in lower case while the framework looks for the
        /// key's cased name among the sub-key names, so a folder of that name is made beside it.
        /// </summary>
        static void RegisterStudioApplication(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "InstrumentStudio.exe"), string.Empty);
            // CreateSubKey opens the key or creates it with any missing parents; disposing it in
            // the using block closes the key once the Path value is set.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\National Instruments\InstrumentStudio 2025\CurrentVersion"))
            {
                key.SetValue("Path", folder);
            }

            // Path.Combine throws ArgumentNullException when MONO_REGISTRY_PATH is not set.
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "LocalMachine", "software", "national instruments", "InstrumentStudio 2025"));
        }

        static void PrintAttributes(string kind, PropertyObject attributes)
        {
            for (int i = 0; i < attributes.GetNumElements(); i++)
            {
                var attribute = attributes.GetPropertyObjectByOffset(i, 0);
                var text = $"    {kind}: {attribute.GetValString("DisplayName", 0)} = \"{attribute.GetValString("DefaultValue", 0)}\" {attribute.GetValString("Units", 0)}";
                // Only numeric attributes carrying LowLimit get a range, and HighLimit is read
                // alongside it: limits 0.1 and 1000 append " range 0.1..1000".
                if (attribute.Exists("LowLimit"))
                {
                    text += $" range {attribute.GetValNumber("LowLimit", 0)}..{attribute.GetValNumber("HighLimit", 0)}";
                }

                // Each List call adds nothing for an empty array, so a line gains " values ..." or
                // " channels ..." only when there are entries.
                text += List(" values", attribute.GetPropertyObject("EnumValues", 0)) + List(" channels", attribute.GetPropertyObject("ChannelNames", 0));
                Console.WriteLine(text);
            }
        }

        static string List(string label, PropertyObject array)
        {
            // The empty lookup reads each element's own value, and the query is only evaluated
            // inside string.Join below, never for an empty array.
            var items = Enumerable.Range(0, array.GetNumElements()).Select(i => array.GetPropertyObjectByOffset(i, 0).GetValString("", 0));
            // Joins the entries with "|" after the label: three function values give " values DC
            // Volts|AC Volts|2-Wire Resistance".
            return array.GetNumElements() == 0 ? string.Empty : label + " " + string.Join("|", items);
        }
    }
}
