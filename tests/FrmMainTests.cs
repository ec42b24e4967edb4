/*
 * Checks the main window's own work: its start state, key choice through the chooser dialog,
 * separate grids per layer, XML save and load, and the about box. As in the device tests, each
 * test gets its own shown FrmMain, which Dispose closes, and modal dialogs are answered through
 * Ui.Modal while they run. SaveFile gives every save a new temp file, and each test deletes its
 * file afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace GenericHid
{
    /// <summary>
    /// The main window's own jobs: start, key editing, layers, files and the about box.
    /// </summary>
    public class FrmMainTests : IDisposable
    {
        private FrmMain form = Ui.Start();

        public void Dispose()
        {
            form.Close();
        }

        [Fact]
        public void StartShowsDefaultLayoutAndIDs()
        {
            Assert.Equal("USB-PMC Tool v1.2", Ui.Log(form)[0]);
            Assert.Equal("A", Ui.Get<Button>(form, "b_z0_s0").Text);
            Assert.Equal("0", Ui.Get<Button>(form, "b_z4_s3").Text);
            Assert.Equal("Space", Ui.Get<Button>(form, "b_z7_s7").Text);
            Assert.False(Ui.Get<Button>(form, "b_z0_s8").Visible);
            // All four layers start the same, with 0x05 at row 0, column 1.
            for (int layer = 0; layer < 4; layer++)
                Assert.Equal("0x00, 0x05", Ui.Cell(form, layer, 0, 1));
            Assert.Equal(5, Ui.Get<TabControl>(form, "tabControl1").TabCount);
            Assert.Equal("1B45", Ui.Get<TextBox>(form, "txtVendorID").Text);
            Assert.Equal("1011", Ui.Get<TextBox>(form, "txtProductID").Text);
        }

        [Fact]
        public void KeyCodeChooserSetsKeyOnOkOnly()
        {
            // Key 0x14 with second code 0xE1 shows as "Left Shift  Q", with two spaces and the
            // modifier first.
            Ui.ChooseKey(form, "b_z1_s2", 0x14, 0xE1, true, "OK");
            Assert.Equal("Left Shift  Q", Ui.Get<Button>(form, "b_z1_s2").Text);
            Assert.Equal("0xe1, 0x14", Ui.Cell(form, 0, 1, 2));

            // With the second code unticked, the cell's first byte becomes 0x00.
            Ui.ChooseKey(form, "b_z1_s2", 0x2C, 0, false, "OK");
            Assert.Equal("Space", Ui.Get<Button>(form, "b_z1_s2").Text);
            Assert.Equal("0x00, 0x2c", Ui.Cell(form, 0, 1, 2));

            // Cancel leaves both the button and the cell as they were.
            Ui.ChooseKey(form, "b_z1_s2", 0x05, 0, false, "Cancel");
            Assert.Equal("Space", Ui.Get<Button>(form, "b_z1_s2").Text);
            Assert.Equal("0x00, 0x2c", Ui.Cell(form, 0, 1, 2));
        }

        [Fact]
        public void LayerTabsKeepTheirOwnKeys()
        {
            TabControl tabs = Ui.Get<TabControl>(form, "tabControl1");
            // A key chosen on tab 1 goes into table2 and leaves tab 0's button as it was.
            tabs.SelectedIndex = 1;
            Ui.ChooseKey(form, "b_z0_s0", 0x1D, 0, false, "OK");

            tabs.SelectedIndex = 0;
            Assert.Equal("A", Ui.Get<Button>(form, "b_z0_s0").Text);
            Assert.Equal("0x00, 0x1d", Ui.Cell(form, 1, 0, 0));

            tabs.SelectedIndex = 1;
            Assert.Equal("Z", Ui.Get<Button>(form, "b_z0_s0").Text);
        }

        private string SaveFile()
        {
            // A GUID file name keeps files from other runs apart.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The save dialog is modal, so the path is typed into it from Ui.Modal's timer.
            Ui.Modal(() => Ui.Tool(form, "tsbSaveFile"), Ui.FileName(path));
            return path;
        }

        [Fact]
        public void SaveFileWritesSettingsAndFourLayers()
        {
            // In the file this key becomes 0xE004: the second code in the high byte, in upper-case
            // hex.
            Ui.ChooseKey(form, "b_z7_s7", 0x04, 0xE0, true, "OK");
            string path = SaveFile();

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            Assert.Equal("False", doc.SelectSingleNode("/PMC/config/cfg_keypad/keypad_size").InnerText);
            Assert.Equal("500 ms", doc.SelectSingleNode("/PMC/config/cfg_keypad/keypad_delay").InnerText);
            XmlNodeList tables = doc.SelectNodes("/PMC/keypad/keypad_table");
            Assert.Equal(new[] { "0", "1", "2", "3" }, tables.Cast<XmlNode>().Select(t => t.Attributes["table_nr"].Value));
            // Each table holds 64 keys, one for each cell of the 8 by 8 grid.
            Assert.Equal(64, tables[0].ChildNodes.Count);
            Assert.Equal("0xE004", doc.SelectSingleNode("/PMC/keypad/keypad_table[@table_nr='0']/key[@row='7'][@column='7']").InnerText);
            // Layer 1 keeps the default Space at the same key, which shows that each layer is
            // saved on its own.
            Assert.Equal("0x002C", doc.SelectSingleNode("/PMC/keypad/keypad_table[@table_nr='1']/key[@row='7'][@column='7']").InnerText);
            File.Delete(path);
        }

        [Fact]
        public void LoadFileFillsSettingsGridsAndButtons()
        {
            Ui.Get<TabControl>(form, "tabControl1").SelectedIndex = 2;
            Ui.Get<ComboBox>(form, "cb_keypad_size").SelectedIndex = 1;
            Ui.ChooseKey(form, "b_z5_s9", 0x28, 0, false, "OK");
            Ui.Get<ComboBox>(form, "cb_keypad_table").SelectedIndex = 6;
            string path = SaveFile();
            form.Close();

            // Reloading into a new window proves the values come from the file, not from controls
            // left over.
            form = Ui.Start();
            Ui.Get<TabControl>(form, "tabControl1").SelectedIndex = 2;
            Ui.Modal(() => Ui.Tool(form, "tsbLoadFile"), Ui.FileName(path));

            Assert.Equal(1, Ui.Get<ComboBox>(form, "cb_keypad_size").SelectedIndex);
            Assert.Equal("Enter", Ui.Get<Button>(form, "b_z5_s9").Text);
            Assert.Equal("0x00, 0x28", Ui.Cell(form, 2, 5, 9));
            // Cells that were never touched come back from the file too, such as layer 0, row 0,
            // column 6.
            Assert.Equal("0x00, 0x0a", Ui.Cell(form, 0, 0, 6));
            Assert.Equal(6, Ui.Get<ComboBox>(form, "cb_keypad_table").SelectedIndex);
            Assert.Equal("11.1 cps", Ui.Get<ComboBox>(form, "cb_keypad_rate").SelectedItem);
            File.Delete(path);
        }

        [Fact]
        public void AboutBoxShowsProgramName()
        {
            // The about box's caption is the program name without the version.
            Assert.Equal("USB-PMC Tool", Ui.Modal(() => Ui.Tool(form, "toolStripButton1"), Ui.Press("OK")));
        }
    }
}
