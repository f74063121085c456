using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Serialization;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UISDK;
using ILogger = Ixtelin.Emily.Common.ILogger;

namespace Ixtelin.Emily.UI {
    /// <summary>
    /// Pairs the stored add-in description with the running instance; only the description is
    /// serialized.
    /// </summary>
    public class Plugin {
        public Plugin(PluginInfo info, PluginBase pluginBase) {
            PluginInfo = info;
            PluginBase = pluginBase;
        }

        public PluginInfo PluginInfo { get; set; }

        [XmlIgnore]
        public PluginBase PluginBase { get; set; }
    }

    public class PluginManagerEx : Exception
    {
        public PluginManagerEx(string msg) : base(msg)
        {            
            
        }
    }

    /// <summary>
    ///     The Plugin Manager, for managing UIPLUGIN objects.
    ///     Maintains a list of loaded plugins.
    /// </summary>
    public sealed class PluginManager : Singleton<PluginManager>, IPluginController
    {
        #region variables

        private readonly List<Plugin> _loadedPlugins = new List<Plugin>();
        private ObservableCollection<PluginInfo> _installedPluginInfo = new ObservableCollection<PluginInfo>();
       
        #endregion

        #region Setup logger

        /// <summary>
        /// MethodBase.GetCurrentMethod() runs in the static initializer, so DeclaringType names
        /// PluginManager.
        /// </summary>
        static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        /// <summary>
        /// Internal so that instances come through the Singleton base rather than from outside the
        /// assembly.
        /// </summary>
        internal PluginManager ()
        {
        }

        public int PluginCount
        {
            get 
            { 
                // Returns 0 if the installed list has not been set.
                if ( _installedPluginInfo != null ) 
                {
                    return _installedPluginInfo.Count;
                }

                return 0;
            }
        }

        public void InitInstalledPluginList()
        {
            // Replaces the whole collection, so anything bound to the previous InstalledPluginInfo
            // instance keeps the old list.
            _installedPluginInfo = UIConfigStorage.Load().Plugins;
        }

        public Plugin LoadInstalledPlugin(Device device)
        {
            // The first installed add-in listing a device with both matching PID and VID wins;
            // later add-ins claiming the same device are never considered.
            foreach (PluginInfo p in _installedPluginInfo)
            {
                foreach (PluginDevice d in p.PluginDevices)
                {
                    if (d.PID == device.Pid && d.VID == device.Vid)
                    {
                        return LoadPlugin(p);
                    }
                }
            }

            return null;
        }

        /// <summary>
        ///     Loads every installed plugin.
        /// </summary>
        public void LoadAllPlugins()
        {
            foreach (PluginInfo p in _installedPluginInfo)
            {
                LoadPlugin(p);
            }
        }

        /// <summary>
        ///     Loads a Plugin defined in PluginInfo object.
        /// </summary>
        /// <param name="pi">
        ///     The plugin to be loaded.
        /// </param>
        /// <returns>
        ///     Returns a reference to the loaded plugin, or null if loading failed.
        /// </returns>
        private Plugin LoadPlugin(PluginInfo pi) {
            // first see if we already have the plugin loaded
            Plugin plugin = FindLoadedPlugin(pi);
            // Loaded add-ins are keyed by DLL path, so two descriptions pointing at the same file
            // share one instance.
            if (plugin != null) {
                return plugin;
            }

            // if not, then load the plugin assembly
            try {
                string version = "unknown";
                // Version is only used for logging, so failing to read it must not stop the load.
                try {
                    var fileVerInfo = FileVersionInfo.GetVersionInfo(pi.DLLLoadPath);
                    version = fileVerInfo.FileVersion;
                }
                catch { }

                _logger.Debug("Load DLL, name={0}, vers={1}, path={2}", pi.AssemblyName, version, pi.DLLLoadPath);
                var assembly = Assembly.LoadFrom(pi.DLLLoadPath);

                // There should only be one class within the DLL, derived from PluginBase.
                Type[] types = assembly.GetTypes();
                // Only a direct subclass matches; a class deriving from PluginBase through an
                // intermediate type is not found. With several matches, the first one returned by
                // GetTypes is used.
                Type type = types.FirstOrDefault((Type candidate) => candidate.BaseType == typeof(PluginBase));
                if (type == null) {
                    _logger.Debug("Plugin {0} does not have any classes derived from PluginBase.", pi.DLLLoadPath);
                    return null;
                }

                // Call the constructor to create an instance of the class, and then save it in 
                // our loaded plugins list.
                PluginBase pb = type.GetConstructor(System.Type.EmptyTypes).Invoke(null) as PluginBase;
                plugin = new Plugin(pi, pb);                
                LoadedPlugins.Add(plugin);
            }
            catch (Exception e) {
                // Every load failure, including a missing file or a constructor exception, is
                // logged at Debug level and reported as null instead of thrown.
                _logger.Debug("Plugin {0} load error - {1} ", pi.ConfiguratorName, e.Message);
                return null;
            }

            // success
            return plugin;
        }

        /// <summary>
        ///     Checks if the plugin has already been loaded into the LoadedPlugins 
        ///     list.
        /// </summary>
        /// <param name="pi">
        ///     The plugin to find.
        /// </param>
        /// <returns>
        ///     Returns the Plugin object if it exists, otherwise null.
        /// </returns>
        private Plugin FindLoadedPlugin(PluginInfo pi) {
            return LoadedPlugins.FirstOrDefault((Plugin p) => p.PluginInfo.DLLLoadPath == pi.DLLLoadPath);
        }

        /// <summary>
        ///     Shutsdown All the loaded plugins, and their respective devices.
        /// </summary>
        public void ShutdownAll() {
            // Runs in reverse order, so add-ins are shut down last-loaded first. Nothing is
            // removed from LoadedPlugins, so a later LoadPlugin still finds the same instances.
            for (int i = LoadedPlugins.Count - 1; i >= 0 ; --i) {
                ShutdownPlugin(LoadedPlugins[i]);
            }
        }

        /// <summary>
        ///     Shutdown the current plugin.
        /// </summary>
        /// <param name="p">
        ///     The Plugin to shut down.
        /// </param>
        public void ShutdownPlugin(Plugin p) {
            try {
                _logger.Debug("Calling IPlugin.Shutdown on {0}", p.PluginInfo.ConfiguratorName);
                // An exception from the add-in is logged and swallowed, so one failing add-in does
                // not stop ShutdownAll from reaching the rest.
                p.PluginBase.Shutdown();
            }
            catch (Exception e) {
                _logger.Debug("Calling IPlugin.Shutdown on {0} caused an exception: {1}", p.PluginInfo.ConfiguratorName, e.ToString());
            }
            finally {
                _logger.Debug("Returned from IPlugin.Shutdown on {0}", p.PluginInfo.ConfiguratorName);
            }
        }

        void IPluginController.AlertUser() {
            MessageBox.Show("Alerting User");
        }

        /// <summary>
        /// Returns the live list, so changes made by callers change the cache that FindLoadedPlugin
        /// uses.
        /// </summary>
        public List<Plugin> LoadedPlugins {
            get {
                return _loadedPlugins; 
            }
        }

        public ObservableCollection<PluginInfo> InstalledPluginInfo
        {
            get
            {
                return _installedPluginInfo;
            }
        }
    }
}
