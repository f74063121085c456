using System.Resources;

namespace Ixtelin.Emily.UI.Resources.Cultures
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    _resourceManager = new ResourceManager("Ixtelin.Emily.UI.Resources.Cultures.Resources", typeof(Resources).Assembly);
                }
                return _resourceManager;
            }
        }


        internal static string CheckForUpdates
        {
            get { return ResourceManager.GetString("CheckForUpdates"); }
        }

        internal static string CloseIxtelinSynapse
        {
            get { return ResourceManager.GetString("CloseIxtelinSynapse"); }
        }

        internal static string EmilyProductName
        {
            get { return ResourceManager.GetString("EmilyProductName"); }
        }

        internal static string IxtelinSynapseSettings
        {
            get { return ResourceManager.GetString("IxtelinSynapseSettings"); }
        }

        internal static string LoggedIn
        {
            get { return ResourceManager.GetString("LoggedIn"); }
        }

        internal static string LoggedOut
        {
            get { return ResourceManager.GetString("LoggedOut"); }
        }

        internal static string NewDevice
        {
            get { return ResourceManager.GetString("NewDevice"); }
        }

        internal static string OpenIxtelinSynapse
        {
            get { return ResourceManager.GetString("OpenIxtelinSynapse"); }
        }

        internal static string UpdatesPending
        {
            get { return ResourceManager.GetString("UpdatesPending"); }
        }
    }
}
