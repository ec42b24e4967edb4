/*
 * The USB-PMC's report protocol.
 *
 * Each command is one output report, answered by one input report; both are
 * USBHIDCommunication.REPORT_LENGTH (65) bytes:
 *   output report: [0] report ID 0, [1] command, [2] argument, [3] value low byte,
 *                  [4] value high byte, [5..64] data
 *   input report:  [0] report ID 0, [1] the command, [2] status (0 done, 1 refused),
 *                  [3] value low byte, [4] value high byte, [5..64] data
 *
 * Commands:
 *   1    read the version: the data holds its text in ASCII, ending with a 0 byte.
 *   2    read the error list: value = number of entries; the data holds 4 bytes per entry
 *        (command, argument, value low byte, value high byte), oldest first.
 *   16   keypad size (0 8x8, 1 6x10)    \
 *   17   keypad table (0-6)              |  argument 0 writes value; argument 1 reads the
 *   18   ASCII out (0 off, 1 on)         |  setting into the answer's value.
 *   19   keypad delay (0-3: 250-1000 ms) |
 *   20   keypad rate (0-31)              |
 *   64   GPO mode (0 off, 1 on)         /
 *   80   output (LED): value = output number (0-5), bit 15 set for on. Argument 0 switches
 *        it; argument 1 reads it: the answer's value is the number, bit 15 set when on.
 *   32   write part of a layer: argument = layer (0-3), value = rows + columns * 256
 *        (8x8 or 6x10), data [0] = first key, [1] = number of keys (at most 16),
 *        [2..] = two bytes per key (key code, second key code), row by row.
 *   33   read part of a layer: argument = layer, data [0] = first key, [1] = number of
 *        keys; the answer is laid out as command 32, with the layer's own size.
 *   96   save the settings into a bank: argument = bank, 16 settings, 17 reset config.
 *   97   load the settings from a bank.
 *   99   reset a bank: 16 loads the reset config into the settings, 17 sets the reset
 *        config back to the factory settings.
 *   102  copy a layer: argument = target layer, value = source layer.
 *   103  update: the device starts its firmware update.
 * The settings are the ones of commands 16 to 20, 64 and 80. An unknown command or a value
 * out of range is refused, and the device adds it to its error list.
 */
using System;
using System.Text;

namespace GenericHid
{
    /// <summary>
    /// Speaks the USB-PMC's protocol through USBHIDCommunication. Each method returns false and
    /// logs a line when no device is found or the device refuses.
    /// </summary>
    class USBPMCProtocol
    {
        private const int KEYS_PER_REPORT = 16;
        private static byte[] config_commands = { 16, 17, 18, 19, 20, 64 };

        private FrmMain frmMain;
        private USBHIDCommunication usbhid_communication;

        public USBPMCProtocol(FrmMain frmMain, USBHIDCommunication usbhid_communication)
        {
            this.frmMain = frmMain;
            this.usbhid_communication = usbhid_communication;
        }

        /// <summary>
        /// Sends one command and reads the answer into answer.
        /// </summary>
        private bool transfer(byte cmd, byte arg, UInt16 value, byte[] data, byte[] answer)
        {
            byte[] report = new byte[USBHIDCommunication.REPORT_LENGTH];

            report[1] = cmd;
            report[2] = arg;
            report[3] = (byte)(value & 0xff);
            report[4] = (byte)(value >> 8);
            if (data != null)
                Array.Copy(data, 0, report, 5, data.Length);

            if (!usbhid_communication.ExchangeReports(report, answer))
            {
                frmMain.addListData("Command " + cmd + ": no answer from the USB-PMC.");
                return false;
            }
            if (answer[1] != cmd || answer[2] != 0)
            {
                frmMain.addListData("Command " + cmd + " was refused by the USB-PMC.");
                return false;
            }
            return true;
        }

        private static UInt16 answerValue(byte[] answer)
        {
            return (UInt16)(answer[3] | (answer[4] << 8));
        }

        public bool send_cmd(byte cmd, byte arg, UInt16 value)
        {
            if (!transfer(cmd, arg, value, null, new byte[USBHIDCommunication.REPORT_LENGTH]))
                return false;
            frmMain.addListData("Command " + cmd + " (" + arg + ") done.");
            return true;
        }

        /// <summary>
        /// Writes the setting that cmd names, read from config. For 80 (an output) value carries
        /// the output number, with bit 15 set for on.
        /// </summary>
        public bool setPMCConfig(PMCConfig config, byte cmd, UInt16 value)
        {
            switch (cmd)
            {
                case 16:
                    value = (UInt16)(config.keypad.keypad_size_6x10 ? 1 : 0);
                    break;
                case 17:
                    value = config.keypad.keypad_table;
                    break;
                case 18:
                    value = (UInt16)(config.keypad.keypad_asciiout ? 1 : 0);
                    break;
                case 19:
                    value = config.keypad.keypad_delay;
                    break;
                case 20:
                    value = config.keypad.keypad_rate;
                    break;
                case 64:
                    value = (UInt16)(config.gpo.gpo_mode_on ? 1 : 0);
                    break;
            }
            return transfer(cmd, 0, value, null, new byte[USBHIDCommunication.REPORT_LENGTH]);
        }

        public bool setCompleteConfig(PMCConfig config)
        {
            foreach (byte cmd in config_commands)
            {
                if (!setPMCConfig(config, cmd, 0))
                    return false;
            }
            for (int i = 0; i < PMCConfig.cfg_gpo.NUMBER_OF_LEDS; i++)
            {
                if (!setPMCConfig(config, 80, (UInt16)(config.gpo.led[i].active ? i | 0x8000 : i)))
                    return false;
            }
            frmMain.addListData("Configuration written to PMC.");
            return true;
        }

        /// <summary>
        /// Reads every setting and the version back into config.
        /// </summary>
        public bool getCompleteConfig(PMCConfig config)
        {
            byte[] answer = new byte[USBHIDCommunication.REPORT_LENGTH];
            UInt16 value;

            foreach (byte cmd in config_commands)
            {
                if (!transfer(cmd, 1, 0, null, answer))
                    return false;
                value = answerValue(answer);
                switch (cmd)
                {
                    case 16:
                        config.keypad.keypad_size_6x10 = (value == 1);
                        break;
                    case 17:
                        config.keypad.set_keypad_table(value);
                        break;
                    case 18:
                        config.keypad.keypad_asciiout = (value == 1);
                        break;
                    case 19:
                        config.keypad.set_keypad_delay(value);
                        break;
                    case 20:
                        config.keypad.set_keypad_rate(value);
                        break;
                    case 64:
                        config.gpo.gpo_mode_on = (value == 1);
                        break;
                }
            }
            for (int i = 0; i < PMCConfig.cfg_gpo.NUMBER_OF_LEDS; i++)
            {
                if (!transfer(80, 1, (UInt16)i, null, answer))
                    return false;
                config.gpo.setLED(i, (answerValue(answer) & 0x8000) != 0);
            }

            if (!transfer(1, 0, 0, null, answer))
                return false;
            config.strPMCVersion = Encoding.ASCII.GetString(answer, 5, answer.Length - 5).Split('\0')[0];

            frmMain.addListData("Configuration read from PMC.");
            return true;
        }

        /// <summary>
        /// Writes layer index from arr, h rows of w keys, KEYS_PER_REPORT keys a report.
        /// </summary>
        public bool programKeypadTable(int index, byte[,,] arr, int h, int w, bool size_6x10)
        {
            byte[] data = new byte[2 + 2 * KEYS_PER_REPORT];
            byte[] answer = new byte[USBHIDCommunication.REPORT_LENGTH];
            int keys = h * w;

            for (int first = 0; first < keys; first += KEYS_PER_REPORT)
            {
                int n = Math.Min(KEYS_PER_REPORT, keys - first);

                data[0] = (byte)first;
                data[1] = (byte)n;
                for (int k = 0; k < n; k++)
                {
                    data[2 + 2 * k] = arr[(first + k) / w, (first + k) % w, 0];
                    data[3 + 2 * k] = arr[(first + k) / w, (first + k) % w, 1];
                }
                if (!transfer(32, (byte)index, (UInt16)(h | (w << 8)), data, answer))
                    return false;
                frmMain.updateProgressBar((first + n) * 100 / keys);
            }
            return true;
        }

        /// <summary>
        /// Reads layer index into arr, in place, and the layer's size into size_6x10.
        /// </summary>
        public bool readKeypadTable(int index, ref byte[,,] arr, ref bool size_6x10)
        {
            byte[] data = { 0, KEYS_PER_REPORT };
            byte[] answer = new byte[USBHIDCommunication.REPORT_LENGTH];
            int keys = 1, w = 8;

            for (int first = 0; first < keys; first += answer[6])
            {
                data[0] = (byte)first;
                if (!transfer(33, (byte)index, 0, data, answer))
                    return false;
                keys = answer[3] * answer[4];
                w = answer[4];
                for (int k = 0; k < answer[6]; k++)
                {
                    arr[(first + k) / w, (first + k) % w, 0] = answer[7 + 2 * k];
                    arr[(first + k) / w, (first + k) % w, 1] = answer[8 + 2 * k];
                }
                frmMain.updateProgressBar((first + answer[6]) * 100 / keys);
            }
            size_6x10 = (w == 10);
            return true;
        }

        /// <summary>
        /// A command on the device's layers, such as 102, which copies layer source to target.
        /// </summary>
        public bool save_load_reset_table_cmd(byte cmd, int target, int source)
        {
            if (!transfer(cmd, (byte)target, (UInt16)source, null, new byte[USBHIDCommunication.REPORT_LENGTH]))
                return false;
            frmMain.addListData("Command " + cmd + " on layer " + target + " from layer " + source + " done.");
            return true;
        }

        /// <summary>
        /// Reads the device's error list as text, one line per refused command.
        /// </summary>
        public bool getPMCErrors(ref string text)
        {
            byte[] answer = new byte[USBHIDCommunication.REPORT_LENGTH];
            StringBuilder errors = new StringBuilder();

            if (!transfer(2, 0, 0, null, answer))
                return false;

            for (int i = 0; i < answerValue(answer); i++)
            {
                errors.AppendFormat("Refused: command {0}, argument {1}, value {2}\r\n",
                    answer[5 + 4 * i], answer[6 + 4 * i], answer[7 + 4 * i] | (answer[8 + 4 * i] << 8));
            }
            text = (errors.Length > 0) ? errors.ToString() : "No errors.";
            return true;
        }
    }
}
