using System;
using System.Drawing;
using System.Windows.Forms;

namespace GenericHid
{
    /// <summary>
    /// Modal dialog that chooses a key's key code and, optionally, a second key code (a modifier
    /// such as Left Shift, or any other key). After ShowDialog, bOK tells whether OK was pressed;
    /// keycode_arr[0] then holds the key and keycode_arr[1] the second key code.
    /// </summary>
    class KeyCodeChooser : Form
    {
        public Keyboard keyboard = new Keyboard();
        public bool bOK = false;
        public bool bool_two_keycodes = false;
        public keycode_container[] keycode_arr = new keycode_container[2];

        public KeyCodeChooser()
        {
            InitializeComponent();
            // Both lists hold the same key objects in the same order, so an index means the same
            // key in either.
            cbKeycode.Items.AddRange(keyboard.keys.ToArray());
            cbSecondKeycode.Items.AddRange(keyboard.keys.ToArray());
        }

        /// <summary>
        /// Preselects key, and modifier as the second key code. A modifier of null is none, and a
        /// key whose keycode is 0 is none.
        /// </summary>
        public void initKeyCodeChooser(keycode_container key, keycode_container modifier)
        {
            // This reset means that Cancel, or closing the window, after an earlier OK leaves bOK
            // false.
            bOK = false;
            // The index is the key code, so keyboard.keys must list codes in order from 0 with no
            // gaps. A code past the end throws ArgumentOutOfRangeException.
            cbKeycode.SelectedIndex = key.keycode;
            // Changing Checked raises CheckedChanged, which enables or disables cbSecondKeycode to
            // match.
            checkBoxSecondKeycode.Checked = modifier != null;
            cbSecondKeycode.SelectedIndex = (modifier == null) ? 0 : modifier.keycode;
        }

        private void checkBoxSecondKeycode_CheckedChanged(object sender, EventArgs e)
        {
            cbSecondKeycode.Enabled = checkBoxSecondKeycode.Checked;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The dialog closes only after this handler returns, so the caller of ShowDialog sees
            // the array already filled.
            keycode_arr[0] = (keycode_container)cbKeycode.SelectedItem;
            keycode_arr[1] = (keycode_container)cbSecondKeycode.SelectedItem;
            // keycode_arr[1] is filled even when the box is clear. Only this flag tells whether it
            // counts.
            bool_two_keycodes = checkBoxSecondKeycode.Checked;
            bOK = true;
        }

        private void InitializeComponent()
        {
            this.labelKeycode = new System.Windows.Forms.Label();
            this.cbKeycode = new System.Windows.Forms.ComboBox();
            this.checkBoxSecondKeycode = new System.Windows.Forms.CheckBox();
            this.cbSecondKeycode = new System.Windows.Forms.ComboBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //
            // labelKeycode
            //
            this.labelKeycode.Location = new System.Drawing.Point(12, 15);
            this.labelKeycode.Name = "labelKeycode";
            this.labelKeycode.Size = new System.Drawing.Size(110, 20);
            this.labelKeycode.Text = "Key code";
            //
            // cbKeycode
            //
            this.cbKeycode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbKeycode.Location = new System.Drawing.Point(130, 12);
            this.cbKeycode.Name = "cbKeycode";
            this.cbKeycode.Size = new System.Drawing.Size(150, 21);
            this.cbKeycode.TabIndex = 0;
            //
            // checkBoxSecondKeycode
            //
            this.checkBoxSecondKeycode.Location = new System.Drawing.Point(12, 45);
            this.checkBoxSecondKeycode.Name = "checkBoxSecondKeycode";
            this.checkBoxSecondKeycode.Size = new System.Drawing.Size(115, 20);
            this.checkBoxSecondKeycode.TabIndex = 1;
            this.checkBoxSecondKeycode.Text = "Second key";
            this.checkBoxSecondKeycode.CheckedChanged += new System.EventHandler(this.checkBoxSecondKeycode_CheckedChanged);
            //
            // cbSecondKeycode
            //
            this.cbSecondKeycode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSecondKeycode.Enabled = false;
            this.cbSecondKeycode.Location = new System.Drawing.Point(130, 44);
            this.cbSecondKeycode.Name = "cbSecondKeycode";
            this.cbSecondKeycode.Size = new System.Drawing.Size(150, 21);
            this.cbSecondKeycode.TabIndex = 2;
            //
            // buttonOK
            //
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(124, 80);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 3;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            //
            // buttonCancel
            //
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(205, 80);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "Cancel";
            //
            // KeyCodeChooser
            //
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(292, 115);
            this.Controls.Add(this.labelKeycode);
            this.Controls.Add(this.cbKeycode);
            this.Controls.Add(this.checkBoxSecondKeycode);
            this.Controls.Add(this.cbSecondKeycode);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "KeyCodeChooser";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Key code";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label labelKeycode;
        private System.Windows.Forms.ComboBox cbKeycode;
        private System.Windows.Forms.CheckBox checkBoxSecondKeycode;
        private System.Windows.Forms.ComboBox cbSecondKeycode;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
    }
}
