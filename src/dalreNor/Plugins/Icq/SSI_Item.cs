/*
 * Reads and writes one server list record in a fixed order: a 16-bit name length, the name bytes
 * in the given encoding, then the group id, item id and type words, and finally a TLV length word
 * followed by the TLV block. The stream constructor and ToStream use the same layout, so an item
 * that is read and written back keeps its field order.
 */
using System;
using System.Text;
using dalreNor.common;
using System.IO;

namespace dalreNor.Plugins.Icq
{
    public class SSI_Item
    {
        public ushort GroupID = 0;
        public ushort ID = 0;
        public icqSSIType Type = 0;
        public string Name = string.Empty;
        public TLVList TLV = new TLVList();


        public SSI_Item(string Name, icqSSIType item_type)
        {
            this.Name = Name;
            this.Type = item_type;
        }

        public SSI_Item(MemoryStream pck, Encoding encoding)
        {
            // len counts bytes of the encoded name, not characters.
            ushort len = bindata.ReadWord(pck);
            byte[] NameStr = new byte[len];
            pck.Read(NameStr, 0, len);

            // The name is converted from the wire encoding to UTF-16 before it is decoded into a
            // string.
            byte[] enc_name_buffer = Encoding.Convert(encoding, Encoding.Unicode, NameStr);

            this.Name = Encoding.Unicode.GetString(enc_name_buffer, 0, enc_name_buffer.Length);

            this.GroupID = bindata.ReadWord(pck);
            this.ID = bindata.ReadWord(pck);
            this.Type = (icqSSIType)bindata.ReadWord(pck);
            int tlvlen = bindata.ReadWord(pck);
            // A zero length keeps the empty TLVList from the field initializer.
            if (tlvlen > 0)
                TLV = new TLVList(pck, tlvlen, 0);
        }

        public void ToStream(MemoryStream pck, Encoding encoding)
        {
            byte[] str = Encoding.Unicode.GetBytes(Name);
            byte[] enc_name_buffer = Encoding.Convert(Encoding.Unicode, encoding, str);
            // The length word is the encoded byte count. For example, a three-letter ASCII name
            // writes 3.
            bindata.WriteWord(pck, (ushort)enc_name_buffer.Length);
            pck.Write(enc_name_buffer, 0, enc_name_buffer.Length);
            bindata.WriteWord(pck, GroupID);
            bindata.WriteWord(pck, ID);
            bindata.WriteWord(pck, (ushort)Type);
            // A null TLV is written as a zero length with no TLV bytes.
            if (TLV!=null)
            {
                bindata.WriteWord(pck, (ushort)TLV.TotalLength);
                TLV.ToStream(pck);
            }
            else
            {
                bindata.WriteWord(pck, 0);
            }
        }

        public void SetNickName(string nick)
        {
            TLVData data = new TLVData();
            // The nickname is stored as UTF-8 under TLV 0x0131 and replaces any earlier one.
            data.SetString(0x0131, nick, Encoding.UTF8);
            this.TLV[0x0131] = data;
        }
    }
}
