/*
 * Saves a PMC configuration and its keypad key tables to an XML file and loads them back into the
 * same objects. createPMCXMLFile builds a root element with a config element (monitor port,
 * keypad, keyboard, mode and GPO groups) and a keypad element holding one keypad_table element per
 * stored table, with each key as a key element carrying row and column attributes. readPMCXMLFile
 * walks the same layout in reverse. It fills the config first, because that config's
 * keypad_size_6x10 flag sets the column count used to turn row and column back into a flat key
 * index. The static name fields are shared by both directions, so changing one changes both the
 * writer and the reader.
 */
using System;
using System.Xml;

namespace GenericHid
{
    /// <summary>
    /// Holds no instance state: every method works only on the document, nodes and objects passed
    /// to it, so one instance can be reused for any number of reads and writes.
    /// </summary>
    class XMLFileRW
    {
        /// <summary>
        /// Used only when writing; readPMCXMLFile takes whatever the document element is without
        /// checking its name.
        /// </summary>
        private static string strRootElmName = "PMC";

        private static string strConfigElmName = "config";

        private static string strConfigMonportElmName = "cfg_monport";
        private static string strConfigMonportBaudElmName = "monport_baud";
        private static string strConfigMonportEchoElmName = "monport_echo";
        private static string strConfigMonportParityElmName = "monport_parity";
        private static string strConfigMonportStopbitsElmName = "monport_stopbits";

        private static string strConfigKeypadElmName = "cfg_keypad";
        private static string strConfigKeypadSizeElmName = "keypad_size";
        /// <summary>
        /// Same text as strKeypadTableElmName, but it is looked up only under cfg_keypad, where it
        /// holds the selected table number rather than a whole table.
        /// </summary>
        private static string strConfigKeypadTableElmName = "keypad_table";
        private static string strConfigKeypadASCIIOutElmName = "keypad_asciiout";
        private static string strConfigKeypadDelayElmName = "keypad_delay";
        private static string strConfigKeypadRateElmName = "keypad_rate";

        private static string strConfigKeyboardElmName = "cfg_keyboard";
        private static string strConfigKeyboardASCIIOutElmName = "keyboard_asciiout";

        private static string strConfigModeElmName = "cfg_mode";
        private static string strConfigModeSilentElmName = "mode_silent";

        private static string strConfigGPOElmName = "cfg_gpo";
        private static string strConfigGPOModeElmName = "gpo_mode";
        private static string strConfigGPOLedElmName = "gpo_led";
        private static string strConfigGPOLedNrAttName = "led_nr";
        private static string strConfigGPOLedActiveAttName = "led_active";
        private static string strConfigGPOLedVal1ElmName = "led_val_1";
        private static string strConfigGPOLedVal2ElmName = "led_val_2";

        private static string strKeypadElmName = "keypad";
        private static string strKeypadTableElmName = "keypad_table";
        /// <summary>
        /// table_nr identifies a table, while row and column locate a key inside it; both are
        /// parsed as 16-bit integers when read.
        /// </summary>
        private static string strKeypadTableNrAttName = "table_nr";
        private static string strKeypadTableKeyElmName = "key";
        private static string strKeypadTableKeyRowAttName = "row";
        private static string strKeypadTableKeyColAttName = "column";

        public XMLFileRW()
        {
        }

        /// <summary>
        /// The caller's config and tables are filled in place. A missing group or item element
        /// makes SelectSingleNode return null, so the next access throws NullReferenceException and
        /// leaves the objects partly updated.
        /// </summary>
        public void readPMCXMLFile(string path, ref PMCConfig config, ref KeypadTables tables)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // while it loads.
            doc.XmlResolver = null;
            doc.Load(path);

            XmlNode root = doc.DocumentElement;

            XmlNode node_config = root.SelectSingleNode(strConfigElmName);
            readConfig(node_config, ref config);

            XmlNode node_keypad = root.SelectSingleNode(strKeypadElmName);
            // Must run after readConfig, because it reads keypad_size_6x10 from the config that
            // call has just filled.
            readKeypadTables(node_keypad, ref tables, config.keypad.keypad_size_6x10);
        }

        /// <summary>
        /// Reads every item of the five groups, and each one must be present. Booleans go through
        /// Convert.ToBoolean, which accepts the "True"/"False" text that addConfig writes with
        /// Convert.ToString. Numbers go through Convert.ToUInt16, which throws on non-numeric text
        /// or values above 65535. Baud, parity, stop bits, delay and rate are passed on as raw text
        /// for the config's own setters to parse.
        /// </summary>
        private void readConfig(XmlNode cfg_node, ref PMCConfig config)
        {
            XmlNode node_cfg_item;

            XmlNode node_cfg_monport = cfg_node.SelectSingleNode(strConfigMonportElmName);

            node_cfg_item = node_cfg_monport.SelectSingleNode(strConfigMonportBaudElmName);
            config.monport.set_monport_baud(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_monport.SelectSingleNode(strConfigMonportEchoElmName);
            config.monport.monport_echo_on = Convert.ToBoolean(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_monport.SelectSingleNode(strConfigMonportParityElmName);
            config.monport.set_monport_parity(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_monport.SelectSingleNode(strConfigMonportStopbitsElmName);
            config.monport.set_monport_stopbits(node_cfg_item.InnerText);

            XmlNode node_cfg_keypad = cfg_node.SelectSingleNode(strConfigKeypadElmName);

            node_cfg_item = node_cfg_keypad.SelectSingleNode(strConfigKeypadSizeElmName);
            config.keypad.keypad_size_6x10 = Convert.ToBoolean(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_keypad.SelectSingleNode(strConfigKeypadTableElmName);
            config.keypad.keypad_table = Convert.ToUInt16(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_keypad.SelectSingleNode(strConfigKeypadASCIIOutElmName);
            config.keypad.keypad_asciiout = Convert.ToBoolean(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_keypad.SelectSingleNode(strConfigKeypadDelayElmName);
            config.keypad.set_keypad_delay(node_cfg_item.InnerText);

            node_cfg_item = node_cfg_keypad.SelectSingleNode(strConfigKeypadRateElmName);
            config.keypad.set_keypad_rate(node_cfg_item.InnerText);

            XmlNode node_cfg_keyboard = cfg_node.SelectSingleNode(strConfigKeyboardElmName);

            node_cfg_item = node_cfg_keyboard.SelectSingleNode(strConfigKeyboardASCIIOutElmName);
            config.keyboard.keyboard_asciiout = Convert.ToBoolean(node_cfg_item.InnerText);

            XmlNode node_cfg_mode = cfg_node.SelectSingleNode(strConfigModeElmName);

            node_cfg_item = node_cfg_mode.SelectSingleNode(strConfigModeSilentElmName);
            config.mode.mode_silent = Convert.ToUInt16(node_cfg_item.InnerText);

            XmlNode node_cfg_gpo = cfg_node.SelectSingleNode(strConfigGPOElmName);

            node_cfg_item = node_cfg_gpo.SelectSingleNode(strConfigGPOModeElmName);
            config.gpo.gpo_mode_on = Convert.ToBoolean(node_cfg_item.InnerText);

            // Only LEDs that appear in the file are updated; the others keep their current values.
            foreach (XmlNode xmlLedNode in node_cfg_gpo.SelectNodes(strConfigGPOLedElmName))
            {
                // The nr attribute is used directly as the array index, so it must lie within
                // config.gpo.led or the next line throws.
                int led_nr = Convert.ToInt16(xmlLedNode.Attributes[strConfigGPOLedNrAttName].InnerText);
                config.gpo.led[led_nr].nr = led_nr;
                config.gpo.led[led_nr].active = Convert.ToBoolean(xmlLedNode.Attributes[strConfigGPOLedActiveAttName].InnerText);
            }

        }

        private void readKeypadTables(XmlNode kp_node, ref KeypadTables tables, bool size_6x10)
        {
            int cols;
            
            // Must agree with the layout chosen in addKeypadTables, or keys would land at the
            // wrong indices.
            if (size_6x10)
                cols = 10;
            else
                cols = 8;
            
            int row;
            int col;
            string temp_str;
            short[] kp_values;
            
            foreach (XmlNode xmlTableNode in kp_node.ChildNodes)
            {
                // Each table starts from a new zeroed array, so any key absent from the file reads
                // back as 0.
                kp_values = new short[KeypadTables.KeypadTable.KEYPAD_SIZE];

                // Read the key table number.
                int kp_table_nr = Convert.ToInt16(xmlTableNode.Attributes[strKeypadTableNrAttName].InnerText);

                // Remove existing default HID tables...
                tables.removeTable(kp_table_nr);

                // Every child of a table node is treated as a key and must carry row and column
                // attributes.
                foreach (XmlNode xmlKeyNode in xmlTableNode.ChildNodes)
                {
                    row = Convert.ToInt16(xmlKeyNode.Attributes[strKeypadTableKeyRowAttName].InnerText);
                    col = Convert.ToInt16(xmlKeyNode.Attributes[strKeypadTableKeyColAttName].InnerText);

                    // Row-major flat index. For a 6x10 pad, row 2 column 3 gives 2*10+3 = 23. For
                    // an 8x8 pad, the same key gives 2*8+3 = 19.
                    int kp_index = (row * cols) + col;

                    // Keeps the text after the first 'x' and parses it as base 16, so "0x1A"
                    // becomes "1A" and then 26. Without an 'x', IndexOf returns -1 and the whole
                    // text is parsed. Four hex digits fit into the short, so "FFFF" becomes -1;
                    // longer values throw OverflowException.
                    temp_str = xmlKeyNode.InnerText.Substring(xmlKeyNode.InnerText.IndexOf('x') + 1);
                    kp_values[kp_index] = Convert.ToInt16(temp_str, 16);
                }

                // Adding after the removeTable above means the table from the file replaces any
                // table that already has this number.
                tables.addTable(kp_table_nr, kp_values);
            }
        }

        /// <summary>
        /// Builds the whole document in memory and writes it only at the end, so an exception while
        /// building leaves any existing file at the path untouched. Save overwrites that file.
        /// </summary>
        public void createPMCXMLFile(string path, PMCConfig config, KeypadTables tables)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode rootNode = doc.CreateElement(strRootElmName);
            doc.AppendChild(rootNode);

            // Config comes before the keypad element, and the reader finds each one by name.
            addConfig(rootNode, doc, config);

            addKeypadTables(rootNode, doc, tables, config.keypad.keypad_size_6x10);

            doc.Save(path);
        }

        /// <summary>
        /// Writes the same groups and items that readConfig reads. Values become text through
        /// Convert.ToString or the config's own *_str getters, whose output must be accepted by the
        /// matching set_ methods for a file to load again.
        /// </summary>
        private void addConfig(XmlNode root, XmlDocument doc, PMCConfig config)
        {

            XmlNode xmlNodeConfig = doc.CreateElement(strConfigElmName);
            root.AppendChild(xmlNodeConfig);

            // MONPORT
            XmlNode xmlNodeCfgMonport = doc.CreateElement(strConfigMonportElmName);
            xmlNodeConfig.AppendChild(xmlNodeCfgMonport);

            XmlNode xmlNodeCfgItem = doc.CreateElement(strConfigMonportBaudElmName);
            xmlNodeCfgItem.InnerText = config.monport.get_monport_baud_str();
            xmlNodeCfgMonport.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigMonportEchoElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.monport.monport_echo_on);
            xmlNodeCfgMonport.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigMonportParityElmName);
            xmlNodeCfgItem.InnerText = config.monport.get_monport_parity_str();
            xmlNodeCfgMonport.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigMonportStopbitsElmName);
            xmlNodeCfgItem.InnerText = config.monport.get_monport_stopbits_str();
            xmlNodeCfgMonport.AppendChild(xmlNodeCfgItem);

            // KEYPAD
            XmlNode xmlNodeCfgKeypad = doc.CreateElement(strConfigKeypadElmName);
            xmlNodeConfig.AppendChild(xmlNodeCfgKeypad);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeypadSizeElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.keypad.keypad_size_6x10);
            xmlNodeCfgKeypad.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeypadTableElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.keypad.keypad_table);
            xmlNodeCfgKeypad.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeypadASCIIOutElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.keypad.keypad_asciiout);
            xmlNodeCfgKeypad.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeypadDelayElmName);
            xmlNodeCfgItem.InnerText = config.keypad.get_keypad_delay_str();
            xmlNodeCfgKeypad.AppendChild(xmlNodeCfgItem);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeypadRateElmName);
            xmlNodeCfgItem.InnerText = config.keypad.get_keypad_rate_str();
            xmlNodeCfgKeypad.AppendChild(xmlNodeCfgItem);

            // KEYBOARD
            XmlNode xmlNodeCfgKeyboard = doc.CreateElement(strConfigKeyboardElmName);
            xmlNodeConfig.AppendChild(xmlNodeCfgKeyboard);

            xmlNodeCfgItem = doc.CreateElement(strConfigKeyboardASCIIOutElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.keyboard.keyboard_asciiout);
            xmlNodeCfgKeyboard.AppendChild(xmlNodeCfgItem);

            // MODE
            XmlNode xmlNodeCfgMode = doc.CreateElement(strConfigModeElmName);
            xmlNodeConfig.AppendChild(xmlNodeCfgMode);

            xmlNodeCfgItem = doc.CreateElement(strConfigModeSilentElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.mode.mode_silent);
            xmlNodeCfgMode.AppendChild(xmlNodeCfgItem);

            // GPO
            XmlNode xmlNodeCfgGPO = doc.CreateElement(strConfigGPOElmName);
            xmlNodeConfig.AppendChild(xmlNodeCfgGPO);

            xmlNodeCfgItem = doc.CreateElement(strConfigGPOModeElmName);
            xmlNodeCfgItem.InnerText = Convert.ToString(config.gpo.gpo_mode_on);
            xmlNodeCfgGPO.AppendChild(xmlNodeCfgItem);

            // Writes all NUMBER_OF_LEDS entries with their stored nr. readConfig uses that nr as
            // the array index, so each nr must be a valid index for the file to load back.
            for (int i = 0; i < PMCConfig.cfg_gpo.NUMBER_OF_LEDS; i++)
            {
                xmlNodeCfgItem = doc.CreateElement(strConfigGPOLedElmName);
                xmlNodeCfgGPO.AppendChild(xmlNodeCfgItem);

                 XmlAttribute att = doc.CreateAttribute(strConfigGPOLedNrAttName);
                att.InnerText = Convert.ToString(config.gpo.led[i].nr);
                xmlNodeCfgItem.Attributes.Append(att);

                att = doc.CreateAttribute(strConfigGPOLedActiveAttName);
                att.InnerText = Convert.ToString(config.gpo.led[i].active);
                xmlNodeCfgItem.Attributes.Append(att);
            }
        }

        /// <summary>
        /// Writes every key position of every table that exists, whether or not the value is zero,
        /// so a reloaded table has every slot set from the file.
        /// </summary>
        private void addKeypadTables(XmlNode root, XmlDocument doc, KeypadTables tables, bool size_6x10)
        {
            XmlNode xmlNodeKeypad, xmlNodeKeypadTable, node;
            XmlAttribute att;
            KeypadTables.KeypadTable table;
            int rows, cols;

            // These dimensions must match cols in readKeypadTables: 6 rows of 10, or 8 rows of
            // 8, which is 60 or 64 keys.
            if (size_6x10)
            {
                rows = 6;
                cols = 10;
            }
            else
            {
                rows = 8;
                cols = 8;
            }

            // KEYPAD
            xmlNodeKeypad = doc.CreateElement(strKeypadElmName);
            root.AppendChild(xmlNodeKeypad);

            int kp_index;
            // getTable is called for each position up to this count, and positions that return
            // null are skipped instead of producing an empty table element.
            int tables_to_save = tables.getNumberOfTables();
            
            for (int i = 0; i < tables_to_save; i++)
            {
                table = tables.getTable(i);

                if (table != null)
                {
                    xmlNodeKeypadTable = doc.CreateElement(strKeypadTableElmName);
                    xmlNodeKeypad.AppendChild(xmlNodeKeypadTable);
                    
                    att = doc.CreateAttribute(strKeypadTableNrAttName);
                    // Writes the table's own table_index rather than the loop position i, and
                    // readKeypadTables uses this number for removeTable and addTable.
                    att.InnerText = Convert.ToString(table.table_index);
                    xmlNodeKeypadTable.Attributes.Append(att);

                    for (int row = 0; row < rows; row++)
                    {
                        for (int col = 0; col < cols; col++)
                        {
                            // Same row-major formula as readKeypadTables, so a key written at row
                            // 1 column 4 of a 6x10 pad comes from index 14 and goes back to index
                            // 14.
                            kp_index = (cols * row) + col;
                            
                            node = doc.CreateElement(strKeypadTableKeyElmName);
                            // The reader parses the text after the first 'x' as hex, so
                            // getValue_str must produce text in that form for the table to load
                            // back.
                            node.InnerText = table.getValue_str(kp_index);
                            xmlNodeKeypadTable.AppendChild(node);

                            att = doc.CreateAttribute(strKeypadTableKeyRowAttName);
                            att.InnerText = Convert.ToString(row);
                            node.Attributes.Append(att);

                            att = doc.CreateAttribute(strKeypadTableKeyColAttName);
                            att.InnerText = Convert.ToString(col);
                            node.Attributes.Append(att);
                        }
                    }
                    
                }
            }
        }
    }


}
