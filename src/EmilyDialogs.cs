using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Ixtelin.Emily.Common;
using Ixtelin.Emily.Settings;
using Ixtelin.Storage;

namespace Ixtelin.Emily.UI
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate void EmilyDialogDelegate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate void EmilyLoginDelegate(string username, string password, bool saveUsername, bool savePassword);

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    public delegate void EmilyRegisterDelegate(string email, string password, string nickname);

    /// <summary>
    /// Display all Ixtelin Synapse Dialogs.  We use p/invoke to call to RzEmilySettings.dll to display them.  We do not
    /// use WPF directly because our main application isn't a wpf app, nor can we successfully wrap synchronous WPF
    /// pages into a synchronous environment.
    /// </summary>
    public class EmilyDialogs
    {
        /// <summary>
        /// A caller that fills StringBuilder buffers for ShowCreateAccountModal would size them to
        /// this many characters.
        /// </summary>
        public const int STRING_LENGTH_IN_CHARACTERS = 1024;

        /// <summary>
        /// Unicode marshalling passes the strings as UTF-16; the delegates must stay referenced for
        /// as long as the native side may call them.
        /// </summary>
        [DllImport("RzEmilySettings.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShowLoginModal(string username, string password, bool saveUsername, bool savePassword, EmilyDialogDelegate onRegisterClicked, EmilyLoginDelegate onOkClicked);

        [DllImport("RzEmilySettings.dll", CharSet = CharSet.Unicode)]
        public static extern bool ShowCreateAccountModal(StringBuilder email, StringBuilder password, StringBuilder nickname, EmilyRegisterDelegate onOkClicked);

        /// <summary>
        /// Show Synapse Settings Dialog
        /// </summary>
        /// <returns></returns>
        public static bool ShowSettingsModal(ref bool manualUpdateInstall)
        {
            return Settings.Dialogs.ShowSettingsModal(ref manualUpdateInstall);
        }

        /// <summary>
        /// Force the login UI to appear.
        /// </summary>
        /// <returns></returns>
        public static bool IxtelinLogin(bool changeUser = false)
        {
            // force logout from account if this is a changeUser call
            if (changeUser)
            {
                // Logs out before the dialog opens, so the login dialog never shows the account
                // that was signed in.
                Singleton<MainStorage>.Instance.Logout();
            }

            return Settings.Dialogs.IxtelinLogin(changeUser);
        }
    };
}
