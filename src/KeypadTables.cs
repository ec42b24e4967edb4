/*
 * Keeps a collection of keypad key tables, each holding 64 16-bit codes tagged with a
 * caller-chosen index. It converts between that flat form and a row/column byte grid for either a
 * 6x10 or an 8x8 keypad. Tables are added, looked up, read back and removed by their index. Adding
 * does not check for an existing index, so lookups use the first table with a matching index.
 */
using System;
using System.Collections.Generic;

namespace GenericHid
{
    class KeypadTables
    {
        /// <summary>
        /// Holds tables in insertion order; getTable and removeTable search it linearly by
        /// table_index.
        /// </summary>
        List<KeypadTable> tablelist = new List<KeypadTable>();

        internal class KeypadTable
        {
            public int table_index;
            public static int KEYPAD_SIZE = 64;
            public Int16[] table = new Int16[KEYPAD_SIZE];

            public String getValue_str(int index)
            {
                // Always four hex digits, e.g. 0x1234 for the value 4660.
                return String.Format("0x{0:X4}", table[index]);
            }
        }

        public Boolean addTable(int index, Int16[] table)
        {
            KeypadTable keypadtable = new KeypadTable();
            keypadtable.table_index = index;
            // A shorter array fills only the leading entries and leaves the rest zero; an array
            // longer than 64 is rejected before anything is added.
            int n = table.GetLength(0);
            if (n > KeypadTable.KEYPAD_SIZE) return false;

            for (int i = 0; i < n; i++)
                keypadtable.table[i] = table[i];
            tablelist.Add(keypadtable);
            return true;
        }

        public Boolean addTable(int index, byte[,,] table, Boolean size_6x10)
        {
            KeypadTable keypadtable = new KeypadTable();
            keypadtable.table_index = index;
            int n, m, i, size_y;
            // A grid cell maps to entry row * size_y + col, so a 6x10 grid uses entries 0-59 (row
            // 5, col 9 is entry 59) and an 8x8 grid uses all 64. Layer 1 of the third dimension is
            // the high byte and layer 0 the low byte: 0x12 and 0x34 give 0x1234.
            if (size_6x10)
            {
                size_y = 10;
                n = 6;
                m = 10;
            }
            else
            {
                size_y = 8;
                n = 8;
                m = 8;
            }
            Int16 value;

            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < m; col++)
                {
                    i = size_y * row + col;
                    value = (Int16)((table[row, col, 1] << 8) & 0xff00);
                    value |= table[row, col, 0];
                    keypadtable.table[i] = value;
                }
            }
            tablelist.Add(keypadtable);
            return true;
        }

        public int getNumberOfTables()
        {
            return tablelist.Count;
        }

        public void removeAll()
        {
            tablelist.Clear();
        }

        public Boolean removeTable(int index)
        {
            KeypadTable temp = tablelist.Find(o => o.table_index == index);
            // A missing index makes Find return null, and Remove then returns false because the
            // list holds no nulls; only the first matching table is removed.
            return tablelist.Remove(temp);       
        }

        public KeypadTable getTable(int index)
        {
            return tablelist.Find(o => o.table_index == index);
        }

        /// <summary>
        /// Reverses the grid form of addTable; the caller's array must be at least 6x10x2 or 8x8x2
        /// for the chosen layout.
        /// </summary>
        public Boolean getTable(int index, ref byte[,,] table, Boolean size_6x10)
        {
            KeypadTable temp = getTable(index);
            if (temp == null) return false;

            int n, m, size_y;
            if(size_6x10)
            {
                n=6;
                size_y=10;
                m=10;
            }
            else
            {
                n=8;
                size_y=8;
                m=8;
            }

            Int16 value;
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < m; col++)
                {
                    int i = size_y * row + col;
                    value = temp.table[i];
                    table[row, col, 1] = (byte)((value >> 8) & 0xff);
                    table[row, col, 0] = (byte)(value &0xff);

                }
            }
            return true;
        }

        public Boolean getTable(int index, ref Int16[] table)
        {
            KeypadTable temp = getTable(index);
            if (temp == null) return false;
            // Copies as many entries as the caller's array holds, up to 64; a longer array is
            // rejected.
            int n = table.GetLength(0);
            if (n > KeypadTable.KEYPAD_SIZE) return false;

            for (int i = 0; i < n; i++)
            {
                table[i] = temp.table[i];
            }
            return true;
        }
    }
}
