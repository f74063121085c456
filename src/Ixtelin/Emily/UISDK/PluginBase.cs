namespace Ixtelin.Emily.UISDK
{
    /// <summary>
    /// The class that a UI plug-in library derives from; PluginManager creates it through its
    /// parameterless constructor.
    /// </summary>
    public abstract class PluginBase
    {
        public abstract void DeviceAdded(uint vid, uint pid, int handle);

        public abstract void DeviceRemoved(uint vid, uint pid, int handle);

        public abstract void Shutdown();
    }

    public interface IPluginController
    {
        void AlertUser();
    }
}
