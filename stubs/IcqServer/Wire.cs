// Stand-in for an ICQ/OSCAR login and session server, for running and testing callaNix here:
// the byte helpers (packet builder and reader, TLV lists; names ending in L are little-endian).
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace IcqServer
{
    /// <summary>
    /// Builds a packet; each call appends and returns the builder.
    /// </summary>
    public class Pkt
    {
        MemoryStream ms = new MemoryStream();

        public Pkt B(int v)
        {
            ms.WriteByte((byte)v);
            return this;
        }

        public Pkt W(int v)
        {
            return B(v >> 8).B(v);
        }

        public Pkt D(uint v)
        {
            return W((int)(v >> 16)).W((int)v);
        }

        public Pkt WL(int v)
        {
            return B(v).B(v >> 8);
        }

        public Pkt DL(uint v)
        {
            return WL((int)v).WL((int)(v >> 16));
        }

        public Pkt Raw(byte[] b)
        {
            ms.Write(b, 0, b.Length);
            return this;
        }

        public Pkt Tlv(int type, byte[] v)
        {
            return W(type).W(v.Length).Raw(v);
        }

        public Pkt TlvW(int type, int v)
        {
            return W(type).W(2).W(v);
        }

        public Pkt TlvD(int type, uint v)
        {
            return W(type).W(4).D(v);
        }

        /// <summary>
        /// A length byte and the ASCII UIN.
        /// </summary>
        public Pkt Buin(string uin)
        {
            byte[] b = Encoding.ASCII.GetBytes(uin);
            return B(b.Length).Raw(b);
        }

        /// <summary>
        /// Meta string: little-endian length counting the closing zero, the text, a zero.
        /// </summary>
        public Pkt Lnts(string s)
        {
            byte[] b = Wire.Text.GetBytes(s);
            return WL(b.Length + 1).Raw(b).B(0);
        }

        public byte[] Data
        {
            get { return ms.ToArray(); }
        }
    }

    /// <summary>
    /// Reads a packet from a position; reading past the end throws, which ends the session.
    /// </summary>
    public class Rd
    {
        byte[] d;
        int p;

        public Rd(byte[] data, int pos)
        {
            d = data;
            p = pos;
        }

        public bool More
        {
            get { return p < d.Length; }
        }

        public int B()
        {
            return d[p++];
        }

        public int W()
        {
            return B() << 8 | B();
        }

        public uint D()
        {
            return (uint)W() << 16 | (uint)W();
        }

        public int WL()
        {
            return B() | B() << 8;
        }

        public uint DL()
        {
            return (uint)WL() | (uint)WL() << 16;
        }

        public byte[] Raw(int n)
        {
            byte[] b = new byte[n];
            Array.Copy(d, p, b, 0, n);
            p += n;
            return b;
        }

        public string Buin()
        {
            return Encoding.ASCII.GetString(Raw(B()));
        }

        public byte[] Rest()
        {
            return Raw(d.Length - p);
        }
    }

    /// <summary>
    /// TLVs in wire order; the indexer gives the first value of a type, or null.
    /// </summary>
    public class Tlvs
    {
        public List<int> types = new List<int>();
        public List<byte[]> values = new List<byte[]>();

        public Tlvs(Rd r)
        {
            while (r.More)
            {
                types.Add(r.W());
                values.Add(r.Raw(r.W()));
            }
        }

        public Tlvs(byte[] b) : this(new Rd(b, 0))
        {
        }

        public byte[] this[int type]
        {
            get
            {
                int i = types.IndexOf(type);
                return i < 0 ? null : values[i];
            }
        }

        public string Str(int type)
        {
            return Encoding.ASCII.GetString(this[type]);
        }
    }

    public static class Wire
    {
        /// <summary>
        /// Non-Unicode message text and meta strings: the machine's default code page.
        /// </summary>
        public static Encoding Text = Encoding.Default;

        public static uint Now()
        {
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        public static byte[] Unhex(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
