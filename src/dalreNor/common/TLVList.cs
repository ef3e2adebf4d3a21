using System;
using System.IO;
using System.Text;
using System.Collections;

namespace dalreNor.common
{
    /// <summary>
    /// One type-length-value: a word type and its bytes.
    /// </summary>
    public class TLVData
    {
        public int type;
        public byte[] value = new byte[0];

        public TLVData()
        {
        }

        public void SetString(int type, string text, Encoding encoding)
        {
            this.type = type;
            value = encoding.GetBytes(text);
        }
    }

    /// <summary>
    /// TLVs in order; on the wire each is type (word), length (word), value, big-endian.
    /// </summary>
    public class TLVList
    {
        private ArrayList _items = new ArrayList();

        public TLVList()
        {
        }

        /// <summary>
        /// Reads TLVs from the current position until length bytes are consumed or, when
        /// maxCount is above 0, maxCount TLVs are read.
        /// </summary>
        public TLVList(MemoryStream ms, int length, int maxCount)
        {
            long end = ms.Position + length;
            while (ms.Position < end && (maxCount <= 0 || _items.Count < maxCount))
            {
                TLVData data = new TLVData();
                data.type = bindata.ReadWord(ms);
                data.value = new byte[bindata.ReadWord(ms)];
                ms.Read(data.value, 0, data.value.Length);
                _items.Add(data);
            }
        }

        /// <summary>
        /// Bytes on the wire, headers included.
        /// </summary>
        public int TotalLength
        {
            get
            {
                int len = 0;
                foreach (TLVData data in _items)
                {
                    len += 4 + data.value.Length;
                }
                return len;
            }
        }

        public void ToStream(Stream s)
        {
            foreach (TLVData data in _items)
            {
                bindata.WriteWord(s, (ushort)data.type);
                bindata.WriteWord(s, (ushort)data.value.Length);
                s.Write(data.value, 0, data.value.Length);
            }
        }

        /// <summary>
        /// The first TLV of that type, or null; setting replaces it or appends.
        /// </summary>
        public TLVData this[int type]
        {
            get
            {
                foreach (TLVData data in _items)
                {
                    if (data.type == type)
                        return data;
                }
                return null;
            }
            set
            {
                value.type = type;
                TLVData old = this[type];
                if (old == null)
                    _items.Add(value);
                else
                    _items[_items.IndexOf(old)] = value;
            }
        }
    }
}
