// Stand-in for an ICQ/OSCAR login and session server, for running and testing callaNix here:
// one client connection: login (plain or MD5), then the session families 1, 2, 3, 4, 9, 0x13
// and 0x15 answered from the accounts' state.
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IcqServer
{
    public class Session
    {
        static readonly byte[] roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        static readonly string[] infoKeys = { "nickname", "first", "last", "email", "city", "state", "phone", "fax", "street", "cellular", "zip" };

        OscarServer srv;
        Socket sock;
        string peer;
        byte[] ip;
        int seq;
        /// <summary>
        /// The MD5 login key given in (17,07).
        /// </summary>
        string key;
        bool bos;
        public Account acct;
        public string uin = "";
        public bool ready;
        public uint status, signon;
        public byte[] caps, dc;
        /// <summary>
        /// Client buddy list (03,04/05), visible list (09,05/06), and the UINs this client was
        /// last told are online.
        /// </summary>
        public HashSet<string> buddies = new HashSet<string>(), visible = new HashSet<string>(), shown = new HashSet<string>();

        public Session(OscarServer srv, Socket sock)
        {
            this.srv = srv;
            this.sock = sock;
            IPEndPoint ep = (IPEndPoint)sock.RemoteEndPoint;
            peer = ep.ToString();
            ip = ep.Address.GetAddressBytes();
        }

        public bool Invisible
        {
            get { return (status & 0x0100) != 0; }
        }

        public bool Lists(string who)
        {
            return acct.Has(who, 0) || buddies.Contains(who);
        }

        /// <summary>
        /// Reads FLAPs until ch4, a close or a malformed packet.
        /// </summary>
        public void Run()
        {
            try
            {
                Send(1, new Pkt().D(1).Data);
                while (true)
                {
                    byte[] h = Read(6);
                    byte[] data = Read(h[4] << 8 | h[5]);
                    Log("<", h[1], data);
                    if (h[1] == 4)
                        break;
                    lock (srv.sync)
                        Dispatch(h[1], data);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0:HH:mm:ss.fff} {1} closed: {2}", DateTime.Now, Who, e.Message);
            }
            finally
            {
                lock (srv.sync)
                {
                    srv.all.Remove(this);
                    srv.Gone(this);
                }
                Close();
            }
        }

        string Who
        {
            get { return uin.Length > 0 ? uin : peer; }
        }

        byte[] Read(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, k; got < n; got += k)
                if ((k = sock.Receive(b, got, n - got, SocketFlags.None)) == 0)
                    throw new IOException("connection closed");
            return b;
        }

        void Log(string dir, int ch, byte[] data)
        {
            string snac = ch == 2 ? string.Format(" {0:X2},{1:X2}", data[0] << 8 | data[1], data[2] << 8 | data[3]) : "";
            Console.WriteLine("{0:HH:mm:ss.fff} {1} {2} ch{3}{4} len {5}", DateTime.Now, Who, dir, ch, snac, data.Length);
        }

        public void Send(int ch, byte[] data)
        {
            lock (sock)
            {
                Log(">", ch, data);
                try
                {
                    sock.Send(new Pkt().B(0x2A).B(ch).W(seq++).W(data.Length).Raw(data).Data);
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Snac(int fam, int sub, int flags, uint reqid, byte[] body)
        {
            Send(2, new Pkt().W(fam).W(sub).W(flags).D(reqid).Raw(body).Data);
        }

        /// <summary>
        /// Ends sending; the connection closes when the client closes its side.
        /// </summary>
        public void Finish()
        {
            try
            {
                sock.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            sock.Close();
        }

        public void Hide(string who)
        {
            Snac(3, 0x0C, 0, 0, new Pkt().Buin(who).W(0).W(1).TlvW(1, 0x50).Data);
        }

        /// <summary>
        /// buin, warning level, TLV count, then class, status, sign-on time, the IP (for
        /// oneself, or when the status flags show it), DC info and capabilities.
        /// </summary>
        public byte[] UserInfo(bool self)
        {
            Pkt t = new Pkt().TlvW(1, 0x50).TlvD(6, status).TlvD(3, signon);
            int n = 3;
            if (self || (status & 0x00020000) != 0)
            {
                t.Tlv(0x0A, ip);
                n++;
            }
            if (dc != null)
            {
                t.Tlv(0x0C, dc);
                n++;
            }
            if (caps != null)
            {
                t.Tlv(0x0D, caps);
                n++;
            }
            return new Pkt().Buin(uin).W(0).W(n).Raw(t.Data).Data;
        }

        void Dispatch(int ch, byte[] data)
        {
            Rd r = new Rd(data, 0);
            if (ch == 5)
                Send(5, new byte[0]);
            else if (ch == 1)
            {
                r.D();
                Tlvs t = new Tlvs(r);
                if (t[6] != null)
                    Bos(t[6]);
                else if (t[1] != null && t[2] != null)
                {
                    uin = t.Str(1);
                    Send(4, Login(pw => pw == Unroast(t[2])));
                    Finish();
                }
            }
            else if (ch == 2)
            {
                int fam = r.W(), sub = r.W();
                r.W();
                uint reqid = r.D();
                if ((fam == 0x17) == bos)
                    Error(fam, reqid);
                else
                    Snac(fam, sub, r, reqid);
            }
        }

        void Snac(int fam, int sub, Rd r, uint reqid)
        {
            switch (fam << 16 | sub)
            {
                case 0x170006:
                    uin = new Tlvs(r).Str(1);
                    key = srv.rnd.Next(100000000, int.MaxValue).ToString();
                    Snac(0x17, 0x07, 0, reqid, new Pkt().W(key.Length).Raw(Encoding.ASCII.GetBytes(key)).Data);
                    break;
                case 0x170002:
                    Tlvs t = new Tlvs(r);
                    uin = t.Str(1);
                    Snac(0x17, 0x03, 0, reqid, Login(pw => Md5Ok(pw, t[0x25])));
                    Finish();
                    break;
                case 0x010017:
                    Snac(1, 0x18, 0, reqid, r.Rest());
                    break;
                case 0x010006:
                    // Only one rate class is sent, with no SNAC pairs in its group, and this stub
                    // never counts or throttles traffic; the real service assigned SNACs to rate
                    // classes and limited clients that went over them.
                    Snac(1, 0x07, 0, reqid, new Pkt().W(1).W(1).D(80).D(2500).D(2000).D(1500).D(800).D(6000).D(6000).D(0).B(0).W(1).W(0).Data);
                    break;
                case 0x01000E:
                    Snac(1, 0x0F, 0, reqid, UserInfo(true));
                    break;
                case 0x01001E:
                    t = new Tlvs(r);
                    if (t[6] != null)
                        status = new Rd(t[6], 0).D();
                    if (t[0x0C] != null)
                        dc = t[0x0C];
                    srv.Announce(this, true);
                    break;
                case 0x010002:
                    ready = true;
                    srv.Announce(this, true);
                    srv.Look(this);
                    break;
                case 0x020002:
                    Snac(2, 0x03, 0, reqid, new Pkt().TlvW(1, 0x400).TlvW(2, 0x80).Data);
                    break;
                case 0x020004:
                    t = new Tlvs(r);
                    if (t[5] == null)
                        break;
                    caps = t[5];
                    srv.Announce(this, true);
                    break;
                case 0x030002:
                    Snac(3, 0x03, 0, reqid, new Pkt().TlvW(1, Account.Limit(0)).TlvW(2, 2000).Data);
                    break;
                case 0x030004:
                case 0x030005:
                    while (r.More)
                        if (sub == 4)
                            buddies.Add(r.Buin());
                        else
                            buddies.Remove(r.Buin());
                    srv.Look(this);
                    break;
                case 0x040004:
                    Snac(4, 0x05, 0, reqid, new Pkt().W(2).D(3).W(0x200).W(999).W(999).D(0).Data);
                    break;
                case 0x040006:
                    Relay(r, reqid);
                    break;
                case 0x04000B:
                case 0x040014:
                    byte[] head = r.Raw(10);
                    Session to = srv.Ready(r.Buin());
                    if (to != null && to.acct.Allows(uin))
                        to.Snac(4, sub, 0, 0, new Pkt().Raw(head).Buin(uin).Raw(r.Rest()).Data);
                    break;
                case 0x090002:
                    Snac(9, 0x03, 0, reqid, new Pkt().TlvW(1, Account.Limit(2)).TlvW(2, Account.Limit(3)).Data);
                    break;
                case 0x090005:
                case 0x090006:
                    while (r.More)
                        if (sub == 5)
                            visible.Add(r.Buin());
                        else
                            visible.Remove(r.Buin());
                    srv.Announce(this, false);
                    break;
                case 0x130002:
                    Pkt lim = new Pkt();
                    for (int i = 0; i <= 0x14; i++)
                        lim.W(Account.Limit(i));
                    Snac(0x13, 0x03, 0, reqid, new Pkt().Tlv(4, lim.Data).Data);
                    break;
                case 0x130004:
                    Pkt list = new Pkt().B(0).W(acct.items.Count);
                    foreach (SsiItem it in acct.items)
                        it.Write(list);
                    Snac(0x13, 0x06, 0, reqid, list.D(acct.changed).Data);
                    break;
                case 0x130008:
                case 0x130009:
                case 0x13000A:
                    Edit(sub, r, reqid);
                    break;
                case 0x130018:
                    string who = r.Buin();
                    byte[] reason = r.Raw(r.W());
                    Notice(who, 0x19, new Pkt().Buin(uin).W(reason.Length).Raw(reason).W(0).Data, 6, reason);
                    break;
                case 0x13001A:
                    who = r.Buin();
                    int grant = r.B();
                    reason = r.Raw(r.W());
                    acct.grants.Remove(who);
                    if (grant == 1)
                        acct.grants.Add(who);
                    acct.Save();
                    Notice(who, 0x1B, new Pkt().Buin(uin).B(grant).W(reason.Length).Raw(reason).Data, grant == 1 ? 8 : 7, reason);
                    break;
                case 0x150002:
                    Meta(new Rd(new Tlvs(r)[1], 2), reqid);
                    break;
                case 0x010008:
                case 0x040002:
                case 0x130007:
                case 0x130011:
                case 0x130012:
                    break;
                default:
                    Error(fam, reqid);
                    break;
            }
        }

        void Error(int fam, uint reqid)
        {
            Snac(fam, 0x01, 0, reqid, new Pkt().W(1).Data);
        }

        string Unroast(byte[] b)
        {
            byte[] p = new byte[b.Length];
            for (int i = 0; i < b.Length; i++)
                p[i] = (byte)(b[i] ^ roast[i % roast.Length]);
            return Encoding.UTF8.GetString(p);
        }

        /// <summary>
        /// MD5(key + password + tail) or MD5(key + MD5(password) + tail).
        /// </summary>
        bool Md5Ok(string pw, byte[] hash)
        {
            MD5 md5 = MD5.Create();
            byte[] k = Encoding.ASCII.GetBytes(key), p = Encoding.UTF8.GetBytes(pw);
            byte[] tail = Encoding.ASCII.GetBytes("AOL Instant Messenger (SM)");
            string h = Wire.Hex(hash);
            // The stub accepts either hash form whatever the request holds, where the real login
            // chose the form by TLV 0x4C, which marks a password already hashed with MD5.
            return Wire.Hex(md5.ComputeHash(new Pkt().Raw(k).Raw(p).Raw(tail).Data)) == h
                || Wire.Hex(md5.ComputeHash(new Pkt().Raw(k).Raw(md5.ComputeHash(p)).Raw(tail).Data)) == h;
        }

        /// <summary>
        /// The login answer TLVs: UIN, then the address and a new cookie, or error 7 (unknown
        /// UIN) or 5 (bad password).
        /// </summary>
        byte[] Login(Func<string, bool> passwordOk)
        {
            Account a;
            Pkt p = new Pkt().Tlv(1, Encoding.ASCII.GetBytes(uin));
            if (!srv.accounts.TryGetValue(uin, out a))
                return p.TlvW(8, 7).Data;
            if (!passwordOk(a.Info("password")))
                return p.TlvW(8, 5).Data;
            // The stub sends the client back to this same listener for its session, where the real
            // login service gave the address of a separate BOS server.
            return p.Tlv(5, Encoding.ASCII.GetBytes("127.0.0.1:" + srv.port)).Tlv(6, srv.NewCookie(uin)).Data;
        }

        void Bos(byte[] cookie)
        {
            string who;
            if (!srv.cookies.TryGetValue(Wire.Hex(cookie), out who))
                throw new IOException("unknown cookie");
            srv.cookies.Remove(Wire.Hex(cookie));
            uin = who;
            acct = srv.accounts[who];
            bos = true;
            signon = Wire.Now();
            srv.Register(this);
            Snac(1, 0x03, 0, 0, new Pkt().W(1).W(2).W(3).W(4).W(9).W(0x13).W(0x15).Data);
        }

        /// <summary>
        /// (04,06) ch1/ch2: to the recipient as (04,07), stored if it is offline and the sender
        /// asked (TLV6, ch1 only), else error 4; (04,0C) when TLV3 asks for an ack. Dropped when
        /// the recipient's lists refuse the sender.
        /// </summary>
        void Relay(Rd r, uint reqid)
        {
            byte[] cookie = r.Raw(8);
            int ch = r.W();
            string to = r.Buin();
            Tlvs t = new Tlvs(r);
            Account ta;
            if (srv.accounts.TryGetValue(to, out ta) && !ta.Allows(uin))
                return;
            Session ts = srv.Ready(to);
            if (ts != null)
            {
                Pkt p = new Pkt().Raw(cookie).W(ch).Raw(UserInfo(false));
                for (int i = 0; i < t.types.Count; i++)
                    if (t.types[i] != 3 && t.types[i] != 6)
                        p.Tlv(t.types[i], t.values[i]);
                ts.Snac(4, 0x07, 0, 0, p.Data);
            }
            else if (ta != null && ch == 1 && t[6] != null)
                Store(ta, 1, MsgText(t[2]));
            else
            {
                Snac(4, 0x01, 0, reqid, new Pkt().W(4).Data);
                return;
            }
            if (t[3] != null)
                Snac(4, 0x0C, 0, reqid, new Pkt().Raw(cookie).W(ch).Buin(to).Data);
        }

        /// <summary>
        /// The text of fragment 1 of a ch1 message (charset 2 = UCS-2BE).
        /// </summary>
        static string MsgText(byte[] frags)
        {
            Rd r = new Rd(frags, 0);
            while (r.More)
            {
                int id = r.B();
                r.B();
                byte[] v = r.Raw(r.W());
                if (id == 1)
                    return (v[0] << 8 | v[1]) == 2 ? Encoding.BigEndianUnicode.GetString(v, 4, v.Length - 4) : Wire.Text.GetString(v, 4, v.Length - 4);
            }
            return "";
        }

        void Store(Account ta, int type, string text)
        {
            Offline o = new Offline();
            o.from = uin;
            o.time = DateTime.UtcNow;
            o.type = type;
            o.text = text;
            ta.offline.Add(o);
            ta.Save();
        }

        /// <summary>
        /// An authorization request or reply: live to the target, else into its offline queue.
        /// </summary>
        void Notice(string to, int sub, byte[] body, int type, byte[] reason)
        {
            Session ts = srv.Ready(to);
            Account ta;
            if (ts != null)
                ts.Snac(0x13, sub, 0, 0, body);
            else if (srv.accounts.TryGetValue(to, out ta))
                Store(ta, type, Wire.Text.GetString(reason));
        }

        void Edit(int sub, Rd r, uint reqid)
        {
            Pkt res = new Pkt();
            bool changed = false;
            while (r.More)
            {
                int code = acct.Edit(sub, SsiItem.Read(r), srv.accounts);
                res.W(code);
                changed |= code == 0;
            }
            Snac(0x13, 0x0E, 0, reqid, res.Data);
            if (!changed)
                return;
            acct.changed = Wire.Now();
            acct.Save();
            srv.Announce(this, false);
            srv.Look(this);
        }

        /// <summary>
        /// (15,02): 003C offline messages (0041 each, then 0042), 003E purge, 07D0 info requests.
        /// </summary>
        void Meta(Rd m, uint reqid)
        {
            m.DL();
            int type = m.WL(), seq = m.WL();
            if (type == 0x3C)
            {
                foreach (Offline o in acct.offline)
                {
                    byte[] text = Encoding.UTF8.GetBytes(o.text);
                    DateTime t = o.time;
                    MetaReply(reqid, 1, 0x41, seq, new Pkt().DL(uint.Parse(o.from)).WL(t.Year).B(t.Month).B(t.Day).B(t.Hour).B(t.Minute)
                        .B(o.type).B(0).WL(text.Length + 1).Raw(text).B(0).Data);
                }
                MetaReply(reqid, 0, 0x42, seq, new Pkt().B(0).Data);
                return;
            }
            if (type == 0x3E)
            {
                acct.offline.Clear();
                acct.Save();
                return;
            }
            int sub = type == 0x7D0 ? m.WL() : 0;
            if (sub != 0x4B2 && sub != 0x4BA && sub != 0x4D0)
            {
                Error(0x15, reqid);
                return;
            }
            Account a;
            if (!srv.accounts.TryGetValue(m.DL().ToString(), out a))
            {
                MetaReply(reqid, 0, 0x7DA, seq, new Pkt().WL(0xC8).B(0x32).Data);
                return;
            }
            Session s = srv.Ready(a.uin);
            Pkt b = new Pkt().WL(0xC8).B(0x0A);
            foreach (string k in infoKeys)
                b.Lnts(a.Info(k));
            b.WL(0).B(0).B(a.AuthRequired ? 0 : 1).B(s != null && (s.status & 0x00010000) != 0 ? 1 : 0).B(0).B(0);
            MetaReply(reqid, 1, 0x7DA, seq, b.Data);
            MetaReply(reqid, 1, 0x7DA, seq, new Pkt().WL(0xDC).B(0x0A).WL(0).B(0).Lnts("").WL(0).B(0).B(0).B(0).B(0).B(0).WL(0).Lnts("").Lnts("").WL(0).B(0).Data);
            MetaReply(reqid, 0, 0x7DA, seq, new Pkt().WL(0xE6).B(0x0A).Lnts(a.Info("about")).Data);
        }

        /// <summary>
        /// (15,03) TLV1: length, own UIN, reply type, the request's sequence, data (little-endian).
        /// </summary>
        void MetaReply(uint reqid, int flags, int type, int seq, byte[] data)
        {
            Pkt p = new Pkt().WL(8 + data.Length).DL(uint.Parse(uin)).WL(type).WL(seq).Raw(data);
            Snac(0x15, 0x03, flags, reqid, new Pkt().Tlv(1, p.Data).Data);
        }
    }
}
