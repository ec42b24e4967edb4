/*
 * Main window that edits keypad keycode layers and device settings, and moves them to and from a
 * USB device through USBPMCProtocol and to and from files through XMLFileRW. Startup creates the
 * helper objects the other handlers call, builds a default keycode array from
 * Keyboard.default_keycode_table and hands it to every layer of keycodeArray, so it must run
 * before any handler. Each layer is a [row, column, slot] byte array in keycodeArray, shown in its
 * own grid from getTable. keycode_panel_array points at the one being worked on, which the button
 * panel shows and b_Click edits. iActiveTab picks the layer for single-layer work, and
 * bool_keypad_size_6x10 picks the 8x8 or 6x10 layout that setKeypadSize applies to grids, buttons
 * and labels. Settings controls push each change to the device at once through setPMCConfig, and
 * other threads reach the list box through MyMarshalToForm.
 */
using System;
using System.Windows.Forms;

using GenericHid;

namespace GenericHid
{
	partial class FrmMain
	{
        /// <summary>
        /// Its signature matches AccessForm, so MyMarshalToForm can wrap AccessForm and pass the
        /// action and text through Control.Invoke.
        /// </summary>
        internal delegate void MarshalToForm(string action, string formText);

        /// <summary>
        /// Set in frmMain_Load before Startup runs, so it already refers to the running form during
        /// startup; before that it stays null.
        /// </summary>
        internal static FrmMain FrmMy;

        /// <summary>
        /// Created in Startup; the find, device-change, text-changed and close handlers all call
        /// it, so they depend on Startup having run.
        /// </summary>
        private USBHIDCommunication usbhid_communication;
        /// <summary>
        /// Built on top of usbhid_communication; every read, write and command sent to the device
        /// goes through it.
        /// </summary>
        private USBPMCProtocol usbpmc;
        /// <summary>
        /// Settings mirror: the settings handlers write into it before sending, and file loads and
        /// device reads refill it before fillFormWithConfigData shows it.
        /// </summary>
        private PMCConfig pmc_config;
        private KeypadTables keypad_tables;
        private XMLFileRW xml_file_rw;
        /// <summary>
        /// Holds one byte array per keypad layer, fetched with getKeycodeArray and the layer index.
        /// </summary>
        private KeycodeArray keycodeArray;
        private KeyCodeChooser keycode_chooser;
        /// <summary>
        /// Indexed [row z, column s, slot]: slot 0 holds the key code and slot 1 the modifier,
        /// where 0 means no modifier. Many handlers repoint it at another layer's array as they go.
        /// </summary>
        private byte[,,] keycode_panel_array;
        /// <summary>
        /// false selects the 8x8 layout and true the 6x10 layout; it decides grid sizes, which
        /// buttons are visible and the height and width sent when programming.
        /// </summary>
        private bool bool_keypad_size_6x10 = false;
        /// <summary>
        /// Index of the selected tab; values below KeycodeArray.NUMBER_OF_KEYPAD_LAYERS name a
        /// keypad layer, and higher values are other tabs such as configuration.
        /// </summary>
        private int iActiveTab = TAB_KP_LAYER_0;
        /// <summary>
        /// Created on first use in bt_viewOutPutControl_Click and reused after that.
        /// </summary>
        private OutputControl output_control;
        private ErrorView errorView;
        private string strSoftwareName = "USB-PMC Tool";

        public FrmMain()
        {
            InitializeComponent();
        }
		
		/// <summary>
		/// Runs on the UI thread when called through MyMarshalToForm. Only AddItemToListBox and
		/// ScrollToBottomOfListBox change anything; the other listed actions and any unknown action
		/// do nothing.
		/// </summary>
		private void AccessForm(string action, string formText)
		{
            try
            {
                switch (action)
                {
                    case "AddItemToListBox":
                        lstResults.Items.Add(formText);
                        break;
                    
                    case "AddItemToTextBox":
                        
                        break;
                    
                    case "EnableCmdOnce":
                        break;
                    
                    case "ScrollToBottomOfListBox":
                       // Selecting the last item scrolls it into view; on an empty list the index
                       // is -1, which clears the selection.
                       lstResults.SelectedIndex = (lstResults.Items.Count - 1);
                        break;

                    case "TextBoxSelectionStart":
                        break;
                }
            }
            catch (Exception ex)
            {
                // Each handler in this form shows the exception in a message box and then rethrows
                // it, so the caller still sees the failure once the user dismisses the box.
                DisplayException(this.Name, ex);
                throw;
            }

        }


        private void cmdFindDevice_Click(Object sender, EventArgs e)
		{
            try
            {

                usbhid_communication.FindTheHid();
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }

        }


        // Shuts down the HID communication when the form is closed.

        private void frmMain_Closed(System.Object eventSender, System.EventArgs eventArgs)
		{
            try
            {
                usbhid_communication.Shutdown();
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }

        }

        private void frmMain_Load(System.Object eventSender, System.EventArgs eventArgs)
		{
            try
            {
                // FrmMy is assigned before Startup, so anything reached during startup through
                // FrmMy already finds this form.
                FrmMy = this;
                Startup();
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }

        }

        /// <summary>
        /// Both boxes are parsed as bare hexadecimal: "00FF" gives 255, while a "0x" prefix or an
        /// empty box makes int.Parse throw, which is shown and rethrown. myVendorID is already
        /// changed if only the product ID fails to parse.
        /// </summary>
        public void GetVendorAndProductIDsFromTextBoxes(ref int myVendorID,ref int myProductID)
        {
            try
            {
                myVendorID = int.Parse(txtVendorID.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
                myProductID = int.Parse(txtProductID.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }
        }

        private void InitializeDisplay()
		{
		
		
			//  Display help information.
            try
            {

                lstResults.Items.Add("USB-PMC Tool v1.2");
                lstResults.Items.Add("");
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }

        }

        /// <summary>
        /// Control.Invoke runs AccessForm on the thread that owns the form and blocks until it
        /// returns, so worker threads can update lstResults. The args array must hold the action
        /// and the text in that order, matching MarshalToForm.
        /// </summary>
        public void MyMarshalToForm(string action, string textToDisplay)
        {
            object[] args = new object[2];
            MarshalToForm mtf = null;

            args[0] = action;
            args[1] = textToDisplay;

            mtf = new MarshalToForm(AccessForm);
            this.Invoke(mtf, args);
        }
       

        private void ScrollToBottomOfListBox()
        {
            try
            {
                

                // To scroll to the bottom of the list one approach is to set
                // the index of the last item in the list as the selected item.

                lstResults.SelectedIndex = (lstResults.Items.Count - 1);

                // Once the list passes 1000 items, 500 are removed starting at index 4, so the
                // first four lines stay: 1001 items drop to 501. Each RemoveAt(4) shifts the later
                // items down, so the same index removes the next item each time.
                if (lstResults.Items.Count > 1000) {
                    for (int i = 1; i <= 500; i++) { 
                        lstResults.Items.RemoveAt(4); 
                    } 
                }

            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }

        }

        /// <summary>
        /// Order matters here: the grids need eight rows before their header cells are touched, and
        /// every layer must have its array before setKeypadSize redraws the active layer from
        /// keycodeArray.
        /// </summary>
        private void Startup()
        {
            // Initializes variables and displays instructions.

            table1.RowCount = 8;
            table2.RowCount = 8;
            table3.RowCount = 8;
            table4.RowCount = 8;

            // The helpers are created before anything uses them; keycode_chooser in particular is
            // needed by fillButtonPanelWithData below.
            pmc_config = new PMCConfig();
            keypad_tables = new KeypadTables();
            xml_file_rw = new XMLFileRW();
            keycodeArray = new KeycodeArray();
            keycode_chooser = new KeyCodeChooser();

            
            
            // size_arr is the length of the flat default table, which holds two entries per key
            // position.
            int iOrgKeycode, size_arr=Keyboard.default_keycode_table.GetLength(0);

            // Layer 0's array serves as the working buffer and is overwritten with the defaults.
            keycode_panel_array = keycodeArray.getKeycodeArray(0);

            for (int z = 0; z < keycode_panel_array.GetLength(0); z++)
            {
                for (int s = 0; s < keycode_panel_array.GetLength(1); s++)
                {
                    // Positions are numbered row by row using the current row width, and each
                    // position takes two table entries. Example in 8x8: z=1, s=2 gives (8+2)*2 =
                    // 20, so slot 1 takes entry 20 and slot 0 takes entry 21; in 6x10 the same
                    // spot gives (10+2)*2 = 24.
                    if (bool_keypad_size_6x10)
                        iOrgKeycode = (z * 10 + s) * 2;
                    else
                        iOrgKeycode = (z * 8 + s) * 2;

                    // Positions that fall past the end of the default table get key 44 and no
                    // modifier.
                    if (iOrgKeycode < size_arr)
                        {
                        keycode_panel_array[z, s, 0] = Keyboard.default_keycode_table[iOrgKeycode + 1];
                        keycode_panel_array[z, s, 1] = Keyboard.default_keycode_table[iOrgKeycode];
                    }
                    else
                    {
                        keycode_panel_array[z, s, 0] = 44;
                        keycode_panel_array[z, s, 1] = 0;
                    }
                }

                // Each layer's grid gets row headers "Z 0" to "Z 7"; this works only because every
                // grid was given eight rows above.
                for (int i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++) {
                     DataGridViewCell c = getTable(i).Rows[z].HeaderCell;
                     c.Value = "Z " + z;
                }
            }

            // Every layer is handed the same default array and has its grid filled; the button
            // panel then shows it once.
            for (int i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
             {
                keycodeArray.setKeycodeArray(i, keycode_panel_array);
                fillTableWithData(i, keycode_panel_array);
             }
            fillButtonPanelWithData(keycode_panel_array);

            setKeypadSize(bool_keypad_size_6x10);

            // With false the rate combo is filled but no entry is selected here.
            fillKeypadRateComboBoxWithData(pmc_config, false);


            try
            {
                // Use an instance of the HID class to communicate 
                // with an attached HID:

                usbhid_communication = new USBHIDCommunication(this);

                // usbpmc wraps usbhid_communication, so it has to be created after it.
                usbpmc = new USBPMCProtocol(this, usbhid_communication);

                InitializeDisplay();
            
                // Disable tmrContinuousDataCollect.  

                tmrContinuousDataCollect.Enabled = false;   
                
                // This timer's Interval is set to 1000 (1 second).

                tmrContinuousDataCollect.Interval = 1000;

                // Display the Vendor and Product ID values in the text boxes.

                txtVendorID.Text = "1B45";
                // usbhid_communication already exists when these values are set; the text-changed
                // handlers below call into it.
                txtProductID.Text = "1011";

            } catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }
				
		}

        private void tmrContinuousDataCollect_Tick(System.Object eventSender, System.EventArgs eventArgs)
        {
        }

        private void txtProductID_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // Any edit to either ID box tells the HID layer that the target device has
                // changed.
                usbhid_communication.DeviceHasChanged();
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }
        }

        private void txtVendorID_TextChanged(object sender, EventArgs e)
        {
            try
            {
                usbhid_communication.DeviceHasChanged();
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }
        }

        ~FrmMain()
        {
        }

        /// <summary>
        /// Device arrival and removal come in as WM_DEVICECHANGE. The HID layer sees the message
        /// first and base.WndProc runs afterwards, so normal form handling still happens for this
        /// and every other message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_DEVICECHANGE = 0x0219;

            try
            {
                // Let the HID communication react to device arrival and removal.
                if (m.Msg == WM_DEVICECHANGE)
                {
                    usbhid_communication.OnDeviceChange(m);
                }
                base.WndProc(ref m);
            }
            catch (Exception ex)
            {
                DisplayException(this.Name, ex);
                throw;
            }
        }

        internal static void DisplayException(string moduleName, Exception e)
        {
            string message = null;
            string caption = null;

            // The text joins the exception message, the module name passed in and the name of the
            // method that threw, on three separate lines.
            message = "Exception: " + e.Message + "\r\nModule: " + moduleName + "\r\nMethod: " + e.TargetSite.Name;
            caption = "Unexpected Exception";

            MessageBox.Show(message, caption, MessageBoxButtons.OK);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread, which STAThread gives
        /// Main.
        /// </summary>
        [STAThread]
        internal static void Main()
        {
            // The form run here is not stored in defaultInstance; FrmMy receives it when
            // frmMain_Load runs.
            Application.Run(new FrmMain());
        }

        /// <summary>
        /// Creates a separate form on first access and returns that same instance on later calls.
        /// </summary>
        internal static FrmMain DefaultInstance
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new FrmMain();
                }
                return defaultInstance;
            }
        }

        /// <summary>
        /// Every added line also goes through ScrollToBottomOfListBox, which scrolls and trims the
        /// list. It touches lstResults directly, so it must run on the UI thread.
        /// </summary>
        public void addListData(string str)
        {
            lstResults.Items.Add(str);
            ScrollToBottomOfListBox();
        }

        /// <summary>
        /// The panel shows arr once, and the same array is written into every layer's grid.
        /// </summary>
        public void fillAllTablesAndPanelWithData(byte[,,] arr)
        {
            fillButtonPanelWithData(arr);
            for (int i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
                fillTableWithData(i, arr);
        }

        /// <summary>
        /// Redraws one layer's grid and the shared panel; the other grids are left as they are.
        /// </summary>
        public void fillTableAndPanelWithData(int index, byte[,,] arr)
        {
            fillButtonPanelWithData(arr);
            fillTableWithData(index, arr);
        }

        /// <summary>
        /// Slot 1 is read as the modifier and slot 0 as the key. A nonzero modifier gives "modifier
        /// key" with four spaces, otherwise only the key name is shown. Positions with no button,
        /// such as columns 8 and 9 in rows 6 and 7, are skipped because getButton returns null.
        /// </summary>
        public void fillButtonPanelWithData(byte[,,] arr)
        {
            string text;
            Button button;

            for (int z = 0; z < arr.GetLength(0); z++)
            {
                for (int s = 0; s < arr.GetLength(1); s++)
                {
                    if (arr[z, s, 1] != 0)
                        text = keycode_chooser.keyboard.getStringFromKeycode(arr[z, s, 1]) + "    " + keycode_chooser.keyboard.getStringFromKeycode(arr[z, s, 0]);
                    else
                        text = keycode_chooser.keyboard.getStringFromKeycode(arr[z, s, 0]);

                    button = getButton(z, s);
                    if (button != null)
                        button.Text = text;
                }
            }
        }

        public void fillTableWithData(int index, byte[,,] arr)
        {
            string text;
            DataGridViewCell c;

            for (int z = 0; z < arr.GetLength(0); z++)
            {
                for (int s = 0; s < arr.GetLength(1); s++)
                {
                    // Each cell shows the modifier, then the key, as two-digit lowercase hex:
                    // modifier 2 with key 26 gives "0x02, 0x1a".
                    text = string.Format("0x{0:x2}, 0x{1:x2}", arr[z, s, 1], arr[z, s, 0]);
                    // A position outside the grid's current rows or columns throws on access, and
                    // the empty catch skips it, so an array larger than the grid fills only the
                    // cells the grid has.
                    try
                    {
                        c = getTable(index).Rows[z].Cells[s];
                        c.Value = text;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The window is created once with usbpmc; later clicks show the same instance again and
        /// bring it to the front.
        /// </summary>
        private void bt_viewOutPutControl_Click(object sender, EventArgs e)
        {
            if (output_control == null)
                output_control = new OutputControl(usbpmc);

            output_control.Show(this);
            output_control.Activate();
        }

        /// <summary>
        /// Edits one position of the working array, then updates the clicked button and the
        /// matching cell in the active tab's grid. Nothing changes if the chooser closes without
        /// bOK.
        /// </summary>
        private void b_Click(object sender, EventArgs e)
        {
            string text;
            DataGridViewCell c;
            keycode_container modifier, key;
            int z, s, start, end;

            // Button names have the form b_z<row>_s<column>.
            string name = ((Button)sender).Name;
            // Row and column come from the button name: in "b_z3_s7" the 'z' is at 2, so the row
            // is the text from 3 up to the next '_' at 4, which is "3"; the first 's' is at 5, so
            // the column is "7".
            start = name.IndexOf('z') + 1;
            end = name.IndexOf('_', start);
            z = Convert.ToInt16(name.Substring(start, end - start));
            start = name.IndexOf('s') + 1;
            s = Convert.ToInt16(name.Substring(start));

            // A zero key leaves the key container empty rather than null, while a zero modifier
            // passes null to the chooser.
            key = new keycode_container();
            if (keycode_panel_array[z, s, 0] != 0)
            {
                key.keycode = keycode_panel_array[z, s, 0];
                key.keycode_desc = keycode_chooser.keyboard.getStringFromKeycode(key.keycode);
            }

            if (keycode_panel_array[z, s, 1] != 0)
            {
                modifier = new keycode_container();
                modifier.keycode = keycode_panel_array[z, s, 1];
                modifier.keycode_desc = keycode_chooser.keyboard.getStringFromKeycode(modifier.keycode);
            }
            else
            {
                modifier = null;
            }

            keycode_chooser.initKeyCodeChooser(key, modifier);
            keycode_chooser.ShowDialog(this);

            if (!keycode_chooser.bOK)
                return;

            // With two codes, keycode_arr[1] is the modifier and keycode_arr[0] the key; with one
            // code the modifier slot is cleared to 0.
            if (keycode_chooser.bool_two_keycodes)
            {
                text = keycode_chooser.keycode_arr[1].ToString() + "  " + keycode_chooser.keycode_arr[0].ToString();
                keycode_panel_array[z, s, 1] = keycode_chooser.keycode_arr[1].keycode;
            }
            else
            {
                text = keycode_chooser.keycode_arr[0].ToString();
                keycode_panel_array[z, s, 1] = 0;
            }
            keycode_panel_array[z, s, 0] = keycode_chooser.keycode_arr[0].keycode;

            ((Button)sender).Text = text;

            // The cell text uses the same modifier-then-key hex format as fillTableWithData.
            text = string.Format("0x{0:x2}, 0x{1:x2}", keycode_panel_array[z, s, 1], keycode_panel_array[z, s, 0]);

            c = getTable(iActiveTab).Rows[z].Cells[s];
            c.Value = text;
            getTable(iActiveTab).ClearSelection();
            c.Selected = true;
        }

        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// The lookup array is rebuilt on every call. Rows 0 to 5 have ten buttons and rows 6 and 7
        /// only eight, so getButton(6, 8) returns null, as does any position outside the layout.
        /// </summary>
        private Button getButton(int row, int col)
        {
            Button[][] buttons = new Button[][]
            {
                new Button[] { b_z0_s0, b_z0_s1, b_z0_s2, b_z0_s3, b_z0_s4, b_z0_s5, b_z0_s6, b_z0_s7, b_z0_s8, b_z0_s9 },
                new Button[] { b_z1_s0, b_z1_s1, b_z1_s2, b_z1_s3, b_z1_s4, b_z1_s5, b_z1_s6, b_z1_s7, b_z1_s8, b_z1_s9 },
                new Button[] { b_z2_s0, b_z2_s1, b_z2_s2, b_z2_s3, b_z2_s4, b_z2_s5, b_z2_s6, b_z2_s7, b_z2_s8, b_z2_s9 },
                new Button[] { b_z3_s0, b_z3_s1, b_z3_s2, b_z3_s3, b_z3_s4, b_z3_s5, b_z3_s6, b_z3_s7, b_z3_s8, b_z3_s9 },
                new Button[] { b_z4_s0, b_z4_s1, b_z4_s2, b_z4_s3, b_z4_s4, b_z4_s5, b_z4_s6, b_z4_s7, b_z4_s8, b_z4_s9 },
                new Button[] { b_z5_s0, b_z5_s1, b_z5_s2, b_z5_s3, b_z5_s4, b_z5_s5, b_z5_s6, b_z5_s7, b_z5_s8, b_z5_s9 },
                new Button[] { b_z6_s0, b_z6_s1, b_z6_s2, b_z6_s3, b_z6_s4, b_z6_s5, b_z6_s6, b_z6_s7 },
                new Button[] { b_z7_s0, b_z7_s1, b_z7_s2, b_z7_s3, b_z7_s4, b_z7_s5, b_z7_s6, b_z7_s7 }
            };

            if (row < 0 || row >= buttons.Length || col < 0 || col >= buttons[row].Length)
                return null;

            return buttons[row][col];
        }

        /// <summary>
        /// Returns the column labels l_s0 to l_s9 for columns 0 to 9, and null outside that range.
        /// </summary>
        private Label getColLabel(int col)
        {
            Label[] labels = new Label[] { l_s0, l_s1, l_s2, l_s3, l_s4, l_s5, l_s6, l_s7, l_s8, l_s9 };

            if (col < 0 || col >= labels.Length)
                return null;

            return labels[col];
        }

        /// <summary>
        /// Returns the row labels l_z0 to l_z7 for rows 0 to 7, and null outside that range.
        /// </summary>
        private Label getRowLabel(int row)
        {
            Label[] labels = new Label[] { l_z0, l_z1, l_z2, l_z3, l_z4, l_z5, l_z6, l_z7 };

            if (row < 0 || row >= labels.Length)
                return null;

            return labels[row];
        }

        /// <summary>
        /// Indexes 1 to 3 give table2 to table4; 0 and every other value, including negative or
        /// non-layer tab indexes, give table1.
        /// </summary>
        private DataGridView getTable(int index)
        {
            switch (index)
            {
                case 1:
                    return table2;
                case 2:
                    return table3;
                case 3:
                    return table4;
                default:
                    return table1;
            }
        }

        /// <summary>
        /// Switches every grid, the buttons and the labels between 8 rows by 8 columns and 6 rows
        /// by 10 columns.
        /// </summary>
        private void setKeypadSize(bool b6x10)
        {
            DataGridViewCell c;
            Button button;
            Label label;

            if (!b6x10)
            {
                for (int t = 0; t < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; t++)
                {
                    // Setting the column count to 8 drops columns 8 and 9 from every grid.
                    getTable(t).RowCount = 8;
                    getTable(t).ColumnCount = 8;
                }

                for (int z = 0; z < 8; z++)
                {
                    // Columns 8 and 9 are hidden in every row; their labels are hidden once, while
                    // handling row 0.
                    for (int s = 8; s < 10; s++)
                    {
                        button = getButton(z, s);
                        if (button != null)
                            button.Visible = false;

                        if (z == 0)
                        {
                            label = getColLabel(s);
                            if (label != null)
                                label.Visible = false;
                        }
                    }
                }

                // Rows 6 and 7 become visible again in columns 0 to 7. Their grid row headers are
                // set again, because an earlier switch to six rows removes those rows, and the
                // rows added back have no header text.
                for (int z = 6; z < 8; z++)
                {
                    for (int s = 0; s < 8; s++)
                    {
                        button = getButton(z, s);
                        if (button != null)
                            button.Visible = true;
                    }

                    for (int t = 0; t < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; t++)
                    {
                        c = getTable(t).Rows[z].HeaderCell;
                        c.Value = "Z " + z;
                    }

                    label = getRowLabel(z);
                    if (label != null)
                        label.Visible = true;
                }
            }
            else
            {
                for (int t = 0; t < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; t++)
                {
                    // Each grid gets rows 0 to 5 and columns 0 to 9.
                    getTable(t).RowCount = 6;
                    getTable(t).ColumnCount = 10;
                }

                for (int z = 0; z < 6; z++)
                {
                    for (int s = 8; s < 10; s++)
                    {
                        button = getButton(z, s);
                        if (button != null)
                            button.Visible = true;

                        if (z == 0)
                        {
                            label = getColLabel(s);
                            if (label != null)
                                label.Visible = true;

                            for (int t = 0; t < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; t++)
                            {
                                // New columns 8 and 9 get the headers "S 8" and "S 9" and the
                                // width of column 0, set once per grid while handling row 0.
                                c = getTable(t).Columns[s].HeaderCell;
                                c.Value = "S " + s;
                                getTable(t).Columns[s].Width = getTable(t).Columns[0].Width;
                            }
                        }
                    }
                }

                // Rows 6 and 7 are hidden completely, including columns 8 and 9, where getButton
                // returns null.
                for (int z = 6; z < 8; z++)
                {
                    for (int s = 0; s < 10; s++)
                    {
                        button = getButton(z, s);
                        if (button != null)
                            button.Visible = false;
                    }

                    label = getRowLabel(z);
                    if (label != null)
                        label.Visible = false;
                }
            }

            // The active layer is drawn again so the panel matches the new grid size. Its own
            // array is used, because readKeycodeTable gets here with another layer's array.
            if (iActiveTab < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
                fillTableAndPanelWithData(iActiveTab, keycodeArray.getKeycodeArray(iActiveTab));
        }

        /// <summary>
        /// An out-of-range index returns without touching the device. The layout decides the
        /// dimensions sent: 6 rows by 10 columns, or 8 by 8. The progress bar starts at 0 and is
        /// set full at the end whether or not programming worked.
        /// </summary>
        private void programKeycodeTable(int index, byte[,,] arr)
        {
            bool prog;
            int h, w;

            if (index < 0 || index >= KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
                return;

            if (bool_keypad_size_6x10)
            {
                h = 6;
                w = 10;
            }
            else
            {
                h = 8;
                w = 8;
            }

            progressBar1.Value = 0;
            prog = usbpmc.programKeypadTable(index, arr, h, w, bool_keypad_size_6x10);
            if (prog)
            {
                addListData("Programming keypad table on PMC was successful!");
            }
            else
            {
                addListData("Error while programming keypad table on PMC!");
            }

            progressBar1.Value = progressBar1.Maximum;
        }

        /// <summary>
        /// Values above Maximum are capped: with Maximum 100, a value of 130 shows as 100.
        /// </summary>
        public void updateProgressBar(int value)
        {
            if (value > progressBar1.Maximum) value = progressBar1.Maximum;
            progressBar1.Value = value;
        }

        /// <summary>
        /// Reads one layer from the device into arr. On success, the device's layout replaces the
        /// current one and the size combo follows it. arr is passed by ref, so the array usbpmc
        /// leaves in it is the one drawn at the end into this layer's grid and the panel. That
        /// drawing happens even when the read fails.
        /// </summary>
        private void readKeycodeTable(int index, byte[,,] arr)
        {
            // Starts from the current layout so b6x10 has a value when it is passed by ref.
            bool b6x10 = this.bool_keypad_size_6x10;


            if (index < 0 || index >= KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
                return;

            progressBar1.Value = 0;

            bool isRead = usbpmc.readKeypadTable(index, ref arr, ref b6x10);
            if (isRead)
            {
                bool_keypad_size_6x10 = b6x10;
                // setKeypadSize redraws the active layer first; the fill at the end then draws
                // this layer over the panel.
                setKeypadSize(bool_keypad_size_6x10);

                if (bool_keypad_size_6x10)
                    cb_keypad_size.SelectedIndex = 1;
                else
                    cb_keypad_size.SelectedIndex = 0;

                addListData("Reading keypad table from PMC was successful!");
            }
            else
            {
                addListData("Error while Reading keypad table from PMC!");
            }

            progressBar1.Value = progressBar1.Maximum;
            fillTableAndPanelWithData(index, arr);

        }

        /// <summary>
        /// Cancelling the dialog leaves everything unchanged. Once the file is read into pmc_config
        /// and keypad_tables, each layer's array is filled from keypad_tables and drawn in its
        /// grid. The panel then shows the active layer, or layer 0 when a non-layer tab is active.
        /// </summary>
        private void ReadConfigKpLayerXMLFile()
        {
            int i = 0;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                var result = dlg.ShowDialog();
                if (result != DialogResult.OK)
                    return;

                xml_file_rw.readPMCXMLFile(dlg.FileName, ref pmc_config, ref keypad_tables);
            }

            // The file decides the layout flag and the size combo; this method does not call
            // setKeypadSize itself.
            bool_keypad_size_6x10 = pmc_config.keypad.keypad_size_6x10;

            if (bool_keypad_size_6x10)
                cb_keypad_size.SelectedIndex = 1;
            else
                cb_keypad_size.SelectedIndex = 0;

            for (i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
            {
                keycode_panel_array = keycodeArray.getKeycodeArray(i);
                // getTable receives the layer's array by ref, together with the layout flag.
                keypad_tables.getTable(i, ref keycode_panel_array, bool_keypad_size_6x10);
                fillTableWithData(i, keycode_panel_array);
            }

            if (iActiveTab >= 0 && iActiveTab < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
                {
                    keycode_panel_array = keycodeArray.getKeycodeArray(iActiveTab);
                }
                else
                {
                    keycode_panel_array = keycodeArray.getKeycodeArray(0);
                }
            fillButtonPanelWithData(keycode_panel_array);

            // Sets the size combo again and fills the remaining settings controls from the loaded
            // configuration.
            fillFormWithConfigData(pmc_config);
        }

        /// <summary>
        /// Rebuilds keypad_tables from every layer in keycodeArray using the current layout, stores
        /// the layout in pmc_config and writes both to the chosen file. Cancel returns before
        /// anything is changed.
        /// </summary>
        private void SaveConfigKpLayerXMLFile()
        {
            int i = 0;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                var result = dlg.ShowDialog();
                if (result != DialogResult.OK)
                    return;

                // keypad_tables is emptied first, so this save starts from an empty collection and
                // holds only the layers added below.
                keypad_tables.removeAll();

                pmc_config.keypad.keypad_size_6x10 = bool_keypad_size_6x10;
           
                for (i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
                {
                    keycode_panel_array = keycodeArray.getKeycodeArray(i);
                    keypad_tables.addTable(i, keycode_panel_array, bool_keypad_size_6x10);
                }

                xml_file_rw.createPMCXMLFile(dlg.FileName, pmc_config, keypad_tables);
            }


        }



        private void tsbLoadFile_Click(object sender, EventArgs e)
        {
            ReadConfigKpLayerXMLFile();
        }
        
        private void tsbSaveFile_Click(object sender, EventArgs e)
        {
            SaveConfigKpLayerXMLFile();
        }

        private void tsbReadCurrLayerFromPMC_Click(object sender, EventArgs e)
        {
            // Reads into whatever array keycode_panel_array refers to at this moment, under the
            // active tab's index.
            readKeycodeTable(iActiveTab, keycode_panel_array);
        }

        private void tsbWriteCurrLayerToPMC_Click(object sender, EventArgs e)
        {
            programKeycodeTable(iActiveTab, keycode_panel_array);
        }

        /// <summary>
        /// Reads each layer into its own array in turn. Each read repaints the panel with that
        /// layer, so the panel is set back to the active layer at the end.
        /// </summary>
        private void tsbReadAllLayersFromPMC_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
            {
                keycode_panel_array = keycodeArray.getKeycodeArray(i);
                readKeycodeTable(i, keycode_panel_array);
            }

            if (iActiveTab >= 0 && iActiveTab < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
            {
                keycode_panel_array = keycodeArray.getKeycodeArray(iActiveTab);
                fillButtonPanelWithData(keycode_panel_array);
            }
        }

        /// <summary>
        /// Programs the layers in order, and each one reports its own result line; a failed layer
        /// does not stop the ones after it.
        /// </summary>
        private void tsbWriteAllLayersToPMC_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS; i++)
            {
                keycode_panel_array = keycodeArray.getKeycodeArray(i);
                programKeycodeTable(i, keycode_panel_array);
            }

        }

        private void tsbReadCfg_Click(object sender, EventArgs e)
        {
            // The device's settings are read into pmc_config, and the controls then show them.
            usbpmc.getCompleteConfig(pmc_config);
            fillFormWithConfigData(pmc_config);
        }

        private void tsbWriteCfg_Click(object sender, EventArgs e)
        {
            // Sends pmc_config as it stands, carrying the values the settings handlers have
            // already written into it.
            usbpmc.setCompleteConfig(pmc_config);
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // prev_tab lets a reselection of the same layer skip the redraw.
            int prev_tab = iActiveTab;

            iActiveTab = ((TabControl)sender).SelectedIndex;

            // The configuration tab is not a keypad layer, so it leaves the panel alone.
            if (prev_tab != iActiveTab && iActiveTab < KeycodeArray.NUMBER_OF_KEYPAD_LAYERS)
            {
                keycode_panel_array = keycodeArray.getKeycodeArray(iActiveTab);
                fillTableAndPanelWithData(iActiveTab, keycode_panel_array);
            }
        }
        private void monport_event(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The sender picks the setting: each branch updates pmc_config and then sends it with its
        /// own selector number to setPMCConfig. For the table, delay and rate combos, nothing is
        /// sent unless the pmc_config setter returns true.
        /// </summary>
        private void keypad_event(object sender, EventArgs e)
        {
            if(sender.Equals(cb_keypad_size))
            {
                // Index 0 selects 8x8 and any other index selects 6x10; the layout is applied on
                // screen before the device is told.
                if (((ComboBox)sender).SelectedIndex == 0)
                {
                    bool_keypad_size_6x10 = false;
                }
                else
                {
                    bool_keypad_size_6x10 = true;
                }
                pmc_config.keypad.keypad_size_6x10 = bool_keypad_size_6x10;
                setKeypadSize(bool_keypad_size_6x10);
                usbpmc.setPMCConfig(pmc_config, 16, 0);
            }
            else if (sender.Equals(cb_keypad_table))
            {
                if(pmc_config.keypad.set_keypad_table(((ComboBox)sender).SelectedIndex))
                {
                    usbpmc.setPMCConfig(pmc_config, 17, 0); 
                }
                
            }
            else if (sender.Equals(cb_keypad_delay))
            {
                if(pmc_config.keypad.set_keypad_delay((String)((ComboBox)sender).SelectedItem))
                {
                    usbpmc.setPMCConfig(pmc_config, 19, 0);
                }
                
            }
            else if (sender.Equals(cb_keypad_rate))
            {
                if(pmc_config.keypad.set_keypad_rate((String)((ComboBox)sender).SelectedItem))
                {
                    usbpmc.setPMCConfig(pmc_config, 20, 0);
                }
                
            }
            else if (sender.Equals(checkBox_keypad_asciiout))
            {
                pmc_config.keypad.keypad_asciiout = checkBox_keypad_asciiout.Checked;
                usbpmc.setPMCConfig(pmc_config, 18, 0);
            }
        }

        /// <summary>
        /// The mode checkbox is matched directly; any other sender is treated as an LED checkbox.
        /// </summary>
        private void gpo_event(object sender, EventArgs e)
        {
            if (sender.Equals(checkBox_gpo_mode))
            {
                pmc_config.gpo.gpo_mode_on = checkBox_gpo_mode.Checked;
                usbpmc.setPMCConfig(pmc_config, 64, 0);
            }
            else
            {
                string str =((CheckBox)sender).Name;
                // The LED number is the text after "_led", so checkBox_led3 gives 3. led[] is
                // indexed before bit 15 is used to carry the new state, so checking sends 0x8003
                // and unchecking sends 3.
                UInt16 iLED = Convert.ToUInt16(str.Substring(str.IndexOf("_led") + 4));
                if (((CheckBox)sender).Checked)
                {
                    pmc_config.gpo.led[iLED].active = true;
                    iLED = (UInt16)(iLED | 0x8000);
                }
                else
                {
                    pmc_config.gpo.led[iLED].active = false;
                    iLED = (UInt16)(iLED & 0x7FFF);
                }

                usbpmc.setPMCConfig(pmc_config, 80, iLED);
            }
        }

        /// <summary>
        /// Copies config into the controls: the size combo, the other keypad controls, the mode
        /// checkbox, the six LED checkboxes for led[0] to led[5], and the version string.
        /// </summary>
        private void fillFormWithConfigData(PMCConfig config)
        {
            if (config.keypad.keypad_size_6x10)
                cb_keypad_size.SelectedIndex = 1;
            else
                cb_keypad_size.SelectedIndex = 0;


            // The stored values are taken as combo indexes. An index out of range throws
            // ArgumentOutOfRangeException.
            cb_keypad_table.SelectedIndex = config.keypad.keypad_table;
            cb_keypad_delay.SelectedIndex = config.keypad.keypad_delay;
            cb_keypad_rate.SelectedIndex = config.keypad.keypad_rate;
            checkBox_keypad_asciiout.Checked = config.keypad.keypad_asciiout;

            checkBox_gpo_mode.Checked = config.gpo.gpo_mode_on;

            checkBox_led0.Checked = config.gpo.led[0].active;
            checkBox_led1.Checked = config.gpo.led[1].active;
            checkBox_led2.Checked = config.gpo.led[2].active;
            checkBox_led3.Checked = config.gpo.led[3].active;
            checkBox_led4.Checked = config.gpo.led[4].active;
            checkBox_led5.Checked = config.gpo.led[5].active;

            tbVersion.Text = config.strPMCVersion;
        }

        /// <summary>
        /// Replays each settings handler with its own control as sender, so every value shown on
        /// the form is written into pmc_config and sent to the device. That makes up to twelve
        /// setPMCConfig calls, one per control.
        /// </summary>
        private void fillConfigWithFormData(ref PMCConfig config)
        {
            keypad_event(cb_keypad_size, EventArgs.Empty);
            keypad_event(cb_keypad_table, EventArgs.Empty);
            keypad_event(cb_keypad_delay, EventArgs.Empty);
            keypad_event(cb_keypad_rate, EventArgs.Empty);
            keypad_event(checkBox_keypad_asciiout, EventArgs.Empty);

            gpo_event(checkBox_gpo_mode, EventArgs.Empty);

            gpo_event(checkBox_led0, EventArgs.Empty);
            gpo_event(checkBox_led1, EventArgs.Empty);
            gpo_event(checkBox_led2, EventArgs.Empty);
            gpo_event(checkBox_led3, EventArgs.Empty);
            gpo_event(checkBox_led4, EventArgs.Empty);
            gpo_event(checkBox_led5, EventArgs.Empty);
        }

        /// <summary>
        /// Appends 32 rate strings for indexes 0 to 31 without clearing the list, so each call adds
        /// 32 more. With bSet true, the entry that matches config's current rate is selected.
        /// </summary>
        private void fillKeypadRateComboBoxWithData(PMCConfig config, bool bSet)
        {

            for (int i = 0; i < 32 ; i++)
            {
                cb_keypad_rate.Items.Add(PMCConfig.cfg_keypad.get_keypad_rate_str(i));
             }

            if (bSet)
                cb_keypad_rate.SelectedItem = config.keypad.get_keypad_rate_str();
         }

        private void bSettingsResetConfig_Click(object sender, EventArgs e)
        {
            // 255 means no button matched; any sender other than the five below sends nothing. The
            // three settings buttons use bank 16 and the two reset-config buttons use bank 17.
            byte cmd = 255;
            byte bank = 0;

            if (sender.Equals(bSaveSettings))
            {
                cmd =  96;
                bank = 16;
            }
            else if (sender.Equals(bLoadSettings))
            {
                cmd =  97;
                bank = 16;
            }
            else if (sender.Equals(bResetSettings))
            {
                cmd =  99;
                bank = 16;
            }

            else if (sender.Equals(bSaveResetconfig))
            {
                cmd = 96;
                bank = 17;
            }
            else if (sender.Equals(bResetResetconfig))
            {
                cmd = 99;
                bank = 17;
            }


            if (cmd != 255)
            {
                usbpmc.send_cmd(cmd, bank, 0);
            }
        }

        private void bCopyLayer_Click(object sender, EventArgs e)
        {
            // Both combos give layer indexes. Equal values, including both being unselected at -1,
            // stop with a warning before anything is sent.
            int i_src = cb_src_layer.SelectedIndex;
            int i_trgt = cb_trgt_layer.SelectedIndex;
            if (i_src == i_trgt)
            {
                MessageBox.Show(this, "Target and source are equal. Choose another source or target layer.", "Attention!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

                // Only after the device reports success is the target layer read back, its tab
                // selected and iActiveTab set, so the screen shows the copied layer as the device
                // now holds it.
                if (usbpmc.save_load_reset_table_cmd(102, i_trgt, i_src))
                {
                    keycode_panel_array = keycodeArray.getKeycodeArray(i_trgt);
                    readKeycodeTable(i_trgt,keycode_panel_array);
                    tabControl1.SelectTab(i_trgt);
                    iActiveTab = i_trgt;
                }
            
        }

    }
}
