// Stand-in for the Ixtelin.Emily.Settings settings and dialog library: small Windows Forms
// dialogs built in code for signing in (through MainStorage), the settings, the loading notice,
// the update question and the sync conflict question.
using System;
using System.Drawing;
using System.Windows.Forms;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.Emily.Settings
{
    public enum LoadingState
    {
        ResourceFiles
    }

    public static class Dialogs
    {
        // WM_USER + 17, the program's WM_USER_LOGOUT.
        private const int WM_USER_LOGOUT = 1041;

        private static IntPtr _msgWindow = IntPtr.Zero;
        private static Form _loadingForm;
        private static Form _updateForm;

        public static void RegisterEmilyMsgHandle(IntPtr hwnd)
        {
            _msgWindow = hwnd;
        }

        public static bool IxtelinLogin(bool changeUser)
        {
            using (Form form = NewForm(changeUser ? "Change user" : "Sign in", 300, 160))
            {
                TextBox userBox = new TextBox { Bounds = new Rectangle(105, 12, 180, 23) };
                TextBox passwordBox = new TextBox { Bounds = new Rectangle(105, 42, 180, 23), UseSystemPasswordChar = true };
                CheckBox rememberBox = new CheckBox { Text = "Remember me", Bounds = new Rectangle(105, 72, 180, 23) };
                Button ok = NewButton("OK", DialogResult.OK, 119, 120);
                Button cancel = NewButton("Cancel", DialogResult.Cancel, 205, 120);
                ok.Enabled = false;
                userBox.TextChanged += (sender, e) => ok.Enabled = userBox.Text.Trim().Length > 0;
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "User name:", Bounds = new Rectangle(12, 15, 90, 23) },
                    userBox,
                    new Label { Text = "Password:", Bounds = new Rectangle(12, 45, 90, 23) },
                    passwordBox,
                    rememberBox,
                    ok,
                    cancel
                });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() == DialogResult.OK)
                {
                    MainStorage.Instance.Login(userBox.Text, passwordBox.Text, rememberBox.Checked);
                }
            }
            return MainStorage.Instance.CurrentUser != null;
        }

        public static bool ShowSettingsModal(ref bool manualUpdateInstall)
        {
            IxtelinUser user = MainStorage.Instance.CurrentUser;
            DialogResult result;
            bool checkUpdates;
            using (Form form = NewForm("Settings", 300, 150))
            {
                CheckBox updateBox = new CheckBox { Text = "Check for updates now", Bounds = new Rectangle(12, 45, 276, 23), Checked = manualUpdateInstall };
                Button logout = NewButton("Log out", DialogResult.Abort, 12, 110);
                Button ok = NewButton("OK", DialogResult.OK, 119, 110);
                Button cancel = NewButton("Cancel", DialogResult.Cancel, 205, 110);
                logout.Enabled = user != null;
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = user == null ? "Not signed in" : "Signed in as: " + user.LoggedInAs, Bounds = new Rectangle(12, 15, 276, 23) },
                    updateBox,
                    logout,
                    ok,
                    cancel
                });
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                result = form.ShowDialog();
                checkUpdates = updateBox.Checked;
            }

            if (result == DialogResult.OK)
            {
                manualUpdateInstall = checkUpdates;
            }
            else if (result == DialogResult.Abort)
            {
                // Sign out, then let the program ask for a new sign-in.
                MainStorage.Instance.Logout();
                if (_msgWindow != IntPtr.Zero)
                {
                    Interop.PostMessage(_msgWindow, WM_USER_LOGOUT, IntPtr.Zero, IntPtr.Zero);
                }
            }
            return result == DialogResult.OK;
        }

        public static void ShowLoadingDialog(LoadingState state)
        {
            if (_loadingForm != null)
            {
                return;
            }
            _loadingForm = NewForm("Ixtelin Synapse", 260, 60);
            _loadingForm.ControlBox = false;
            _loadingForm.ShowInTaskbar = false;
            _loadingForm.Controls.Add(new Label
            {
                Text = state == LoadingState.ResourceFiles ? "Loading resource files ..." : "Loading ...",
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            });
            _loadingForm.Show();
            // The caller keeps the UI thread busy, so paint now.
            _loadingForm.Refresh();
        }

        public static void HideLoadingDialog()
        {
            if (_loadingForm == null)
            {
                return;
            }
            _loadingForm.Close();
            _loadingForm.Dispose();
            _loadingForm = null;
        }

        public static bool AskUserForUpdate(int pid, bool forced, object owner)
        {
            DialogResult result;
            using (Form form = NewForm("Updates", 340, 110))
            {
                Button yes = NewButton("Yes", DialogResult.Yes, 163, 72);
                Button no = NewButton("No", DialogResult.No, 249, 72);
                form.Controls.AddRange(new Control[]
                {
                    new Label { Text = "Updates are ready to install.\nClose Ixtelin Synapse and update now?", Bounds = new Rectangle(12, 12, 316, 50) },
                    yes,
                    no
                });
                form.AcceptButton = yes;
                form.CancelButton = no;

                _updateForm = form;
                try
                {
                    result = form.ShowDialog(owner as IWin32Window);
                }
                finally
                {
                    _updateForm = null;
                }
            }
            return result == DialogResult.Yes;
        }

        // Closes an open update question as if the user answered No.
        public static void CancelUpdateDialog()
        {
            if (_updateForm != null)
            {
                _updateForm.DialogResult = DialogResult.No;
            }
        }

        public static DataSyncAction ConfirmSync(DataSyncer syncer)
        {
            string text = "\"" + syncer.FileName + "\" was changed both on this computer and in the cloud.\n\n"
                + "Yes: keep the copy on this computer.\nNo: keep the copy in the cloud.";
            DialogResult result = MessageBox.Show(text, "Sync conflict", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes ? DataSyncAction.KeepLocal : DataSyncAction.KeepCloud;
        }

        private static Form NewForm(string title, int width, int height)
        {
            return new Form
            {
                Text = title,
                ClientSize = new Size(width, height),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                TopMost = true
            };
        }

        private static Button NewButton(string text, DialogResult result, int x, int y)
        {
            return new Button { Text = text, DialogResult = result, Bounds = new Rectangle(x, y, 80, 26) };
        }
    }
}
