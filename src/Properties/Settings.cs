using System.Configuration;

namespace Ixtelin.Emily.UI.Properties
{
    /// <summary>
    /// The program's settings, from the applicationSettings section of its app.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// Minutes between update checks.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("60")]
        public int UpdateCheckTimer
        {
            get { return (int)this["UpdateCheckTimer"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool ConfigUnloadDLL
        {
            get { return (bool)this["ConfigUnloadDLL"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool PurgeLogs
        {
            get { return (bool)this["PurgeLogs"]; }
        }
    }
}
