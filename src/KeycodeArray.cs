using System;

namespace GenericHid
{
    /// <summary>
    /// Holds the key codes of every keypad layer, one [row, column, byte] array per layer: byte 0
    /// is the key code, byte 1 the modifier or second key code. The array has room for both pad
    /// sizes, 8 rows and 10 columns.
    /// </summary>
    class KeycodeArray
    {
        public const int NUMBER_OF_KEYPAD_LAYERS = 4;

        private byte[][,,] layers = new byte[NUMBER_OF_KEYPAD_LAYERS][,,];

        public KeycodeArray()
        {
            for (int i = 0; i < NUMBER_OF_KEYPAD_LAYERS; i++)
                layers[i] = new byte[8, 10, 2];
        }

        /// <summary>
        /// Returns the layer's own array, so changes made to it change the layer.
        /// </summary>
        public byte[,,] getKeycodeArray(int index)
        {
            return layers[index];
        }

        /// <summary>
        /// Copies the values of arr into the layer, so the layers never share one array.
        /// </summary>
        public void setKeycodeArray(int index, byte[,,] arr)
        {
            Array.Copy(arr, layers[index], layers[index].Length);
        }
    }
}
