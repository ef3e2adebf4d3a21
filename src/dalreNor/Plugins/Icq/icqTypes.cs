using System;
using System.Collections;
using System.IO;
using System.Text;
using dalreNor.common;

namespace dalreNor.Plugins.Icq
{
    /// <summary>
    /// Server-list item types, with their wire values. None (never sent) means no list.
    /// </summary>
    public enum icqSSIType
    {
        Buddy = 0x0000,
        Group = 0x0001,
        VisibleListPermit = 0x0002,
        InvisibleListDeny = 0x0003,
        PermitDenySettings = 0x0004,
        IgnoreListRecord = 0x000E,
        None = 0xFFFF
    }

    /// <summary>
    /// What a pending server-list change does once the server accepts it.
    /// </summary>
    public enum icqSSI_Actions
    {
        AddBuddy,
        UpdateBuddy,
        RemoveBuddy,
        AddGroup,
        UpdateGroup,
        AddPrivacyItem,
        RemovePrivacyItem,
        SetPrivacyMode
    }

    /// <summary>
    /// Extended statuses; the value is the picker's combo index.
    /// </summary>
    public enum icqXStatus
    {
        xsNone, xsAngry, xsDuck, xsTired, xsParty, xsBeer, xsThinking, xsEating, xsTV, xsFriends,
        xsvCoffee, xsMusic, xsBusiness, xsCamera, xsFunny, xsPhone, xsGames, xsCollege, xsShopping,
        xsSick, xsSleeping, xsSurfing, xsInternet, xsEngineering, xsTyping, xsBarbecue, xsPPC,
        xsMobile, xsMan, xsWC, xsSmoking, xsSex, xsQuest, xsGeometry, xsLove, xsReading, xsGoogle,
        xsRuLove
    }

    /// <summary>
    /// The permit/deny mode (TLV 0xCA of the type-4 item), the menu's privacy1..5.
    /// </summary>
    public enum icqPrivacyStatus
    {
        AllowAll = 1,
        BlockAll,
        AllowPermitList,
        BlockDenyList,
        AllowContactList
    }

    /// <summary>
    /// Builds a packet: each call appends and returns the builder. Big-endian, except the
    /// names ending in L (the meta data of family 0x15).
    /// </summary>
    internal class OscarPacket
    {
        MemoryStream ms = new MemoryStream();

        public OscarPacket B(int v)
        {
            ms.WriteByte((byte)v);
            return this;
        }

        public OscarPacket W(int v)
        {
            bindata.WriteWord(ms, (ushort)v);
            return this;
        }

        public OscarPacket D(long v)
        {
            bindata.WriteDWord(ms, v);
            return this;
        }

        public OscarPacket WL(int v)
        {
            return B(v).B(v >> 8);
        }

        public OscarPacket DL(long v)
        {
            return WL((int)v).WL((int)(v >> 16));
        }

        public OscarPacket Raw(byte[] b)
        {
            ms.Write(b, 0, b.Length);
            return this;
        }

        public OscarPacket Tlv(int type, byte[] v)
        {
            return W(type).W(v.Length).Raw(v);
        }

        /// <summary>
        /// A length byte and the ASCII UIN.
        /// </summary>
        public OscarPacket Buin(string uin)
        {
            byte[] b = Encoding.ASCII.GetBytes(uin);
            return B(b.Length).Raw(b);
        }

        public byte[] Data
        {
            get { return ms.ToArray(); }
        }
    }

    /// <summary>
    /// Reads a packet in order; reading past its end throws.
    /// </summary>
    internal class OscarReader
    {
        byte[] d;
        public int p;

        public OscarReader(byte[] data)
        {
            d = data;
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

        /// <summary>
        /// The bytes from start up to the current position.
        /// </summary>
        public byte[] From(int start)
        {
            byte[] b = new byte[p - start];
            Array.Copy(d, start, b, 0, b.Length);
            return b;
        }

        public byte[] Rest()
        {
            return Raw(d.Length - p);
        }

        public string Buin()
        {
            return Encoding.ASCII.GetString(Raw(B()));
        }

        /// <summary>
        /// Up to count TLVs (-1: to the end) as type -> value; the first of a type wins.
        /// </summary>
        public Hashtable Tlvs(int count)
        {
            Hashtable t = new Hashtable();
            for (; count != 0 && More; count--)
            {
                int type = W();
                byte[] v = Raw(W());
                if (!t.Contains(type))
                    t[type] = v;
            }
            return t;
        }
    }
}
