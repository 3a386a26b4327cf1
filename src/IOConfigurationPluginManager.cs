namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;

    using NationalInstruments.TestStand.Interop.API;

    /// <summary>
    /// Process-wide registry of the loaded plugins, built once on first use.
    /// </summary>
    public class IOConfigurationPluginManager
    {
        static IOConfigurationPluginManager? _sInstance;
        static readonly object _sObjLock = new object();
        readonly Dictionary<string, IOConfigurationPlugin> _mPlugins;

        /// <summary>
        /// Plugin Manager Instance
        /// </summary>
        /// <param name="engine"></param>
        /// <returns></returns>
        internal static IOConfigurationPluginManager GetInstance(IEngine engine)
        {
            // The lock keeps concurrent first callers from scanning the plugin folder twice.
            lock (_sObjLock)
            {
                // The engine passed on later calls is ignored; the plugins stay as they were
                // loaded the first time.
                return _sInstance ?? (_sInstance = new IOConfigurationPluginManager(engine));
            }
        }

        /// <summary>
        /// Constructor for IOConfigurationPluginManager
        /// </summary>
        /// <param name="engine"></param>
        IOConfigurationPluginManager(IEngine engine)
        {
            _mPlugins = CreateAndCachePluginModulesInstance(engine);
        }

        /// <summary>
        /// Creates and returns the plugin dictionary
        /// </summary>
        Dictionary<string, IOConfigurationPlugin> CreateAndCachePluginModulesInstance(IEngine engine)
        {
            // The path holds no %VAR% tokens, so the expansion leaves it unchanged.
            string pluginDirectory = @"C:\Program Files\National Instruments\Shared\TestStand\IOConfiguration Plugins\";
            pluginDirectory = Environment.ExpandEnvironmentVariables(pluginDirectory);
            var pluginModuleLoader = new IOConfigurationPluginLoader();
            return pluginModuleLoader.CreateAndCachePluginModulesInstance(engine, pluginDirectory);
        }

        /// <summary>
        /// Checks if the plugin with id exists or not.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        bool HasPlugin(string id)
        {
            return _mPlugins.ContainsKey(id);
        }

        /// <summary>
        /// API exposed for FP to get plugin for specific id
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="id"></param>
        /// <returns>
        /// if plugin exists returns plugin
        /// else throws ArgumentException
        /// </returns>
        public IIOConfigurationPluginInternal GetPlugin(IEngine engine, string id)
        {
            if (HasPlugin(id))
            {
                // Entries for failed loads are keyed by file path, not ID, so an ID lookup only
                // finds plugins that reported an ID.
                return _mPlugins[id];
            }

            throw new ArgumentException(IOConfigFrameworkUtil.GetLocalizedErrorMessage(engine, "PLUGIN_WITH_ID_NOT_FOUND", id));
        }

        /// <summary>
        /// API exposed for FP to get plugin for specific file type
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="filePath"></param>
        /// <returns>
        /// if plugin exists returns plugin
        /// else throws ArgumentException
        /// </returns>
        public IIOConfigurationPluginInternal GetPluginForFile(IEngine engine, string sfpApplicationVersion, string filePath)
        {
            // Returns the first plugin, in dictionary order, that loaded without error and claims
            // the file; entries that failed to load are passed over.
            foreach (var item in _mPlugins.Where(plugin => !plugin.Value.PluginContainError))
            {
                if (item.Value.IsFileSupported(sfpApplicationVersion, filePath))
                    return item.Value;
            }

            throw new ArgumentException(IOConfigFrameworkUtil.GetLocalizedErrorMessage(engine, "FILE_NOT_SUPPORTED", filePath));
        }

        /// <summary>
        /// API exposed for FP to get all the plugins as IEnumerable
        /// </summary>
        /// <returns>
        /// returns IEnumerable containing all the plugins
        /// </returns>
        public IEnumerable<IIOConfigurationPluginInternal> GetAllPlugins()
        {
            // Includes entries that failed to load; check PluginContainError before calling plugin
            // methods.
            return _mPlugins.Values;
        }

        /// <summary>
        /// API exposed for FP to get the plugins that loaded without error as IEnumerable
        /// </summary>
        /// <returns>
        /// returns IEnumerable containing the plugins that loaded without error
        /// </returns>
        public IEnumerable<IIOConfigurationPluginInternal> GetAllPluginsWhichLoadedWithoutError()
        {
            return _mPlugins.Values.Where(plugin => !plugin.PluginContainError);
        }
    }
}
