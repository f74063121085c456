/*
 * Runs PluginManager on a UIPlugins.xml written into a new folder before each test. The manager is
 * a shared singleton and RecordingPlugin.Calls is shared too, so the constructor clears both. It
 * then lists four entries: RecordingPlugin's assembly for pids 67 and 515, the log4net assembly
 * for pid 100, and a Missing.dll that is never created for pid 101.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using Ixtelin.Emily;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.UI;
using Ixtelin.Emily.UISDK;
using TestPlugin;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// UI plug-ins through PluginManager as App calls it, with RecordingPlugin (tests/TestPlugin).
    /// </summary>
    public class PluginManagerTests
    {
        /// <summary>
        /// Only Shutdown throws. The plugin is added straight into LoadedPlugins to test
        /// ShutdownAll and is not listed in UIPlugins.xml.
        /// </summary>
        private class ThrowingPlugin : PluginBase
        {
            public override void DeviceAdded(uint vid, uint pid, int handle) { }
            public override void DeviceRemoved(uint vid, uint pid, int handle) { }
            public override void Shutdown() { throw new InvalidOperationException("shutdown failed"); }
        }

        private readonly PluginManager _manager = Singleton<PluginManager>.Instance;

        public PluginManagerTests()
        {
            PluginInfo.PluginInfoSpec.FolderName = TestFolder.Create();
            _manager.LoadedPlugins.Clear();
            RecordingPlugin.Calls.Clear();

            UIConfigStorage storage = new UIConfigStorage();
            storage.Plugins.Add(Describe(typeof(RecordingPlugin).Assembly.Location, 5426, 67));
            storage.Plugins.Add(Describe(typeof(RecordingPlugin).Assembly.Location, 5426, 515));
            storage.Plugins.Add(Describe(typeof(log4net.LogManager).Assembly.Location, 5426, 100));
            storage.Plugins.Add(Describe(Path.Combine(PluginInfo.PluginInfoSpec.FolderName, "Missing.dll"), 5426, 101));
            using (FileStream stream = File.Create(Path.Combine(PluginInfo.PluginInfoSpec.FolderName, "UIPlugins.xml")))
            {
                new XmlSerializer(typeof(UIConfigStorage)).Serialize(stream, storage);
            }
        }

        /// <summary>
        /// Each entry names one library and one device; the configurator name is the library's file
        /// name.
        /// </summary>
        private static PluginInfo Describe(string library, ushort vid, ushort pid)
        {
            PluginInfo info = new PluginInfo { AssemblyName = library, ConfiguratorName = Path.GetFileName(library) };
            info.PluginDevices.Add(new PluginDevice { VID = vid, PID = pid });
            return info;
        }

        [Fact]
        public void InstalledPluginsAreLoadedToldOfDevicesAndShutDown()
        {
            _manager.InitInstalledPluginList();
            // PluginCount counts all four entries, but loading yields only one plugin. The two
            // RecordingPlugin entries share it, while the log4net assembly and the missing file
            // load nothing.
            Assert.Equal(4, _manager.PluginCount);

            _manager.LoadAllPlugins();
            Plugin plugin = Assert.Single(_manager.LoadedPlugins);
            Assert.IsType<RecordingPlugin>(plugin.PluginBase);

            _manager.LoadedPlugins.ForEach(x => x.PluginBase.DeviceAdded(5426, 67, 9));
            _manager.LoadedPlugins.ForEach(x => x.PluginBase.DeviceRemoved(5426, 67, 9));
            _manager.ShutdownAll();
            Assert.Equal(new[] { "added 5426 67 9", "removed 5426 67 9", "shutdown" }, RecordingPlugin.Calls);
        }

        [Fact]
        public void LoadInstalledPluginMatchesPidAndVidAndSharesOneInstancePerLibrary()
        {
            _manager.InitInstalledPluginList();

            Plugin mouse = _manager.LoadInstalledPlugin(new Device { Vid = 5426, Pid = 67 });
            Assert.NotNull(mouse);
            // The second device gets the very same Plugin object. The unmatched vid and the two
            // unloadable entries give null, which leaves one loaded plugin.
            Assert.Same(mouse, _manager.LoadInstalledPlugin(new Device { Vid = 5426, Pid = 515 }));
            Assert.Null(_manager.LoadInstalledPlugin(new Device { Vid = 1234, Pid = 67 }));
            Assert.Null(_manager.LoadInstalledPlugin(new Device { Vid = 5426, Pid = 100 }));
            Assert.Null(_manager.LoadInstalledPlugin(new Device { Vid = 5426, Pid = 101 }));
            Assert.Single(_manager.LoadedPlugins);
        }

        [Fact]
        public void ShutdownAllReachesEveryPluginWhenOneThrows()
        {
            _manager.InitInstalledPluginList();
            _manager.LoadAllPlugins();
            _manager.LoadedPlugins.Add(new Plugin(new PluginInfo { AssemblyName = "Throwing.dll" }, new ThrowingPlugin()));

            // ThrowingPlugin sits after the recording plugin. ShutdownAll must not let its
            // exception escape, and the recording plugin must record exactly one shutdown.
            _manager.ShutdownAll();

            Assert.Equal(new[] { "shutdown" }, RecordingPlugin.Calls);
        }
    }
}
