using System;
using System.Linq;
using System.Windows.Forms;

namespace GenericHid
{
    /// <summary>
    /// Drives the main window as a user would: its controls by name, and the modal dialogs that
    /// its handlers open, answered from a timer while the dialog runs.
    /// </summary>
    static class Ui
    {
        public static FrmMain Start()
        {
            FrmMain form = new FrmMain();
            form.Show();
            return form;
        }

        public static T Get<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Clicks a button, opening its tab page first as a user must.
        /// </summary>
        public static void Click(Control root, string name)
        {
            Button button = Get<Button>(root, name);
            for (Control c = button; c != null; c = c.Parent)
            {
                if (c is TabPage)
                    ((TabControl)c.Parent).SelectedTab = (TabPage)c;
            }
            button.PerformClick();
        }

        public static void Tool(FrmMain form, string name)
        {
            Get<ToolStrip>(form, "toolStrip1").Items[name].PerformClick();
        }

        public static string[] Log(FrmMain form)
        {
            return Get<ListBox>(form, "lstResults").Items.Cast<object>().Select(o => o.ToString()).ToArray();
        }

        public static string Cell(FrmMain form, int layer, int row, int col)
        {
            return (string)Get<DataGridView>(form, "table" + (layer + 1)).Rows[row].Cells[col].Value;
        }

        /// <summary>
        /// Runs trigger and hands the modal dialog it opens to answer. Returns the dialog's
        /// caption, or null when none opened.
        /// </summary>
        public static string Modal(Action trigger, Action<Form> answer)
        {
            string caption = null;
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog != null)
                {
                    timer.Stop();
                    caption = dialog.Text;
                    answer(dialog);
                }
            };
            timer.Start();
            trigger();
            Application.DoEvents();
            timer.Stop();
            timer.Dispose();
            return caption;
        }

        /// <summary>
        /// Clicks a keypad button and answers the key code chooser: key, and the second key code
        /// when two is set, then the button named press.
        /// </summary>
        public static void ChooseKey(FrmMain form, string button, int key, int second, bool two, string press)
        {
            Modal(() => Click(form, button), dialog =>
            {
                Get<ComboBox>(dialog, "cbKeycode").SelectedIndex = key;
                Get<CheckBox>(dialog, "checkBoxSecondKeycode").Checked = two;
                Get<ComboBox>(dialog, "cbSecondKeycode").SelectedIndex = second;
                Press(press)(dialog);
            });
        }

        public static Action<Form> Press(string button)
        {
            return dialog => dialog.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Types path into a file dialog's name box and presses its Save or Open button.
        /// </summary>
        public static Action<Form> FileName(string path)
        {
            return dialog =>
            {
                dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            };
        }
    }
}
