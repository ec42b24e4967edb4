using System;
using System.Windows.Forms;

namespace GenericHid
{
    /// <summary>
    /// Window that shows the device's error list, as given to insertStr.
    /// </summary>
    class ErrorView : Form
    {
        private System.Windows.Forms.TextBox tbErrors;

        public ErrorView()
        {
            this.tbErrors = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // tbErrors
            //
            this.tbErrors.Dock = System.Windows.Forms.DockStyle.Fill;
            // Multiline is needed for the line breaks in the text to show and for the vertical
            // scroll bar to work.
            this.tbErrors.Multiline = true;
            this.tbErrors.Name = "tbErrors";
            this.tbErrors.ReadOnly = true;
            this.tbErrors.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            //
            // ErrorView
            //
            this.ClientSize = new System.Drawing.Size(400, 250);
            this.Controls.Add(this.tbErrors);
            this.Name = "ErrorView";
            this.Text = "USB-PMC errors";
            this.ResumeLayout(false);
        }

        public void insertStr(string str)
        {
            // AppendText adds no line break, so each entry must bring its own to start on a new
            // line.
            tbErrors.AppendText(str);
        }
    }
}
