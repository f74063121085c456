using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// The installed UI plug-ins, kept in UIPlugins.xml beside DeviceInfo.xml.
    /// </summary>
    public class UIConfigStorage
    {
        public ObservableCollection<PluginInfo> Plugins { get; set; } = new ObservableCollection<PluginInfo>();

        /// <summary>
        /// An empty list when the file is absent.
        /// </summary>
        public static UIConfigStorage Load()
        {
            string path = Path.Combine(PluginInfo.PluginInfoSpec.FolderName, "UIPlugins.xml");
            if (!File.Exists(path))
                return new UIConfigStorage();

            using (FileStream stream = File.OpenRead(path))
            {
                return (UIConfigStorage)new XmlSerializer(typeof(UIConfigStorage)).Deserialize(stream);
            }
        }
    }
}
