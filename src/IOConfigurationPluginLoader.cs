/*
 * Builds the plugin table from every .dll in one directory. Each file is composed with MEF to
 * collect its IIOConfigurationPlugin exports, each export is wrapped, and a failing file yields
 * one error entry. Good entries are keyed by plugin ID and error entries by file path plus index.
 */
namespace NationalInstruments.TestStand.IOConfigurationFramework
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.Composition;
	using System.ComponentModel.Composition.Hosting;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	using NationalInstruments.TestStand.Interop.API;
	using NationalInstruments.TestStand.IOConfigurationPlugin;

	internal class IOConfigurationPluginLoader
	{
		/// <summary>
		/// SatisfyImportsOnce refills this for each file in turn, so it holds only the exports of
		/// the file just composed.
		/// </summary>
		[ImportMany(typeof(IIOConfigurationPlugin))]
		IEnumerable<IIOConfigurationPlugin>? _mIOConfigurationPlugins;

		internal Dictionary<string, IOConfigurationPlugin> CreateAndCachePluginModulesInstance(IEngine engine, string pluginDirectory)
		{
			return GetPluginsInDirectory(engine, pluginDirectory);
		}

		Dictionary<string, IOConfigurationPlugin> GetPluginsInDirectory(IEngine engine, string directory)
		{
			Dictionary<string, IOConfigurationPlugin> plugins = new Dictionary<string, IOConfigurationPlugin>();
			if (!Directory.Exists(directory))
				return plugins;

			// Only the top level of the directory is searched.
			string[] dllFiles = Directory.GetFiles(directory, "*.dll");
			foreach (var dllFile in dllFiles)
			{
				var pluginInformationList = GetPluginModuleInFile(engine, dllFile);
				var pluginCount = 0;
				foreach (var pluginInformation in pluginInformationList)
				{
					if (!pluginInformation.PluginContainError)
					{
						// A plugin that reports the ID of one loaded before it takes that one's place,
						// as it does in the plugin settings.
						plugins[pluginInformation.ID!] = pluginInformation;
					}
					else
					{
						// Error entries have no ID, so a failing file at path P is keyed P + "0".
						// The index counts every entry from the file, including good ones.
						plugins.Add(pluginInformation.PluginPath! + pluginCount.ToString(), pluginInformation);
					}

					pluginCount++;
				}
			}

			return plugins;
		}

		IEnumerable<IOConfigurationPlugin> GetPluginModuleInFile(IEngine engine, string filePath)
		{
			var retVal = new List<IOConfigurationPlugin>();
			try
			{
				using (var catalog = new AggregateCatalog())
				{
					catalog.Catalogs.Add(new AssemblyCatalog(filePath));

					using (var container = new CompositionContainer(catalog))
					{
						container.SatisfyImportsOnce(this);
					}
				}

				// An exception from a wrapper's constructor, such as a failed icon extraction,
				// falls to the general catch and becomes an error entry for the file.
				retVal.AddRange(_mIOConfigurationPlugins!.Select(plugin => new IOConfigurationPlugin(engine, plugin, filePath, false, string.Empty)));
			}
			catch (ReflectionTypeLoadException rLE)
			{
				// Each loader message goes on its own line of the entry's error text.
				var loaderErrors = new System.Text.StringBuilder();
				foreach (var exception in rLE.LoaderExceptions)
				{
					loaderErrors.AppendLine(exception.Message);
				}

				var pluginInformation = new IOConfigurationPlugin(engine, null, filePath, true, loaderErrors.ToString());
				retVal.Add(pluginInformation);
			}
			catch (BadImageFormatException) // Ignore files that are not .Net libraries.
			{
			}
			catch (Exception e)
			{
				var pluginInformation = new IOConfigurationPlugin(engine, null, filePath, true, e.Message);
				retVal.Add(pluginInformation);
			}

			return retVal;
		}
	}
}
