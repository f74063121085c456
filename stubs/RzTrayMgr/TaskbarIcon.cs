// Stand-in for the WPF tray icon library: a small working tray icon over
// System.Windows.Forms.NotifyIcon. It is visible from construction, opens its WPF context menu
// at the mouse on a left or right click, raises its double click and balloon click events, and
// shows balloon tips.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

namespace Ixtelin.RzTrayMgr
{
    public enum PopupActivationMode
    {
        LeftOrRightClick
    }

    public enum BalloonIcon
    {
        Info
    }

    public class TaskbarIcon : IDisposable
    {
        // NotifyIcon.Text takes at most 63 characters.
        private const int MaxToolTipLength = 63;

        private readonly NotifyIcon _notifyIcon;
        private string _toolTipText;

        public event RoutedEventHandler TrayMouseDoubleClick;
        public event RoutedEventHandler TrayBalloonTipClicked;

        public TaskbarIcon()
        {
            _notifyIcon = new NotifyIcon();
            _notifyIcon.MouseUp += notifyIcon_MouseUp;
            _notifyIcon.MouseDoubleClick += notifyIcon_MouseDoubleClick;
            _notifyIcon.BalloonTipClicked += notifyIcon_BalloonTipClicked;
            _notifyIcon.Visible = true;
        }

        public string ToolTipText
        {
            get { return _toolTipText; }
            set
            {
                _toolTipText = value;
                string text = value ?? string.Empty;
                if (text.Length > MaxToolTipLength)
                {
                    text = text.Substring(0, MaxToolTipLength);
                }
                _notifyIcon.Text = text;
            }
        }

        public System.Drawing.Icon Icon
        {
            get { return _notifyIcon.Icon; }
            set { _notifyIcon.Icon = value; }
        }

        public PopupActivationMode MenuActivation { get; set; }

        public System.Windows.Controls.ContextMenu ContextMenu { get; set; }

        public void ShowBalloonTip(string title, string text, BalloonIcon icon)
        {
            // BalloonIcon has only Info.
            _notifyIcon.ShowBalloonTip(0, title, text, ToolTipIcon.Info);
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
        {
            // LeftOrRightClick, the only activation mode, opens the menu on either button.
            bool open = e.Button == MouseButtons.Left || e.Button == MouseButtons.Right;
            if (open && null != ContextMenu)
            {
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            }
        }

        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            RoutedEventHandler handler = TrayMouseDoubleClick;
            if (null != handler)
            {
                handler(this, new RoutedEventArgs());
            }
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            RoutedEventHandler handler = TrayBalloonTipClicked;
            if (null != handler)
            {
                handler(this, new RoutedEventArgs());
            }
        }
    }
}
