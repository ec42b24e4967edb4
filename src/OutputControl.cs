using System;
using System.Windows.Forms;

namespace GenericHid
{
    /// <summary>
    /// Window with one check box per GPO output; each switches its output on the device at once.
    /// Closing it only hides it, because FrmMain keeps the one instance and shows it again.
    /// </summary>
    class OutputControl : Form
    {
        private USBPMCProtocol usbpmc;
        private PMCConfig config = new PMCConfig();

        public OutputControl(USBPMCProtocol usbpmc)
        {
            this.usbpmc = usbpmc;

            this.SuspendLayout();
            for (int i = 0; i < PMCConfig.cfg_gpo.NUMBER_OF_LEDS; i++)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Location = new System.Drawing.Point(12, 12 + i * 25);
                checkBox.Name = "checkBox_out" + i;
                checkBox.Tag = i;
                checkBox.Text = "Output " + i;
                checkBox.CheckedChanged += new System.EventHandler(this.output_CheckedChanged);
                this.Controls.Add(checkBox);
            }
            this.ClientSize = new System.Drawing.Size(200, 24 + PMCConfig.cfg_gpo.NUMBER_OF_LEDS * 25);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "OutputControl";
            this.Text = "Output control";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Sends the LED command of the configuration page: 80, with the output number and bit 15
        /// set for on.
        /// </summary>
        private void output_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            int nr = (int)checkBox.Tag;

            config.gpo.setLED(nr, checkBox.Checked);
            usbpmc.setPMCConfig(config, 80, (UInt16)(checkBox.Checked ? nr | 0x8000 : nr));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
