using System;
using System.Collections.Generic;

namespace GenericHid
{
    /// <summary>
    /// A key code and its description, as listed by Keyboard and chosen in KeyCodeChooser.
    /// </summary>
    class keycode_container
    {
        public byte keycode;
        public string keycode_desc;

        public override string ToString()
        {
            return keycode_desc;
        }
    }

    /// <summary>
    /// Names the keys by their USB HID usage IDs (keyboard page). The modifier keys are named by
    /// their usage IDs 0xE0 to 0xE7, so one lookup serves key and modifier bytes alike.
    /// </summary>
    class Keyboard
    {
        /// <summary>
        /// The default layout as (modifier, key) byte pairs, row by row: A to Z, then 1 to 0.
        /// </summary>
        public static byte[] default_keycode_table =
        {
            0, 0x04, 0, 0x05, 0, 0x06, 0, 0x07, 0, 0x08, 0, 0x09, 0, 0x0A, 0, 0x0B, 0, 0x0C,
            0, 0x0D, 0, 0x0E, 0, 0x0F, 0, 0x10, 0, 0x11, 0, 0x12, 0, 0x13, 0, 0x14, 0, 0x15,
            0, 0x16, 0, 0x17, 0, 0x18, 0, 0x19, 0, 0x1A, 0, 0x1B, 0, 0x1C, 0, 0x1D, 0, 0x1E,
            0, 0x1F, 0, 0x20, 0, 0x21, 0, 0x22, 0, 0x23, 0, 0x24, 0, 0x25, 0, 0x26, 0, 0x27
        };

        // The names of usage IDs 0x28 to 0x39, 0x46 to 0x58 and 0xE0 to 0xE7.
        private static string[] names_28 = { "Enter", "Escape", "Backspace", "Tab", "Space", "-", "=", "[", "]", "\\", "#", ";", "'", "`", ",", ".", "/", "Caps Lock" };
        private static string[] names_46 = { "Print Screen", "Scroll Lock", "Pause", "Insert", "Home", "Page Up", "Delete", "End", "Page Down", "Right", "Left", "Down", "Up", "Num Lock", "KP /", "KP *", "KP -", "KP +", "KP Enter" };
        private static string[] names_e0 = { "Left Ctrl", "Left Shift", "Left Alt", "Left GUI", "Right Ctrl", "Right Shift", "Right Alt", "Right GUI" };

        /// <summary>
        /// Every key code from 0 ("None") to 255, at the index of its own value.
        /// </summary>
        public List<keycode_container> keys = new List<keycode_container>();

        private Dictionary<byte, string> names = new Dictionary<byte, string>();

        public Keyboard()
        {
            names[0] = "None";
            for (int i = 0; i < 26; i++)
                names[(byte)(0x04 + i)] = ((char)('A' + i)).ToString();
            for (int i = 0; i < 10; i++)
                names[(byte)(0x1E + i)] = ((i + 1) % 10).ToString();
            for (int i = 0; i < names_28.Length; i++)
                names[(byte)(0x28 + i)] = names_28[i];
            for (int i = 0; i < 12; i++)
                names[(byte)(0x3A + i)] = "F" + (i + 1);
            for (int i = 0; i < names_46.Length; i++)
                names[(byte)(0x46 + i)] = names_46[i];
            for (int i = 0; i < 10; i++)
                names[(byte)(0x59 + i)] = "KP " + ((i + 1) % 10);
            names[0x63] = "KP .";
            for (int i = 0; i < names_e0.Length; i++)
                names[(byte)(0xE0 + i)] = names_e0[i];

            for (int i = 0; i < 256; i++)
                keys.Add(new keycode_container { keycode = (byte)i, keycode_desc = getStringFromKeycode((byte)i) });
        }

        /// <summary>
        /// A key without a name is shown as its usage ID in hex, for example "0x65".
        /// </summary>
        public string getStringFromKeycode(byte keycode)
        {
            string name;
            if (names.TryGetValue(keycode, out name))
                return name;
            return string.Format("0x{0:X2}", keycode);
        }
    }
}
