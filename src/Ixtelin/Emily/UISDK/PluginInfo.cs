using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// Describes a plug-in library and its devices; the configurator's description is DeviceInfo.xml
    /// in the folder that it is installed in.
    /// </summary>
    public class PluginInfo
    {
        public static class PluginInfoSpec
        {
            /// <summary>
            /// The folder that the configurator is installed in.
            /// </summary>
            public static string FolderName { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixtelin", "Synapse", "Configurator");
        }

        public string AssemblyName { get; set; }

        public string LatestVersion { get; set; }

        public string ConfiguratorName { get; set; }

        public List<PluginDevice> PluginDevices { get; set; } = new List<PluginDevice>();

        public List<PluginDevice> VirtualDevices { get; set; } = new List<PluginDevice>();

        /// <summary>
        /// The library's full path: AssemblyName is relative to the configurator's folder.
        /// </summary>
        [XmlIgnore]
        public string DLLLoadPath
        {
            get { return Path.Combine(PluginInfoSpec.FolderName, AssemblyName); }
        }

        /// <summary>
        /// Reads DeviceInfo.xml from the configurator's folder; null when it is absent.
        /// </summary>
        public static PluginInfo Load()
        {
            string path = Path.Combine(PluginInfoSpec.FolderName, "DeviceInfo.xml");
            if (!File.Exists(path))
                return null;

            using (FileStream stream = File.OpenRead(path))
            {
                return (PluginInfo)new XmlSerializer(typeof(PluginInfo)).Deserialize(stream);
            }
        }
    }

    public class PluginDevice
    {
        public ushort PID { get; set; }

        public ushort VID { get; set; }

        public string Name { get; set; }

        public string MenuName { get; set; }

        /// <summary>
        /// Relative to the configurator's folder.
        /// </summary>
        public string HomeDirectory { get; set; }

        /// <summary>
        /// Full path, set by the loader from HomeDirectory.
        /// </summary>
        [XmlIgnore]
        public string HomeFolder { get; set; }

        public bool IsInstalled { get; set; }

        public bool AutomaticInstall { get; set; }
    }
}
