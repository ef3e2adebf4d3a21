// Stand-in for an ICQ/OSCAR login and session server, for running and testing callaNix here:
// the listener on 127.0.0.1 (login and session on one port), the table of online users, the
// login cookies and the presence rules.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IcqServer
{
    public class OscarServer
    {
        /// <summary>
        /// Held while a FLAP is handled, so all state changes run one at a time.
        /// </summary>
        public readonly object sync = new object();
        public Dictionary<string, Account> accounts;
        /// <summary>
        /// UIN -> its session connection (signed on, maybe not yet ready).
        /// </summary>
        public Dictionary<string, Session> online = new Dictionary<string, Session>();
        /// <summary>
        /// Cookie (hex) -> UIN; each is used once.
        /// </summary>
        public Dictionary<string, string> cookies = new Dictionary<string, string>();
        public List<Session> all = new List<Session>();
        public Random rnd = new Random();
        public int port;
        TcpListener listener;

        public OscarServer(string accountsFile)
        {
            accounts = Account.LoadAll(accountsFile);
        }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 = any free port) and returns the bound port.
        /// </summary>
        public int Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Thread t = new Thread(Accept);
            t.IsBackground = true;
            t.Start();
            return this.port;
        }

        public void Stop()
        {
            listener.Stop();
            lock (sync)
            {
                foreach (Session s in all.ToArray())
                    s.Close();
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    Session s = new Session(this, listener.AcceptSocket());
                    lock (sync)
                        all.Add(s);
                    Thread t = new Thread(s.Run);
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public byte[] NewCookie(string uin)
        {
            byte[] c = new byte[32];
            rnd.NextBytes(c);
            cookies[Wire.Hex(c)] = uin;
            return c;
        }

        /// <summary>
        /// The session of a UIN once its client is ready, else null.
        /// </summary>
        public Session Ready(string uin)
        {
            Session s;
            return online.TryGetValue(uin, out s) && s.ready ? s : null;
        }

        /// <summary>
        /// Tells watcher w about u: (03,0B) when w lists u and may see it (again when forced),
        /// (03,0C) when w saw u and may no longer.
        /// </summary>
        public void Update(Session u, Session w, bool force)
        {
            if (!w.ready)
                return;
            if (u.ready && w.Lists(u.uin) && u.acct.Allows(w.uin)
                && (!u.Invisible || u.acct.Has(w.uin, 2) || u.visible.Contains(w.uin)))
            {
                if (w.shown.Add(u.uin) || force)
                    w.Snac(3, 0x0B, 0, 0, u.UserInfo(false));
            }
            else if (w.shown.Remove(u.uin))
                w.Hide(u.uin);
        }

        /// <summary>
        /// u changed (status, caps, lists): update everyone watching it.
        /// </summary>
        public void Announce(Session u, bool force)
        {
            foreach (Session w in online.Values)
                if (w != u)
                    Update(u, w, force);
        }

        /// <summary>
        /// w's lists changed or it became ready: show it the buddies it may see now.
        /// </summary>
        public void Look(Session w)
        {
            foreach (Session u in online.Values)
                if (u != w)
                    Update(u, w, false);
        }

        /// <summary>
        /// A session signs on: an older one of the same UIN gets ch4 TLV9=1 and is dropped.
        /// </summary>
        public void Register(Session s)
        {
            Session old;
            if (online.TryGetValue(s.uin, out old))
            {
                old.Send(4, new Pkt().TlvW(9, 1).Data);
                Gone(old);
                old.Finish();
            }
            online[s.uin] = s;
        }

        /// <summary>
        /// A session ends: if it is the UIN's current one, its watchers get (03,0C).
        /// </summary>
        public void Gone(Session s)
        {
            Session cur;
            if (!online.TryGetValue(s.uin, out cur) || cur != s)
                return;
            online.Remove(s.uin);
            foreach (Session w in online.Values)
                if (w.shown.Remove(s.uin))
                    w.Hide(s.uin);
        }
    }
}
