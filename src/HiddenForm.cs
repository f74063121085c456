using System.Windows.Forms;
using Ixtelin.Emily;
using Ixtelin.Emily.Common;

namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// A form whose own purpose is to launch a message pump only during AppStart
    /// to listen for internal Windows Messages
    /// </summary>
    public class HiddenForm : Form
    {
        SynapseApp synapseApp;

        public HiddenForm(SynapseApp app)
        {
            synapseApp = app;
            // Shown during construction, so the window has its handle before Application.Run
            // starts pumping messages.
            InitializeComponent();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Set Options for Silent Background Window
            this.Height = this.Width = this.Top = this.Left = 0;
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.ShowIcon = false;
            this.Visible = false;

            // Base Form properties
            this.Name = "HiddenForm";
            this.Text = "HiddenForm";
            this.WindowState = FormWindowState.Minimized;
            this.Show();

            // Wrap up layout changes
            this.ResumeLayout(false);
        }

    }
}
