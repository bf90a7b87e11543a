/*
 * Holds a WBXML string table as a map from each string's byte offset to its text. It is filled
 * either by splitting raw table bytes on null terminators or by appending strings one at a time,
 * and it is written back as null-terminated encoded strings. Length tracks the next free offset,
 * so the offsets used as keys line up with positions in the written table.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

#endregion

namespace Welronix.Wbxml
{
    public class StringTable
    {
        public int Length { get; private set; }
        private Dictionary<int, string> stringTableIndexDictionary = new Dictionary<int, string>();

        public StringTable(){}

        /// <summary>
        /// Each string is keyed by the offset of its first byte. For example, bytes 'a','b',0,'c',0
        /// give {0:"ab", 3:"c"} and Length 5. A final string without a terminator is still added.
        /// </summary>
        protected internal void Create(byte[] stringData, Encoding encoding)
        {
            byte[] str = new byte[stringData.Length];

            int pos = 0;
            int index = 0;

            this.stringTableIndexDictionary.Clear();

            for (int i = 0; i < stringData.Length; i++)
            {
                str[pos++] = stringData[i];

                if (stringData[i] == 0 || i == stringData.Length - 1)
                {
                    if (stringData[i] == 0)
                        pos--;

                    this.stringTableIndexDictionary.Add(index, encoding.GetString(str, 0, pos));

                    index = i + 1;
                    pos = 0;
                }
            }
            this.Length = index;
        }

        public void Clear()
        {
            this.stringTableIndexDictionary.Clear();
            this.Length = 0;
        }

        /// <summary>
        /// Null, empty and already present strings are skipped. Otherwise the key is the current
        /// Length, so adding "ab" then "c" gives keys 0 and 3 and Length 5.
        /// </summary>
        public void AddString(string value)
        {
            if (value != null && value.Length > 0 && !this.stringTableIndexDictionary.ContainsValue(value))
            {
                int index = this.Length;

                this.stringTableIndexDictionary.Add(index, value);
                this.Length += Encoding.UTF8.GetByteCount(value) + 1;
            }
        }

        public string GetStringByIndex(int stringTableIndex)
        {
            string retValue;

            if (this.stringTableIndexDictionary.TryGetValue(stringTableIndex, out retValue))
                return retValue;

            // Also null when the offset is not the start of a stored string, such as an offset in
            // the middle of one.
            return null;
        }

        public byte[] GetStringTable(Encoding encoding)
        {
            MemoryStream stream = new MemoryStream(this.Length * 3);

            foreach (string str in this.stringTableIndexDictionary.Values)
            {
                byte[] strBytes = encoding.GetBytes(str);

                stream.Write(strBytes, 0, strBytes.Length);
                stream.WriteByte(0);
            }

            return stream.ToArray();
        }
    }
}
