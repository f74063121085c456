/*
 * A hidden, zero-size form receives custom window messages and hands each one to the owning App:
 * show the UI, force a logout, shut down, process device changes, or start an update check for a
 * configurator's process id. Network status messages are only logged. The public EMILY_ constants
 * expose the same ids so senders can post them.
 */
using System;
using System.Windows.Forms;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using System.Reflection;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// A form used to work around GUI/UI interfaces and Windows OS messages blocked.  This Form
    /// will not stop the Message Pump, which would otherwise prevent interfacing with UI.
    /// </summary>
    public class EmilyUIMsgHandlerForm : Form
    {
        /// <summary>
        /// These ids are WM_USER (1024) plus 16 through 21, which keeps them clear of
        /// system-defined messages.
        /// </summary>
        private const int WM_USER_SHOWEMILYUI = 1040;
        private const int WM_USER_LOGOUT = 1041;
        private const int WM_USER_SHUTDOWN_EMILY = 1042;
        private const int WM_USER_NETWORK_STATUS = 1043;
        private const int WM_USER_LAUNCH_UPDATER = 1044;
        private const int WM_USER_DEVICE_CHANGE = 1045;

        public const int EMILY_ACTIVATE = WM_USER_SHOWEMILYUI;
        public const int EMILY_SHUTDOWN = WM_USER_SHUTDOWN_EMILY;
        /// <summary>
        /// With wParam 0: a check asked for by hand rather than by a configurator.
        /// </summary>
        public const int EMILY_CHECKUPDATE = WM_USER_LAUNCH_UPDATER;
        public const int EMILY_DEVICECHANGE = WM_USER_DEVICE_CHANGE;
        /// <summary>
        /// With wParam 0, which is NetworkStatus offline.
        /// </summary>
        public const int EMILY_OFFLINE = WM_USER_NETWORK_STATUS;

        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private App _thisApp;

        public EmilyUIMsgHandlerForm(App app)
        {
            _thisApp = app;
            // Show() creates the window handle that posted messages need. Setting Visible to false
            // afterwards keeps the form off screen, and with zero size, no border and no taskbar
            // entry it leaves nothing for the user to see.
            Left = Top = Width = Height = 0;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            Show();
            Visible = false;  
        }

        protected override void WndProc(ref Message m)
        {
            // Default handling runs first, so the custom dispatch below only adds behaviour. Any
            // message id not in the switch falls through untouched.
            base.WndProc(ref m);

            switch (m.Msg)
            {
                case WM_USER_SHOWEMILYUI:
                    _logger.Debug("MsgHndlr::WM_USER_SHOWEMILYUI");
                    _thisApp.OpenEmilyUI(_thisApp.SysTrayIcon, null);
                    break;

                case WM_USER_LOGOUT:
                    _logger.Debug("MsgHndlr::WM_USER_LOGOUT");
                    _thisApp.ForceLogout();
                    break;

                case WM_USER_SHUTDOWN_EMILY:
                    _logger.Debug("MsgHndlr::WM_USER_SHUTDOWN_EMILY");
                    _thisApp.Shutdown();
                    break;

                case WM_USER_DEVICE_CHANGE:
                    _logger.Debug("MsgHndlr::WM_USER_DEVICE_CHANGE");
                    _thisApp.ProcessDeviceChanges();
                    break;

                case WM_USER_LAUNCH_UPDATER:
                    // WParam carries the configurator's process id, for example 4660. Per
                    // EMILY_CHECKUPDATE, 0 marks a check asked for by hand.
                    UInt32 launchConfigPID = (UInt32)(int)m.WParam;
                    _logger.Debug("MsgHndlr::WM_USER_LAUNCH_UPDATER, PID={0}", launchConfigPID);
                    _thisApp.ConfiguratorWantsUpdates(launchConfigPID);
                    break;

                case WM_USER_NETWORK_STATUS:
                    // WParam is cast to NetworkStatus only for the log line; no App method is
                    // called for this message.
                    NetworkStatus onlineStatus = (NetworkStatus)(int)m.WParam;
                    _logger.Debug("MsgHndlr::WM_USER_NETWORK_STATUS={0}", onlineStatus);
                    break;
            }
        }
    }
}
