/*
 * Drives the main window's USB-PMC jobs end to end: the Ui helpers click buttons and toolbar
 * items, answer dialogs and read the result list. xUnit makes a new instance for each test, so the
 * field gives every test its own shown FrmMain, and Dispose closes it. Most checks read the last
 * line of lstResults, so the log wording asserted here is what the form must keep producing.
 * Settings are proven to reach the device by reading them back with tsbReadCfg, often in a second
 * window.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace GenericHid
{
    /// <summary>
    /// The jobs that reach the USB-PMC, through the stand-in in stubs/. The device keeps its state
    /// between tests, so each test writes what it reads back.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private FrmMain form = Ui.Start();

        public void Dispose()
        {
            // xUnit calls Dispose even after a failed assertion, so a failing test leaves no
            // window open for the next one.
            form.Close();
        }

        /// <summary>
        /// Setting SelectedIndex raises the combo box's change event just as a user's choice would,
        /// so any handler on it runs here.
        /// </summary>
        private void Select(FrmMain on, string name, int index)
        {
            Ui.Get<ComboBox>(on, name).SelectedIndex = index;
        }

        /// <summary>
        /// This reads the configuration from the device first, so the index returned is the one the
        /// device holds, not just the last one shown. It always reads through the test's own form.
        /// </summary>
        private int Selected(string name)
        {
            Ui.Tool(form, "tsbReadCfg");
            return Ui.Get<ComboBox>(form, name).SelectedIndex;
        }

        private string LastLog(FrmMain on)
        {
            // Last throws on an empty log, but the start line is always there.
            return Ui.Log(on).Last();
        }

        [Fact]
        public void FindDeviceAndDropItOnRemovalOrNewIDs()
        {
            Ui.Click(form, "cmdFindDevice");
            // The detected path carries the vendor and product IDs from the ID boxes.
            Assert.Equal(@"Device detected: \\?\hid#vid_1b45&pid_1011#stand-in#{4d1e55b2-f16f-11cf-88cb-001111000030}", LastLog(form));

            // A removal broadcast for the device's path, as DeviceNameMatch reads it under Mono.
            string path = LastLog(form).Substring("Device detected: ".Length);
            // The buffer follows DEV_BROADCAST_DEVICEINTERFACE: the size is at offset 0 and the
            // device type at 4. The reserved field and the 16-byte class GUID come next, so the
            // name starts at 28.
            IntPtr broadcast = Marshal.AllocHGlobal(300);
            // Zeroing the whole buffer first ends the copied name with zero bytes. 300 bytes
            // leaves room for this path.
            Marshal.Copy(new byte[300], 0, broadcast, 300);
            Marshal.WriteInt32(broadcast, 0, 32 + 2 * path.Length);
            Marshal.WriteInt32(broadcast, 4, DeviceManagement.DBT_DEVTYP_DEVICEINTERFACE);
            // (byte)c keeps only the low byte of each character, which loses nothing for this
            // ASCII path.
            Marshal.Copy(path.Select(c => (byte)c).ToArray(), 0, broadcast + 28, path.Length);
            // WParam carries the event code and LParam the broadcast pointer, the way
            // WM_DEVICECHANGE delivers them.
            object[] message = { Message.Create(form.Handle, DeviceManagement.WM_DEVICECHANGE, (IntPtr)DeviceManagement.DBT_DEVICEREMOVECOMPLETE, broadcast) };
            // WndProc is protected, so it is called through reflection. This runs the form's
            // device-change handling at once, without posting a real message.
            typeof(FrmMain).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
            // The buffer is freed only after Invoke returns, because the handler reads it during
            // the call.
            Marshal.FreeHGlobal(broadcast);
            Assert.Equal("Device removed.", LastLog(form));

            // After the removal, a write must find the device again on its own. Contains proves
            // this by finding the detected line again with the same path.
            Ui.Tool(form, "tsbWriteAllLayersToPMC");
            Assert.Contains("Device detected: " + path, Ui.Log(form));

            // No device has this product ID, so the next search fails.
            Ui.Get<TextBox>(form, "txtProductID").Text = "1012";
            Ui.Tool(form, "tsbWriteCurrLayerToPMC");
            // The last three lines give the order of the failure: the search, then the command
            // with no answer, then the job's own error.
            Assert.Equal(new[] { "Device not found.", "Command 32: no answer from the USB-PMC.", "Error while programming keypad table on PMC!" }, Ui.Log(form).Skip(Ui.Log(form).Length - 3));

            // The error text that FindTheHid logs for a failing API call.
            Assert.False(Hid.CloseHandle(Hid.INVALID_HANDLE_VALUE));
            // This runs right after the failing CloseHandle with nothing in between. The expected
            // text puts each part on its own CRLF-ended line.
            Assert.Equal("\r\nCloseHandle\r\nResult = The handle is invalid.\r\n", new Debugging().ResultOfAPICall("CloseHandle"));
        }

        [Fact]
        public void DeviceJobsWithoutDeviceEndInALogLine()
        {
            // An unknown vendor ID means no job in this test finds the device.
            Ui.Get<TextBox>(form, "txtVendorID").Text = "FFFF";
            Ui.Tool(form, "tsbReadCurrLayerFromPMC");
            Assert.Equal("Error while Reading keypad table from PMC!", LastLog(form));
            Ui.Click(form, "bSaveSettings");
            // A settings button logs the command number that got no answer, while the read job
            // logs its own error.
            Assert.Equal("Command 96: no answer from the USB-PMC.", LastLog(form));
            Ui.Click(form, "bReadErrors");
            // Reading errors without a device opens no error window.
            Assert.Empty(Application.OpenForms.OfType<ErrorView>());
        }

        [Fact]
        public void KeypadSizeSwitchesPadAndIsSent()
        {
            // table3 is the third tab's grid. The size switch must resize it even though its tab
            // is not shown.
            DataGridView grid = Ui.Get<DataGridView>(form, "table3");

            // Index 1 gives a 6-row grid with a tenth column headed "S 9", shows b_z5_s9 and hides
            // b_z6_s0.
            Select(form, "cb_keypad_size", 1);
            Assert.True(Ui.Get<Button>(form, "b_z5_s9").Visible);
            Assert.False(Ui.Get<Button>(form, "b_z6_s0").Visible);
            Assert.True(Ui.Get<Label>(form, "l_s9").Visible);
            Assert.Equal(6, grid.RowCount);
            Assert.Equal("S 9", grid.Columns[9].HeaderText);
            // The read-back shows that the size change was sent to the device, not only shown.
            Assert.Equal(1, Selected("cb_keypad_size"));

            Select(form, "cb_keypad_size", 0);
            Assert.False(Ui.Get<Button>(form, "b_z5_s9").Visible);
            Assert.True(Ui.Get<Button>(form, "b_z6_s0").Visible);
            Assert.Equal(8, grid.RowCount);
            // Index 0 brings back the 8 by 8 grid.
            Assert.Equal(8, grid.ColumnCount);
            Assert.Equal(0, Selected("cb_keypad_size"));
        }

        [Fact]
        public void CurrentLayerWrittenAndReadBackWithItsSize()
        {
            // Tab 1 is active, so the job writes the shown layer, whose grid is table2.
            Ui.Get<TabControl>(form, "tabControl1").SelectedIndex = 1;
            Select(form, "cb_keypad_size", 1);
            // Key 0x3B with second code 0xE4 shows as "Right Ctrl    F2". The grid stores the
            // second code first: "0xe4, 0x3b".
            Ui.ChooseKey(form, "b_z5_s9", 0x3B, 0xE4, true, "OK");
            Ui.Tool(form, "tsbWriteCurrLayerToPMC");
            Assert.Equal("Programming keypad table on PMC was successful!", LastLog(form));
            Assert.Equal(100, Ui.Get<ProgressBar>(form, "progressBar1").Value);

            // Changing the size and a key after the write makes the read visible, because the read
            // must replace both with the device's values.
            Select(form, "cb_keypad_size", 0);
            Ui.ChooseKey(form, "b_z0_s1", 0x2A, 0, false, "OK");
            Ui.Tool(form, "tsbReadCurrLayerFromPMC");
            Assert.Equal("Reading keypad table from PMC was successful!", LastLog(form));
            Assert.Equal(1, Ui.Get<ComboBox>(form, "cb_keypad_size").SelectedIndex);
            Assert.Equal("Right Ctrl    F2", Ui.Get<Button>(form, "b_z5_s9").Text);
            Assert.Equal("B", Ui.Get<Button>(form, "b_z0_s1").Text);
            Assert.Equal("0xe4, 0x3b", Ui.Cell(form, 1, 5, 9));
        }

        [Fact]
        public void AllLayersWrittenAndReadBack()
        {
            TabControl tabs = Ui.Get<TabControl>(form, "tabControl1");
            // Each layer gets its own key, 0x3A + layer, on row 6 at column "layer", so a mixed-up
            // layer lands in the wrong cell.
            for (int layer = 0; layer < 4; layer++)
            {
                tabs.SelectedIndex = layer;
                Ui.ChooseKey(form, "b_z6_s" + layer, 0x3A + layer, 0, false, "OK");
            }
            Ui.Tool(form, "tsbWriteAllLayersToPMC");

            // A fresh window starts with the default grids, so whatever it shows after the read
            // came from the device.
            FrmMain other = Ui.Start();
            Ui.Tool(other, "tsbReadAllLayersFromPMC");
            for (int layer = 0; layer < 4; layer++)
                Assert.Equal(string.Format("0x00, 0x{0:x2}", 0x3A + layer), Ui.Cell(other, layer, 6, layer));
            Assert.Equal("F1", Ui.Get<Button>(other, "b_z6_s0").Text);
            other.Close();
        }

        [Fact]
        public void ConfigurationWrittenAndReadBack()
        {
            Select(form, "cb_keypad_table", 5);
            Select(form, "cb_keypad_delay", 3);
            Select(form, "cb_keypad_rate", 20);
            // Turning the box on and then off checks that the write sends false, not a value left
            // from an earlier test.
            Ui.Get<CheckBox>(form, "checkBox_keypad_asciiout").Checked = true;
            Ui.Get<CheckBox>(form, "checkBox_keypad_asciiout").Checked = false;
            Ui.Get<CheckBox>(form, "checkBox_gpo_mode").Checked = true;
            Ui.Get<CheckBox>(form, "checkBox_led1").Checked = true;

            FrmMain other = Ui.Start();
            // A different table index in the second window means the read must overwrite it.
            Select(other, "cb_keypad_table", 2);
            Ui.Tool(form, "tsbWriteCfg");
            Assert.Equal("Configuration written to PMC.", LastLog(form));

            Ui.Tool(other, "tsbReadCfg");
            Assert.Equal(5, Ui.Get<ComboBox>(other, "cb_keypad_table").SelectedIndex);
            // Delay index 3 reads back as the item "1 s".
            Assert.Equal("1 s", Ui.Get<ComboBox>(other, "cb_keypad_delay").SelectedItem);
            Assert.Equal(20, Ui.Get<ComboBox>(other, "cb_keypad_rate").SelectedIndex);
            Assert.False(Ui.Get<CheckBox>(other, "checkBox_keypad_asciiout").Checked);
            Assert.True(Ui.Get<CheckBox>(other, "checkBox_gpo_mode").Checked);
            Assert.True(Ui.Get<CheckBox>(other, "checkBox_led1").Checked);
            Assert.Equal("USB-PMC stand-in 1.0", Ui.Get<TextBox>(other, "tbVersion").Text);
            other.Close();
        }

        [Fact]
        public void OneSettingIsSentAtOnce()
        {
            // No write button is pressed. Each read-back shows the change went out straight from
            // the control's event.
            Select(form, "cb_keypad_table", 4);
            Assert.Equal(4, Selected("cb_keypad_table"));
            Select(form, "cb_keypad_table", 1);
            Assert.Equal(1, Selected("cb_keypad_table"));

            Ui.Get<CheckBox>(form, "checkBox_led5").Checked = true;
            Ui.Tool(form, "tsbReadCfg");
            Assert.True(Ui.Get<CheckBox>(form, "checkBox_led5").Checked);
            Ui.Get<CheckBox>(form, "checkBox_led5").Checked = false;
            Ui.Tool(form, "tsbReadCfg");
            Assert.False(Ui.Get<CheckBox>(form, "checkBox_led5").Checked);
        }

        [Fact]
        public void SettingsBanksSaveLoadAndReset()
        {
            // Saving stores index 2, and loading brings it back over the unsaved 5.
            Select(form, "cb_keypad_table", 2);
            Ui.Click(form, "bSaveSettings");
            Assert.Equal("Command 96 (16) done.", LastLog(form));
            Select(form, "cb_keypad_table", 5);
            Ui.Click(form, "bLoadSettings");
            Assert.Equal(2, Selected("cb_keypad_table"));

            // The reset-config bank is separate: saving 6 there makes reset return 6.
            Select(form, "cb_keypad_table", 6);
            Ui.Click(form, "bSaveResetconfig");
            Select(form, "cb_keypad_table", 1);
            Ui.Click(form, "bResetSettings");
            Assert.Equal(6, Selected("cb_keypad_table"));

            // After that bank is reset, reset gives index 0.
            Ui.Click(form, "bResetResetconfig");
            Assert.Equal("Command 99 (17) done.", LastLog(form));
            Ui.Click(form, "bResetSettings");
            Assert.Equal(0, Selected("cb_keypad_table"));
        }

        [Fact]
        public void CopyLayerShowsTargetAndRefusesEqualLayers()
        {
            // With tab 0 shown, the write puts the key into layer 0 before it is copied to layer
            // 3.
            Ui.ChooseKey(form, "b_z3_s3", 0x45, 0, false, "OK");
            Ui.Tool(form, "tsbWriteCurrLayerToPMC");
            Select(form, "cb_src_layer", 0);
            Select(form, "cb_trgt_layer", 3);
            Ui.Click(form, "bCopyLayer");

            // After a copy the form shows the target tab, with the key both in table4 and on its
            // button.
            Assert.Equal(3, Ui.Get<TabControl>(form, "tabControl1").SelectedIndex);
            Assert.Equal("0x00, 0x45", Ui.Cell(form, 3, 3, 3));
            Assert.Equal("F12", Ui.Get<Button>(form, "b_z3_s3").Text);

            // Counting lines before the refused copy shows the refusal adds no log line, only the
            // warning box.
            int lines = Ui.Log(form).Length;
            Select(form, "cb_trgt_layer", 0);
            Assert.Equal("Attention!", Ui.Modal(() => Ui.Click(form, "bCopyLayer"), Ui.Press("OK")));
            Assert.Equal(lines, Ui.Log(form).Length);
        }

        [Fact]
        public void UpdateIsSentOnlyAfterOk()
        {
            // Cancel sends nothing. The count is taken after it so the OK run can be measured.
            Assert.Equal("Attention!", Ui.Modal(() => Ui.Click(form, "buttonUpdate"), Ui.Press("Cancel")));
            int lines = Ui.Log(form).Length;
            Ui.Modal(() => Ui.Click(form, "buttonUpdate"), Ui.Press("OK"));
            // OK adds exactly two lines, and the last is the done line for command 103.
            Assert.Equal(lines + 2, Ui.Log(form).Length);
            Assert.Equal("Command 103 (0) done.", LastLog(form));
        }

        [Fact]
        public void ErrorViewListsRefusedCommands()
        {
            // A protocol object built on the same form logs into that form's list.
            USBPMCProtocol usbpmc = new USBPMCProtocol(form, new USBHIDCommunication(form));
            // send_cmd returns false when the device refuses the command, and logs the refusal.
            Assert.False(usbpmc.send_cmd(97, 5, 0));
            Assert.Equal("Command 97 was refused by the USB-PMC.", LastLog(form));

            Ui.Click(form, "bReadErrors");
            // Single fails if reading errors opened no window or more than one.
            ErrorView view = Application.OpenForms.OfType<ErrorView>().Single();
            string[] errors = Ui.Get<TextBox>(view, "tbErrors").Lines;
            // The refusal is checked in the second-to-last line of the box.
            Assert.Equal("Refused: command 97, argument 5, value 0", errors[errors.Length - 2]);
            view.Close();
        }

        [Fact]
        public void OutputControlSwitchesOutputsAndReopens()
        {
            // The output window's check box switches the same output that checkBox_led3 shows
            // after a read.
            Ui.Click(form, "bt_viewOutPutControl");
            OutputControl outputs = Application.OpenForms.OfType<OutputControl>().Single();
            Ui.Get<CheckBox>(outputs, "checkBox_out3").Checked = true;
            Ui.Tool(form, "tsbReadCfg");
            Assert.True(Ui.Get<CheckBox>(form, "checkBox_led3").Checked);

            // Closing only hides this window, so the button shows the same instance again.
            outputs.Close();
            Assert.False(outputs.Visible);
            Ui.Click(form, "bt_viewOutPutControl");
            Assert.True(outputs.Visible);
            Ui.Get<CheckBox>(outputs, "checkBox_out3").Checked = false;
            Ui.Tool(form, "tsbReadCfg");
            Assert.False(Ui.Get<CheckBox>(form, "checkBox_led3").Checked);
        }
    }
}
