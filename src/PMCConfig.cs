/*
 * Holds the editable device configuration as groups for the monitor serial port, keypad, keyboard,
 * mode and six GPO LEDs, each starting at a default. Setters take either a stored code or a
 * display string and check it against the allowed set. When the input is outside that set they
 * return false and leave the field unchanged. The matching getters turn the stored code back into
 * the display string. Because the fields are public, they can also be set directly, bypassing
 * these checks.
 */
using System;

namespace GenericHid
{
    class PMCConfig
    {
        public cfg_monport monport = new cfg_monport();
        public cfg_keypad keypad = new cfg_keypad();
        public cfg_keyboard keyboard = new cfg_keyboard();
        public cfg_mode mode = new cfg_mode();
        public cfg_gpo gpo = new cfg_gpo();
        public string strPMCVersion ="v1.0";

        internal class cfg_monport
        {
            /// <summary>
            /// Stored in hundreds of baud, so 384 means 38400.
            /// </summary>
            public ushort monport_baud = 384; //In hundred baud
            public Boolean monport_echo_on = true;
            public ushort monport_parity = 0;
            public ushort monport_stopbits = 0;

            public Boolean set_monport_baud(String str)
            {
                // Integer division drops the last two digits, so "38400" becomes 384 and "38450"
                // is also accepted as 384. Non-numeric text makes Convert.ToInt32 throw.
                int newBaud = Convert.ToInt32(str);
                newBaud /= 100;
                // Only the rates 4800, 9600, 19200, 38400, 57600 and 115200 are accepted.
                switch (newBaud)
                {
                    case 48:
                    case 96:
                    case 192:
                    case 384:
                    case 576:
                    case 1152:
                        monport_baud = (ushort)newBaud;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Expects the value already in hundreds, e.g. 1152 for 115200.
            /// </summary>
            public Boolean set_monport_baud(int baud)
            {
                switch (baud)
                {
                    case 48:
                    case 96:
                    case 192:
                    case 384:
                    case 576:
                    case 1152:
                        monport_baud = (ushort)baud;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public String get_monport_baud_str()
            {
                return Convert.ToString(monport_baud * 100);
            }

            /// <summary>
            /// Codes are 0 none, 1 odd and 2 even; either the digit or the lower-case word is
            /// accepted.
            /// </summary>
            public Boolean set_monport_parity(String str)
            {
                switch (str)
                {
                    case "0":
                    case "none":
                        monport_parity = 0;
                        break;
                    case "1":
                    case "odd":
                        monport_parity = 1;
                        break;
                    case "2":
                    case "even":
                        monport_parity = 2;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public Boolean set_monport_parity(int i)
            {
                switch (i)
                {
                    case 0:
                    case 1:
                    case 2:
                        monport_parity = (ushort)i;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public String get_monport_parity_str()
            {
                switch (monport_parity)
                {
                    case 0:
                        return "none";
                    case 1:
                        return "odd";
                    case 2:
                        return "even";
                    default:
                        // Reached only when the field was set directly to a code outside 0-2.
                        return null;
                }
            }

            public Boolean set_monport_stopbits(String str)
            {
                // Unlike parity, the text here is the stop-bit count and not the code, so "1"
                // stores code 0 and "2" stores code 2.
                switch (str)
                {
                    case "1":
                        monport_stopbits = 0;
                        break;
                    case "1 1/2":
                        monport_stopbits = 1;
                        break;
                    case "2":
                        monport_stopbits = 2;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public Boolean set_monport_stopbits(int i)
            {
                switch (i)
                {
                    case 0:
                    case 1:
                    case 2:
                        monport_stopbits = (ushort)i;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public String get_monport_stopbits_str()
            {
                switch (monport_stopbits)
                {
                    case 0:
                        return "1";
                    case 1:
                        return "1 1/2";
                    case 2:
                        return "2";
                    default:
                        return null;
                }
            }
        }

        internal class cfg_keypad
        {
                 
            public Boolean keypad_size_6x10 = false;
            public ushort keypad_table = 0;
            public Boolean keypad_asciiout = true;
            /// <summary>
            /// Delay code 0-3 means 250, 500, 750 or 1000 ms; the default of 1 is 500 ms.
            /// </summary>
            public ushort keypad_delay = 1;
            /// <summary>
            /// Rate code 0-31; the default of 11 formats as 11.1 cps.
            /// </summary>
            public ushort keypad_rate = 11;

            public Boolean set_keypad_delay(String str)
            {
                // Reads the number before the first space, so "500 ms" gives 500 and index
                // 500/250-1 = 1. A bare leading "1" is taken as 1000 ms, which is index 3. Text
                // without a space makes Substring throw. A value under 250 makes the index -1,
                // which wraps to 65535 as a ushort and is rejected by the range check.
                ushort value = Convert.ToUInt16(str.Substring(0, str.IndexOf(' ')));
                if (value == 1)
                    value = 1000;
                ushort index = (ushort)(value / 250 - 1); // divide by 250ms intervals, -1 because indexing starts at 0
                return set_keypad_delay(index);
            }

            public Boolean set_keypad_delay(int d)
            {
                if (d >= 0 && d <= 3)
                {
                    keypad_delay = (ushort)d;
                    return true;
                }
                else
                    return false;
            }

            public String get_keypad_delay_str()
            {
                return get_keypad_delay_str(keypad_delay);
            }

            public static String get_keypad_delay_str(int d)
            {
                int delay = (d + 1) * 250;
                  
                String str = delay + " ms";
                return str;
            }
         
            public Boolean set_keypad_rate(String str)
            {
                float value = (float)Convert.ToDouble(str.Substring(0, str.IndexOf(' ')));

                // Inverts the formula in get_keypad_rate_str: "11.1 cps" gives
                // ln(11.1/29.071)/-0.0872 ≈ 11.04, which rounds to 11.
                ushort index = (ushort)Math.Round((Math.Log(value / 29.071) / -0.0872), 0);
                return set_keypad_rate(index);
            }

            public Boolean set_keypad_rate(int r)
            {
                if (r >= 0 && r <= 31)
                {
                    keypad_rate = (ushort)r;
                    return true;
                }
                else
                    return false;
            }

            public String get_keypad_rate_str()
            {
                return get_keypad_rate_str(keypad_rate);
            }

            public static String get_keypad_rate_str(int r)
            {
                // Follows an exponential curve from 29.1 cps at code 0 down to about 1.9 cps at
                // code 31, rounded to one decimal place.
                float value = (float)Math.Round((29.071 * Math.Exp(-0.0872 * r)),1);
                String str = value + " cps";
                return str;
            }

            public Boolean set_keypad_table(int i)
            {
                // Seven tables are allowed, codes 0 to 6.
                if (i >= 0 && i < 7)
                {
                    keypad_table = (ushort)i;
                    return true;
                }
                else
                    return false;
            }
        }

        internal class cfg_keyboard
        {

            public Boolean keyboard_asciiout = true;
        }

        internal class cfg_mode
        {

            /// <summary>
            /// Codes are 0 regular, 1 partial and 2 no; any other code makes get_mode_silent return
            /// null.
            /// </summary>
            public ushort mode_silent = 0;

            public Boolean set_mode_silent(int i)
            {
                switch (i)
                {
                    case 0:
                    case 1:
                    case 2:
                        mode_silent = (ushort)i;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public Boolean set_mode_silent(String str)
            {
                switch (str)
                {
                    case "regular":
                        mode_silent = 0;
                        break;
                    case "partial":
                        mode_silent = 1;
                        break;
                    case "no":
                        mode_silent = 2;
                        break;
                    default:
                        return false;
                }
                return true;
            }

            public String get_mode_silent()
            {
                switch (mode_silent)
                {
                    case 0:
                        return "regular";
                    case 1:
                        return "partial";
                    case 2:
                        return "no";
                }
                return null;
            }
        }

        internal class cfg_gpo
        {
            public static int NUMBER_OF_LEDS = 6;

            public Boolean gpo_mode_on = false;
            public gpo_led[] led = new gpo_led[NUMBER_OF_LEDS];

            /// <summary>
            /// Each slot gets an LED numbered by its position, so getLED never returns null for an
            /// index in range.
            /// </summary>
            public cfg_gpo()
            {
                for (int i = 0; i < NUMBER_OF_LEDS; i++)
                    led[i] = new gpo_led(i);
            }
            public Boolean setLED(int led_nr, Boolean active)
            {
                if (led_nr >= 0 && led_nr < NUMBER_OF_LEDS)
                {
                    // Keeps nr equal to the slot position even if it was changed directly.
                    led[led_nr].nr = led_nr;
                    led[led_nr].active = active;
                    return true;
                }
                return false;
            }

            public gpo_led getLED(int led_nr)
            {
                if (led_nr >= 0 && led_nr < NUMBER_OF_LEDS)
                {
                    return led[led_nr];

                }
                return null;
            }
        }

        internal class gpo_led
        {
            public int nr = 0;
            /// <summary>
            /// New LEDs start active, while gpo_mode_on starts off.
            /// </summary>
            public Boolean active = true;
   
            public gpo_led(){}

            public gpo_led(int index)
            {
                nr = index;
            }
        }
    }
}
