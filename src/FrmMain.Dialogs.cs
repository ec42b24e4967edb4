using System;
using System.IO.Ports;
using System.Windows.Forms;
using GenericHid;

namespace GenericHid
{
    /// <summary>
    /// Demo app for USB HID
    /// </summary>
    /// <remarks>
    /// Please note that to reduce complexity no I/O exception handling is added, 
    /// therefore this code should be used for learning/sample purposes only. 
    /// </remarks>
    internal partial class FrmMain : Form
    {
        
        private static int TAB_KP_LAYER_0 = 0;
        private static int TAB_KP_LAYER_1 = 1;
        private static int TAB_KP_LAYER_2 = 2;
        private static int TAB_KP_LAYER_3 = 3;
        private static int TAB_CONFIGURATION = 4;
        
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            MessageBox.Show(this, "USB-PMC Tool v1.2" + "\r\n\r\n" + "Tool for setting up the USB-PMC." + "\r\n    www.device-maker.example    ", strSoftwareName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void label11_Click(object sender, EventArgs e)
        {
        }

        private void groupBox8_Enter(object sender, EventArgs e)
        {
        }

        private static FrmMain defaultInstance = null;
        
        /// <summary>
        /// Sends the update command only after the user confirms. The first argument becomes 103
        /// only on OK; 255 is never sent.
        /// </summary>
        private void buttonUpdate_Click(object sender, EventArgs e)
        {
            byte arg = 0;
            byte cmd = 255;
            // Acts only when the click comes from buttonUpdate, so the handler does nothing if
            // wired to another control.
            if (sender.Equals(this.buttonUpdate))
            {
                DialogResult answer = MessageBox.Show(this,
                    "You are sure that you want update the device.", "Attention!", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (answer == DialogResult.OK)
                {
                    cmd = 103;
                    usbpmc.send_cmd(cmd, arg, 0);
                }
            }
        }

        private void bReadErrors_Click(object sender, EventArgs e)
        {
            string strErrors = "";
            // The error window opens only when the device read reports success; on failure nothing
            // is shown and any open window stays.
            if (usbpmc.getPMCErrors(ref strErrors))
            {
                // Disposes any earlier error view first, so only one error window is open and the
                // old one is not left behind once the field is replaced.
                if (this.errorView != null)
                {
                    // If the error view window already exists, force it to close.
                    this.errorView.Dispose();
                }

                // Create the new error view window.
                errorView = new ErrorView();
                errorView.insertStr(strErrors);
                errorView.Show();
                errorView.BringToFront();
            }
        }
    }
}
