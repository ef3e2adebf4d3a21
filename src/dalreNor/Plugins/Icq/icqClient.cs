/*
 * Runs one ICQ account over OSCAR. Connect starts a background thread that logs in at the login
 * server with either an MD5 key or a roasted password, reconnects to the BOS address in the reply,
 * and then loops reading FLAPs and dispatching each SNAC by family and subtype. The handshake
 * moves from rate info through the server list (family 0x13) to Finish, which sends capabilities,
 * status and client-ready and marks the client online. Public methods called on other threads
 * build packets and write them through SendFlap under send_lock, while ssi_lock guards ssi_items.
 * The session counter lets a stale thread, timer or reconnect see that its connection was replaced
 * and stop. Server-list edits go out as transactions whose request ids are kept until the (13,0E)
 * result applies them locally, and results reach the rest of the program only through the four
 * events and Global.Contacts.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using dalreNor.Core;
using dalreNor.common;

namespace dalreNor.Plugins.Icq
{
    /// <summary>
    /// One ICQ account speaking OSCAR (FLAP, SNAC, TLV) over TCP. The methods run on the caller's
    /// thread and never wait for the network; the events are raised from the network thread.
    /// </summary>
    public class icqClient
    {
        /// <summary>
        /// The owning plugin: contacts this client creates or merges get it as owner, and Find
        /// matches only contacts owned by it.
        /// </summary>
        public IcqPlugin parent;
        /// <summary>
        /// Raised by Notice with a dalreNorProtocolStatusMessage. SendStatus and a few SNAC
        /// handlers raise it on the caller's thread or the timer's thread, not only the network
        /// thread.
        /// </summary>
        public event dalreNorEvent OnProtocolNotify;
        /// <summary>
        /// Raised once per dropped session by Drop, with a dalreNorNetworkErrorMessage whose
        /// ErrorString is a language key suffix or an exception message.
        /// </summary>
        public event dalreNorEvent OnNetworkError;
        /// <summary>
        /// Raised with the ContactItem whose status, typing flag, capabilities or authorization
        /// state changed.
        /// </summary>
        public event dalreNorEvent OnContactChangeStatus;
        /// <summary>
        /// Raised by Deliver with a dalreNorMessage for text, info replies and status texts alike.
        /// </summary>
        public event dalreNorEvent OnIncomingMessage;

        /// <summary>
        /// loginPort serves both the login server and the BOS connection when the BOS address in
        /// the auth reply has no ":port". loginUIN must parse as a number, because SendMeta sends
        /// it as a dword.
        /// </summary>
        public string loginUIN = "", loginPass = "", loginServer = "login.icq.com", loginPort = "5190";
        /// <summary>
        /// settings_serverlist and settings_disablesrvlist together decide UseSsi.
        /// settings_autoreconnect is read only by Drop.
        /// </summary>
        public bool settings_autoreconnect = true, settings_connectviaproxy, settings_disablesrvlist, settings_serverlist = true;
        /// <summary>
        /// settings_SendKA makes Finish start the keepalive timer. settings_public_utf8_property
        /// adds the UTF-8 capability in Caps.
        /// </summary>
        public bool settings_SendKA, settings_use_utf8_if_possible = true, settings_public_utf8_property = true;
        /// <summary>
        /// use_md5_login picks the login path. status_showip and status_webaware set the 0x20000
        /// and 0x10000 flags in the status dword. typing_notify_support adds a capability, changes
        /// the ICBM flags and enables handling of (04,14).
        /// </summary>
        public bool use_md5_login = true, status_showip = true, status_webaware, typing_notify_support;
        /// <summary>
        /// settings_changestatus makes a fresh login use settings_autostatus_set instead of Online.
        /// </summary>
        public bool settings_enable_connect_timeout = true, settings_changestatus;
        /// <summary>
        /// A proxy type of "http" selects HttpConnect; any other value selects SOCKS5. The proxy
        /// port is parsed with int.Parse at each connect.
        /// </summary>
        public string settings_proxytype = "socks5", settings_proxyaddress = "", settings_proxyport = "";
        /// <summary>
        /// An empty proxy login means no proxy authentication is offered on either proxy type.
        /// </summary>
        public string settings_proxylogin = "", settings_proxypass = "";
        /// <summary>
        /// The keepalive values and the connect timeout are in seconds. settings_codepage is loaded
        /// into cp at the start of each Run.
        /// </summary>
        public int settings_KA_interval = 30, settings_KA_Timeout = 180, settings_connect_timeout = 7, settings_codepage = 1251;
        /// <summary>
        /// Compared in Merge with the first byte of the server's 0xCA TLV, and written there by
        /// PrivacyItem.
        /// </summary>
        public icqPrivacyStatus privacy_status = icqPrivacyStatus.AllowAll;
        /// <summary>
        /// A value above xsNone selects xstatus_caps[(int)xstatus - 1] in Caps and is sent as the
        /// index in xtraz answers.
        /// </summary>
        public icqXStatus xstatus = icqXStatus.xsNone;
        public dalreNorProtocolStatus settings_autostatus_set = dalreNorProtocolStatus.Online;
        /// <summary>
        /// The server list of the current login, replaced at each login.
        /// </summary>
        public SSIItemsCollection ssi_items = new SSIItemsCollection(null, Encoding.UTF8);

        /// <summary>
        /// Capabilities as 32 hex digits: the 0946134x-4C7F-11D1-8222-444553540000 family from
        /// 0x1343 to 0x134E ([6] server relay, [10] ICQ, [11] UTF-8 messages), then typing
        /// notifications [12] and xtraz [13].
        /// </summary>
        public string[] capabilities_def = {
            "094613434C7F11D18222444553540000", "094613444C7F11D18222444553540000",
            "094613454C7F11D18222444553540000", "094613464C7F11D18222444553540000",
            "094613474C7F11D18222444553540000", "094613484C7F11D18222444553540000",
            "094613494C7F11D18222444553540000", "0946134A4C7F11D18222444553540000",
            "0946134B4C7F11D18222444553540000", "0946134C4C7F11D18222444553540000",
            "0946134D4C7F11D18222444553540000", "0946134E4C7F11D18222444553540000",
            "563FC8090B6F41BD9F79422609DFA2F3", "1A093C6CD7FD4EC59D51A6474E34F5A0"
        };

        /// <summary>
        /// The capability announcing each extended status 1..37.
        /// </summary>
        static readonly string[] xstatus_caps = {
            "01D8D7EEAC3B492AA58DD3D877E66B92", "5A581EA1E580430CA06F612298B7E4C7", "83C9B78E77E74378B2C5FB6CFCC35BEC",
            "E601E41C33734BD1BC06811D6C323D81", "8C50DBAE81ED4786ACCA16CC3213C7B7", "3FB0BD36AF3B4A609EEFCF190F6A5A7F",
            "F8E8D7B282C4414290F810C6CE0A89A6", "80537DE2A4674A76B3546DFD075F5EC6", "F18AB52EDC57491D99DC6444502457AF",
            "1B78AE31FA0B4D3893D1997EEEAFB218", "61BEE0DD8BDD475D8DEE5F4BAACF19A7", "488E14898ACA4A0882AA77CE7A165208",
            "107A9A1812324DA4B6CD0879DB780F09", "6F4930984F7C4AFFA27634A03BCEAEA7", "1292E5501B644F66B206B29AF378E48D",
            "D4A611D08F014EC09223C5B6BEC6CCF0", "609D52F8A29A49A6B2A02524C5E9D260", "63627337A03F49FF80E5F709CDE0A4EE",
            "1F7A4071BF3B4E60BC324C5787B04CF1", "785E8C4840D34C65886F04CF3F3F43DF", "A6ED557E6BF744D4A5D4D2E7D95CE81F",
            "12D07E3EF885489E8E97A72A6551E58D", "BA74DB3E9E24434B87B62F6B8DFEE50F", "634F6BD8ADD24AA1AAB9115BC26D05A1",
            "2CE0E4E57C6443709C3A7A1CE878A7DC", "101117C9A3B040F981AC49E159FBD5D4", "160C60BBDD4443F39140050F00E6C009",
            "6443C6AF22604517B58CD7DF8E290352", "16F5B76FA9D240358CC5C084703C98FA", "631436FF3F8A40D0A5CB7B66E051B364",
            "B70867F538254327A1FFCF4CC1939797", "DDCF0EA971954048A9C6413206D6F280", "D4E2B0BA334E4FA598D0117DBF4D3CC8",
            "0072D9084AD143DD91996F026966026F", "CD5643A2C94C4724B52CDC0124A1D0CD", "0AE80A62F27342C1B8F3B9A7AE00024F",
            "3C6F8AD1C9B64E1FA4C2D0E5B7198F26"
        };

        /// <summary>
        /// The OSCAR status code of each dalreNorProtocolStatus (Offline is never sent).
        /// </summary>
        static readonly int[] status_codes = { 0, 0x0000, 0x0001, 0x0013, 0x0005, 0x0011, 0x0020, 0x0100, 0x2001, 0x3000, 0x4000, 0x5000, 0x6000 };
        /// <summary>
        /// The families used and their versions, in pairs.
        /// </summary>
        static readonly int[] families = { 1, 4, 2, 1, 3, 1, 4, 1, 9, 1, 0x13, 4, 0x15, 1 };
        /// <summary>
        /// XORed byte by byte over the UTF-8 password in the non-MD5 login, cycling every 16 bytes.
        /// </summary>
        static readonly byte[] roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };
        /// <summary>
        /// Written as 16 bytes by Ext at the start of the xtraz plugin part.
        /// </summary>
        const string xtraz_plugin = "3B60B3EFD82A6C45A4E09C5A5E67E865";
        /// <summary>
        /// Milliseconds the reconnect thread in Drop sleeps before calling Start(true).
        /// </summary>
        const int reconnect_delay = 5000;

        /// <summary>
        /// The current connection, first to the login server and then to BOS. It is swapped by Use
        /// and set to null by Close, both under send_lock, so SendFlap silently drops packets while
        /// there is no connection.
        /// </summary>
        Socket sock;
        /// <summary>
        /// send_lock serializes whole FLAP writes and guards sock and flap_seq. ssi_lock guards
        /// ssi_items against the network thread replacing or editing it while callers read it.
        /// </summary>
        object send_lock = new object(), ssi_lock = new object();
        /// <summary>
        /// flap_seq is the FLAP sequence. reqid feeds NextId and keys ssi_actions. meta_seq feeds
        /// NextMeta and keys info_requests. rx and tx count FLAPs received and sent since Start,
        /// and Notice reports them.
        /// </summary>
        int flap_seq, reqid, meta_seq, rx, tx;
        /// <summary>
        /// Bumped by each connect and disconnect: a network thread whose number is stale ends
        /// quietly.
        /// </summary>
        int session;
        /// <summary>
        /// connecting and online are guarded by lock(this). keep_status is true only for an
        /// automatic reconnect, so Finish keeps own_status instead of the configured start status.
        /// </summary>
        bool connecting, online, keep_status;
        /// <summary>
        /// The status last requested. SendStatus stores it even when offline, but only a reconnect
        /// carries it over, because Connect's Finish replaces it.
        /// </summary>
        dalreNorProtocolStatus own_status = dalreNorProtocolStatus.Online;
        /// <summary>
        /// Time of the last FLAP received, checked by KeepAlive and reset by Finish so the first
        /// check counts from going online.
        /// </summary>
        DateTime last_rx;
        /// <summary>
        /// Created in Finish only when settings_SendKA is set, so Close checks it for null before
        /// disposing it.
        /// </summary>
        Timer ka_timer;
        Encoding cp = Encoding.Default;
        Random rnd = new Random();
        SSIItemsCollection new_items;
        /// <summary>
        /// ssi_actions maps a request id to its pending SSI_ActionData until (13,0E) arrives.
        /// info_requests maps a meta sequence to the contact info being filled.
        /// </summary>
        Hashtable ssi_actions = new Hashtable(), info_requests = new Hashtable();

        /// <summary>
        /// A refusal by the server; Message is the "[error]" language key suffix.
        /// </summary>
        class LoginRefused : Exception
        {
            /// <summary>
            /// Run turns this into a ProtocolError drop, which Drop never follows with a reconnect.
            /// </summary>
            public LoginRefused(string key) : base(key)
            {
            }
        }

        /// <summary>
        /// True only between a completed Finish and the next Close.
        /// </summary>
        public bool isOnline
        {
            get { return online; }
        }

        bool UseSsi
        {
            // The server list is used only when it is enabled and not disabled; otherwise Finish
            // runs as soon as the rate info arrives.
            get { return settings_serverlist && !settings_disablesrvlist; }
        }

        #region Connection

        /// <summary>
        /// Starts a login on its own thread; ignored while connecting or online.
        /// </summary>
        public void Connect()
        {
            // keep is false, so Finish chooses the start status from the settings.
            Start(false);
        }

        void Start(bool keep)
        {
            // The flags are set under the lock before the thread starts, so a second call in the
            // meantime returns at the connecting check.
            int gen;
            lock (this)
            {
                if (connecting || online)
                    return;
                connecting = true;
                keep_status = keep;
                // The new number makes every older thread, timer and pending reconnect stale.
                gen = ++session;
                rx = tx = 0;
            }
            Thread t = new Thread(Run);
            // A background thread does not keep the process alive on exit.
            t.IsBackground = true;
            t.Start(gen);
        }

        void Run(object o)
        {
            // Every later Use, Close and Drop of this thread compares gen with session.
            int gen = (int)o;
            try
            {
                // Reading the code page here lets a change take effect at the next login.
                cp = Encoding.GetEncoding(settings_codepage);
                Hashtable res = Login(gen);
                // TLV 8 of the auth reply carries an error code, TLV 5 the BOS address and TLV 6
                // the cookie that is sent back on the new connection.
                if (res[8] != null)
                    throw new LoginRefused(LoginError(new OscarReader((byte[])res[8]).W()));
                // "host:5190" gives bos[0] = "host" and port 5190; an address without a colon
                // falls back to loginPort.
                string[] bos = Encoding.ASCII.GetString((byte[])res[5]).Split(':');
                Notice(dalreNorProtocolState.ConnectingState, "[cs]bos", dalreNorProtocolStatus.Offline);
                Socket s = Open(bos[0], bos.Length > 1 ? int.Parse(bos[1]) : int.Parse(loginPort));
                // Use closes the login socket as it installs the BOS one.
                Use(gen, s);
                // The channel-1 sign-on: version dword 1 followed by the cookie as TLV 6.
                SendFlap(1, new OscarPacket().D(1).Tlv(6, (byte[])res[6]).Data);
                // The loop ends only by an exception: ReadExact throws when the socket closes,
                // Close on another thread makes Receive fail, or a ch4 frame arrives.
                while (true)
                {
                    byte[] data;
                    int ch = ReadFlap(s, out data);
                    if (ch == 4)
                    {
                        // TLV 9 in a ch4 frame is reported as "otherlogin"; as a refusal it is not
                        // retried.
                        if (new OscarReader(data).Tlvs(-1)[9] != null)
                            throw new LoginRefused("otherlogin");
                        throw new IOException("closed by the server");
                    }
                    // Keepalive (ch5) and other channels are read and ignored.
                    if (ch != 2)
                        continue;
                    // A SNAC that fails to parse is logged and skipped, so it does not end the
                    // session.
                    try
                    {
                        Snac(gen, new OscarReader(data));
                    }
                    catch (Exception e)
                    {
                        ConfigParser.Instance.LogException("icqClient.Snac", e);
                    }
                }
            }
            catch (LoginRefused e)
            {
                // Drop stays silent when gen is stale. This covers a user disconnect and the
                // ObjectDisposedException that Use throws for a replaced session.
                Drop(gen, dalreNorNetworkStatus.ProtocolError, e.Message);
            }
            catch (Exception e)
            {
                Drop(gen, dalreNorNetworkStatus.NetworkError, e.Message);
            }
        }

        /// <summary>
        /// The authorization step (MD5 key or roasted password); returns the answer's TLVs.
        /// </summary>
        Hashtable Login(int gen)
        {
            Notice(dalreNorProtocolState.ConnectingState, "[cs]connecting", dalreNorProtocolStatus.Offline);
            // The login socket is registered through Use so that Close can abort it during the
            // login.
            Socket s = Open(loginServer, int.Parse(loginPort));
            Use(gen, s);
            Notice(dalreNorProtocolState.ConnectingState, "[cs]auth", dalreNorProtocolStatus.Offline);
            byte[] uin = Encoding.ASCII.GetBytes(loginUIN), pass = Encoding.UTF8.GetBytes(loginPass);
            // Client identity TLVs, appended raw to the final login packet on both paths.
            byte[] id = new OscarPacket().Tlv(3, Encoding.ASCII.GetBytes("ICQBasic")).Tlv(0x16, new byte[] { 1, 0x0A })
                .Tlv(0x17, new byte[] { 0, 0x14 }).Tlv(0x18, new byte[] { 0, 0x34 }).Tlv(0x19, new byte[] { 0, 0 })
                .Tlv(0x1A, new byte[] { 0x0C, 0x18 }).Tlv(0x14, new byte[] { 0, 0, 0x04, 0x3D })
                .Tlv(0x0F, Encoding.ASCII.GetBytes("en")).Tlv(0x0E, Encoding.ASCII.GetBytes("us")).Data;
            byte[] data;
            if (!use_md5_login)
            {
                // A password byte at position 17 is XORed with roast[1].
                byte[] roasted = new byte[pass.Length];
                for (int i = 0; i < pass.Length; i++)
                    roasted[i] = (byte)(pass[i] ^ roast[i % roast.Length]);
                SendFlap(1, new OscarPacket().D(1).Tlv(1, uin).Tlv(2, roasted).Raw(id).Data);
                // The answer to a roasted login comes as a ch4 frame; frames on other channels are
                // discarded until it arrives.
                while (ReadFlap(s, out data) != 4)
                    ;
                return new OscarReader(data).Tlvs(-1);
            }
            // The MD5 path: a bare channel-1 hello, then (17,06) asking for a key for the UIN.
            SendFlap(1, new OscarPacket().D(1).Data);
            SendSnac(0x17, 0x06, new OscarPacket().Tlv(1, uin).Data);
            OscarReader r = ReadAuthSnac(s, 0x07);
            // (17,07) carries a word length followed by the key.
            byte[] key = r.Raw(r.W());
            // The hash covers key, password bytes and the fixed string in that order, and is sent
            // as TLV 0x25 of (17,02).
            byte[] hash = MD5.Create().ComputeHash(new OscarPacket().Raw(key).Raw(pass)
                .Raw(Encoding.ASCII.GetBytes("AOL Instant Messenger (SM)")).Data);
            SendSnac(0x17, 0x02, new OscarPacket().Tlv(1, uin).Tlv(0x25, hash).Raw(id).Data);
            return ReadAuthSnac(s, 0x03).Tlvs(-1);
        }

        /// <summary>
        /// The next family-0x17 SNAC, positioned at its data; any other subtype is a refusal.
        /// </summary>
        OscarReader ReadAuthSnac(Socket s, int sub)
        {
            byte[] data;
            // Non-SNAC frames are skipped. The first word read below is the family and is not
            // checked.
            while (ReadFlap(s, out data) != 2)
                ;
            OscarReader r = new OscarReader(data);
            r.W();
            if (r.W() != sub)
                throw new LoginRefused("auth_other");
            // Skips the SNAC flags word and the request id dword.
            r.Raw(6);
            return r;
        }

        /// <summary>
        /// Maps the TLV 8 code to an "[error]" key suffix: 0x05 gives "auth_password", 0x18 gives
        /// "auth_rate", and unknown codes give "auth_other".
        /// </summary>
        static string LoginError(int code)
        {
            switch (code)
            {
                case 0x01: case 0x04: case 0x05: return "auth_password";
                case 0x07: case 0x08: return "auth_uin";
                case 0x18: case 0x1D: return "auth_rate";
                default: return "auth_other";
            }
        }

        /// <summary>
        /// A TCP connection to host:port, through the proxy when set; the connect and the proxy
        /// handshake are bounded by the connect timeout.
        /// </summary>
        Socket Open(string host, int port)
        {
            // With the timeout disabled, ms is Timeout.Infinite (-1), and WaitOne then waits
            // without limit.
            int ms = settings_enable_connect_timeout ? settings_connect_timeout * 1000 : Timeout.Infinite;
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Through a proxy the TCP connection goes to the proxy, and host and port are passed
            // on in the handshake.
            IAsyncResult ar = settings_connectviaproxy
                ? s.BeginConnect(settings_proxyaddress, int.Parse(settings_proxyport), null, null)
                : s.BeginConnect(host, port, null, null);
            // On timeout the socket is closed and a TimeoutException is thrown; Run reports it as
            // a NetworkError, so an automatic reconnect can follow.
            if (!ar.AsyncWaitHandle.WaitOne(ms))
            {
                s.Close();
                throw new TimeoutException("connect timeout");
            }
            // EndConnect throws a refused or failed connect.
            s.EndConnect(ar);
            if (!settings_connectviaproxy)
                return s;
            // Math.Max turns Infinite into 0, which means no receive timeout, so a handshake is
            // bounded only while the connect timeout is on.
            s.ReceiveTimeout = Math.Max(ms, 0);
            if (settings_proxytype == "http")
                HttpConnect(s, host, port);
            else
                Socks5(s, host, port);
            // Reset so OSCAR reads block indefinitely; silence is detected by KeepAlive instead.
            s.ReceiveTimeout = 0;
            return s;
        }

        /// <summary>
        /// RFC 1928 CONNECT by name, with the RFC 1929 login when one is set.
        /// </summary>
        void Socks5(Socket s, string host, int port)
        {
            // The greeting offers no authentication (0), plus username/password (2) only when a
            // login is set.
            s.Send(settings_proxylogin != "" ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
            byte[] r = ReadExact(s, 2);
            // When the proxy picks method 2, the version-1 subnegotiation sends length-prefixed
            // user and password, and its reply replaces r.
            if (r[1] == 2)
            {
                byte[] u = Encoding.UTF8.GetBytes(settings_proxylogin), p = Encoding.UTF8.GetBytes(settings_proxypass);
                s.Send(new OscarPacket().B(1).B(u.Length).Raw(u).B(p.Length).Raw(p).Data);
                r = ReadExact(s, 2);
            }
            // After the greeting only method 0 passes this check, and after the subnegotiation
            // only status 0 passes; any other value, including 0xFF, is a refusal.
            if (r[1] != 0)
                throw new IOException("socks5 login refused");
            // CONNECT with address type 3 (a domain name): a length byte, the name, then the port
            // as a big-endian word.
            s.Send(new OscarPacket().B(5).B(1).B(0).B(3).B(host.Length).Raw(Encoding.ASCII.GetBytes(host)).W(port).Data);
            r = ReadExact(s, 4);
            if (r[1] != 0)
                throw new IOException("socks5 connect refused: " + r[1]);
            // Discards the bound address and port: an IPv4 reply reads 4 + 2 = 6 more bytes, IPv6
            // reads 18, and a domain reads its length byte and then length + 2.
            ReadExact(s, (r[3] == 1 ? 4 : r[3] == 4 ? 16 : ReadExact(s, 1)[0]) + 2);
        }

        void HttpConnect(Socket s, string host, int port)
        {
            // Basic authorization carries base64 of "login:pass".
            string req = "CONNECT " + host + ":" + port + " HTTP/1.0\r\nHost: " + host + ":" + port + "\r\n";
            if (settings_proxylogin != "")
                req += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings_proxylogin + ":" + settings_proxypass)) + "\r\n";
            s.Send(Encoding.ASCII.GetBytes(req + "\r\n"));
            // The header is read a byte at a time up to the blank line, so no OSCAR byte after it
            // is consumed.
            string head = "";
            while (!head.EndsWith("\r\n\r\n"))
                head += (char)ReadExact(s, 1)[0];
            // The status code is the second space-separated token: "HTTP/1.0 200 Connection
            // established" passes, and anything else puts the first line in the error.
            if (head.Split(' ')[1] != "200")
                throw new IOException("proxy: " + head.Split('\r')[0]);
        }

        /// <summary>
        /// Makes s the connection of session gen; a stale session closes it and ends.
        /// </summary>
        void Use(int gen, Socket s)
        {
            // Under send_lock, so no SendFlap writes to a socket that is half swapped.
            lock (send_lock)
            {
                // A session closed while this socket was connecting: the new socket is closed and
                // the throw ends Run, whose Drop then finds gen stale.
                if (gen != session)
                {
                    s.Close();
                    throw new ObjectDisposedException("session");
                }
                if (sock != null)
                    sock.Close();
                sock = s;
                // Each connection starts its FLAP sequence at a random value below 0x8000.
                flap_seq = rnd.Next(0x8000);
            }
        }

        static byte[] ReadExact(Socket s, int n)
        {
            byte[] b = new byte[n];
            // Receive can return fewer bytes than asked, hence the loop. A return of 0 means the
            // peer closed, and n = 0 returns an empty array without receiving.
            for (int got = 0, k; got < n; got += k)
                if ((k = s.Receive(b, got, n - got, SocketFlags.None)) == 0)
                    throw new IOException("connection closed");
            return b;
        }

        int ReadFlap(Socket s, out byte[] data)
        {
            // The header is the 0x2A marker (not checked), the channel, a sequence word and a
            // big-endian length. "2A 02 .. .. 00 10" reads 16 data bytes and returns channel 2.
            byte[] h = ReadExact(s, 6);
            data = ReadExact(s, h[4] << 8 | h[5]);
            rx++;
            last_rx = DateTime.Now;
            return h[1];
        }

        /// <summary>
        /// A failed send closes the connection, so the network thread reports the drop.
        /// </summary>
        void SendFlap(int ch, byte[] data)
        {
            // The whole frame, including flap_seq++, is built under the lock, so sequence order
            // equals wire order across threads.
            lock (send_lock)
            {
                if (sock == null)
                    return;
                try
                {
                    sock.Send(new OscarPacket().B(0x2A).B(ch).W(flap_seq++).W(data.Length).Raw(data).Data);
                    tx++;
                }
                catch (Exception)
                {
                    // Closing makes the network thread's Receive fail, and that thread reports the
                    // drop.
                    sock.Close();
                }
            }
        }

        int NextId()
        {
            // The mask keeps ids positive after wraparound. The id keys ssi_actions and comes back
            // in the (13,0E) header.
            return Interlocked.Increment(ref reqid) & 0x7FFFFFFF;
        }

        /// <summary>
        /// SNAC header: family, subtype, flags 0 and the request id. Send calls this directly
        /// because it must know the id before sending.
        /// </summary>
        void Snac(int fam, int sub, int id, byte[] body)
        {
            SendFlap(2, new OscarPacket().W(fam).W(sub).W(0).D(id).Raw(body).Data);
        }

        void SendSnac(int fam, int sub, byte[] body)
        {
            Snac(fam, sub, NextId(), body);
        }

        /// <summary>
        /// Signs off (normal: ChangeProtocolState Offline only) or reports a drop (NetworkError,
        /// Offline, then a reconnect when settings_autoreconnect).
        /// </summary>
        public void SrvDisconnect(bool normal)
        {
            // A non-normal disconnect takes the Drop path, so the error event and an automatic
            // reconnect follow as for a lost connection.
            if (!normal)
                Drop(session, dalreNorNetworkStatus.NetworkError, "disconnected");
            else if (Close(session))
                Notice(dalreNorProtocolState.ChangeProtocolState, "", dalreNorProtocolStatus.Offline);
        }

        /// <summary>
        /// Ends session gen (ch4, close) and cancels its pending reconnect; true if it was
        /// connecting or online.
        /// </summary>
        bool Close(int gen)
        {
            bool was;
            lock (this)
            {
                // Only the current session can be closed, and only once.
                if (gen != session)
                    return false;
                // Incrementing here makes every thread, timer and reconnect holding the old number
                // stale.
                session++;
                was = connecting || online;
                connecting = online = false;
            }
            if (ka_timer != null)
                ka_timer.Dispose();
            // The ch4 sign-off goes out before the socket is shut down; without a socket SendFlap
            // does nothing.
            SendFlap(4, new byte[0]);
            lock (send_lock)
            {
                if (sock != null)
                {
                    try
                    {
                        // Shutdown can throw on a socket already closed by a failed send; that is
                        // ignored.
                        sock.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                    sock.Close();
                }
                sock = null;
            }
            // ICQ contacts are set offline only when there was an active session.
            if (was)
                Global.Contacts.SetStatus("ICQ", dalreNorProtocolStatus.Offline);
            return was;
        }

        void Drop(int gen, dalreNorNetworkStatus kind, string error)
        {
            // A session that is stale or already closed reports nothing, so each drop is reported
            // once.
            if (!Close(gen))
                return;
            dalreNorNetworkErrorMessage m = new dalreNorNetworkErrorMessage();
            m.protocol = "ICQ";
            m.status = kind;
            m.ErrorString = error;
            OnNetworkError?.Invoke(m);
            Notice(dalreNorProtocolState.ChangeProtocolState, "", dalreNorProtocolStatus.Offline);
            // Only NetworkError reconnects; refused logins and "otherlogin" stay offline.
            if (kind != dalreNorNetworkStatus.NetworkError || !settings_autoreconnect)
                return;
            // This is session after Close's increment. Any Connect, Close or Drop during the sleep
            // changes it and cancels the restart.
            int next = session;
            Notice(dalreNorProtocolState.ConnectingState, "[cs]reconnect", dalreNorProtocolStatus.Offline);
            Thread t = new Thread(delegate ()
            {
                Thread.Sleep(reconnect_delay);
                if (next == session)
                    Start(true);
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// A ch5 FLAP every settings_KA_interval; settings_KA_Timeout without input is a drop.
        /// </summary>
        void KeepAlive(object o)
        {
            // Runs on a timer thread with gen as its state. Any received FLAP resets last_rx, so
            // with an interval of 30 and a timeout of 180 a silent link is dropped at the first
            // tick after 180 s, at most about 210 s after the last input.
            if ((DateTime.Now - last_rx).TotalSeconds > settings_KA_Timeout)
                Drop((int)o, dalreNorNetworkStatus.NetworkError, "timeout");
            else
                SendFlap(5, new byte[0]);
        }

        #endregion

        #region Session

        void Snac(int gen, OscarReader r)
        {
            // Bit 0 of the SNAC flags means more parts follow; Roster and Meta use it.
            int fam = r.W(), sub = r.W(), flags = r.W();
            int id = (int)r.D();
            // The key joins family and subtype: family 0x13 subtype 0x06 gives 0x130006.
            switch (fam << 16 | sub)
            {
                // (01,03) lists the server's families; the answer (01,17) gives ours with their
                // versions.
                case 0x010003:
                    OscarPacket v = new OscarPacket();
                    foreach (int f in families)
                        v.W(f);
                    SendSnac(1, 0x17, v.Data);
                    break;
                // (01,18) acknowledges the versions; the client then asks for rate info with
                // (01,06).
                case 0x010018:
                    SendSnac(1, 0x06, new byte[0]);
                    break;
                // (01,07): the class count is read and the ids are acknowledged from count down to
                // 1 (count 5 sends 5, 4, 3, 2, 1). Own info, locate, buddy, ICBM and privacy
                // rights are then requested.
                case 0x010007:
                    OscarPacket ack = new OscarPacket();
                    for (int i = r.W(); i > 0; i--)
                        ack.W(i);
                    SendSnac(1, 0x08, ack.Data);
                    SendSnac(1, 0x0E, new byte[0]);
                    SendSnac(2, 0x02, new byte[0]);
                    SendSnac(3, 0x02, new byte[0]);
                    SendSnac(4, 0x04, new byte[0]);
                    SendSnac(9, 0x02, new byte[0]);
                    // Without the server list, ssi_items is emptied and the client goes online at
                    // once; with it, Finish waits until Roster has the whole list.
                    if (!UseSsi)
                    {
                        ssi_items = new SSIItemsCollection(null, Encoding.UTF8);
                        Finish(gen);
                        break;
                    }
                    SendSnac(0x13, 0x02, new byte[0]);
                    SendSnac(0x13, 0x04, new byte[0]);
                    break;
                case 0x130006:
                    Roster(gen, r, flags);
                    break;
                case 0x03000B:
                    Presence(r);
                    break;
                case 0x03000C:
                    ContactItem ci = Find(r.Buin());
                    if (ci == null)
                        break;
                    // An unknown sender is ignored. Going offline also clears the typing flag.
                    ci.status = dalreNorProtocolStatus.Offline;
                    ci.nsave["TypingNotify"] = "OFF";
                    OnContactChangeStatus?.Invoke(ci);
                    break;
                case 0x040007:
                    Message(r);
                    break;
                case 0x04000B:
                    ClientReply(r);
                    break;
                case 0x040014:
                    // Skips the 8-byte cookie and the 2-byte channel before the UIN; a nonzero
                    // state word means typing.
                    r.Raw(10);
                    ci = Find(r.Buin());
                    if (ci == null || !typing_notify_support)
                        break;
                    ci.nsave["TypingNotify"] = r.W() != 0 ? "ON" : "OFF";
                    OnContactChangeStatus?.Invoke(ci);
                    break;
                case 0x13000E:
                    // Only the first result word of the data is read.
                    SsiResult(id, r.W());
                    break;
                case 0x130019:
                    string uin = r.Buin();
                    // (13,19) is an incoming authorization request with a length-prefixed reason
                    // in the code page.
                    AuthNotice(uin, 6, cp.GetString(r.Raw(r.W())), Now());
                    break;
                case 0x13001B:
                    uin = r.Buin();
                    int grant = r.B();
                    // A grant byte of 1 maps to type 8 (granted); any other value maps to 7
                    // (denied).
                    AuthNotice(uin, grant == 1 ? 8 : 7, cp.GetString(r.Raw(r.W())), Now());
                    break;
                case 0x150003:
                    // TLV 1 holds the meta reply; the flags travel along for multi-part info
                    // replies.
                    Meta(new OscarReader((byte[])r.Tlvs(-1)[1]), flags);
                    break;
            }
        }

        /// <summary>
        /// After the server list: capabilities, status, client ready, local contacts, offline
        /// messages; then online.
        /// </summary>
        void Finish(int gen)
        {
            // (13,07) activates the server list and is sent only when it was loaded.
            if (UseSsi)
                SendSnac(0x13, 0x07, new byte[0]);
            SendSnac(2, 0x04, Caps());
            // The ICBM parameters: channel 0, flags 0x0B with typing support or 0x03 without, a
            // maximum message size of 8000 and warning levels of 999.
            SendSnac(4, 0x02, new OscarPacket().W(0).D(typing_notify_support ? 0x0B : 0x03).W(8000).W(999).W(999).D(0).Data);
            // A fresh login picks the configured or Online status; a reconnect keeps the previous
            // one.
            if (!keep_status)
                own_status = settings_changestatus ? settings_autostatus_set : dalreNorProtocolStatus.Online;
            StatusPackets();
            OscarPacket ready = new OscarPacket();
            // Client ready: each family and its version, followed by the same tool id and tool
            // version words.
            for (int i = 0; i < families.Length; i += 2)
                ready.W(families[i]).W(families[i + 1]).W(0x0110).W(0x08E4);
            SendSnac(1, 0x02, ready.Data);
            OscarPacket local = new OscarPacket();
            lock (ssi_lock)
            {
                // Contacts of this plugin that are missing from the server list go to the
                // client-side buddy list (03,04), so their presence still arrives. ToArray
                // iterates over a snapshot.
                foreach (ContactItem ci in Global.Contacts.Items.ToArray())
                    if (ci.options["Proto"] == "ICQ" && ci.owner == parent && ssi_items.FindItem(ci.ID, icqSSIType.Buddy) == null)
                        local.Buin(ci.ID);
            }
            if (local.Data.Length > 0)
                SendSnac(3, 0x04, local.Data);
            // Meta type 0x3C asks for the offline messages, which Meta then receives as type 0x41
            // and 0x42.
            SendMeta(0x3C, NextMeta(), new byte[0]);
            lock (this)
            {
                // If Close ran during the handshake, the client stays offline with no timer and no
                // notice.
                if (gen != session)
                    return;
                connecting = false;
                online = true;
            }
            last_rx = DateTime.Now;
            if (settings_SendKA)
                ka_timer = new Timer(KeepAlive, gen, settings_KA_interval * 1000, settings_KA_interval * 1000);
            Notice(dalreNorProtocolState.ChangeProtocolState, "", own_status);
        }

        /// <summary>
        /// Sets the own status: (09,05) with the InvList contacts first when Invisible, then
        /// (01,1E).
        /// </summary>
        public void SendStatus(dalreNorProtocolStatus s)
        {
            own_status = s;
            // While offline, nothing is sent and no notice is raised.
            if (!online)
                return;
            StatusPackets();
            Notice(dalreNorProtocolState.ChangeProtocolState, "", s);
        }

        void StatusPackets()
        {
            // For Invisible the contacts marked InvList go out as the visible list (09,05) before
            // the status packet.
            if (own_status == dalreNorProtocolStatus.Invisible)
            {
                OscarPacket vis = new OscarPacket();
                foreach (ContactItem ci in Global.Contacts.Items.ToArray())
                    if (ci.options["Proto"] == "ICQ" && ci.nsave["InvList"] == bool.TrueString)
                        vis.Buin(ci.ID);
                SendSnac(9, 0x05, vis.Data);
            }
            // Status Away with web-aware set gives the dword 0x00010001.
            long flags = (status_webaware ? 0x00010000 : 0) | (status_showip ? 0x00020000 : 0);
            byte[] ip = new byte[4];
            lock (send_lock)
            {
                // The IP is taken from the connection's local endpoint, or left as four zero bytes
                // when showing the IP is off or there is no socket.
                if (status_showip && sock != null)
                    ip = ((IPEndPoint)sock.LocalEndPoint).Address.GetAddressBytes();
            }
            byte[] dc = new OscarPacket().Raw(ip).D(0).B(4).W(8).D(rnd.Next()).D(0x50).D(3).D(0).D(0).D(0).W(0).Data;
            // TLV 6 carries the flags ORed with the status code, and TLV 0x0C the
            // direct-connection block.
            SendSnac(1, 0x1E, new OscarPacket().Tlv(6, new OscarPacket().D(flags | (long)status_codes[(int)own_status]).Data).Tlv(0x0C, dc).Data);
        }

        static dalreNorProtocolStatus Decode(int code)
        {
            int ext = code & 0xF000;
            // The high nibble maps 0x2000..0x6000 to Eating..Working: 0x2000 / 0x1000 = 2, plus
            // FreeForChat (6), gives 8 = Eating, and 0x6000 gives 12 = Working.
            if (ext >= 0x2000 && ext <= 0x6000)
                return (dalreNorProtocolStatus)(ext / 0x1000 + (int)dalreNorProtocolStatus.FreeForChat);
            // The remaining bits are checked in priority order, so the codes sent by StatusPackets
            // decode back to themselves: 0x0013 has bit 0x0002 and gives DND, 0x0011 lacks it and
            // gives Occupied, and 0x0005 gives NA.
            if ((code & 0x0100) != 0)
                return dalreNorProtocolStatus.Invisible;
            if ((code & 0x0002) != 0)
                return dalreNorProtocolStatus.DND;
            if ((code & 0x0010) != 0)
                return dalreNorProtocolStatus.Occupied;
            if ((code & 0x0004) != 0)
                return dalreNorProtocolStatus.NA;
            if ((code & 0x0001) != 0)
                return dalreNorProtocolStatus.Away;
            if ((code & 0x0020) != 0)
                return dalreNorProtocolStatus.FreeForChat;
            return dalreNorProtocolStatus.Online;
        }

        /// <summary>
        /// TLV5 of (02,04): server relay, ICQ, xtraz, UTF-8 and typing as configured, and the
        /// extended status.
        /// </summary>
        byte[] Caps()
        {
            // Server relay, ICQ and xtraz are always announced; UTF-8 and typing depend on the
            // settings.
            OscarPacket p = new OscarPacket().Raw(Hex(capabilities_def[6])).Raw(Hex(capabilities_def[10])).Raw(Hex(capabilities_def[13]));
            if (settings_public_utf8_property)
                p.Raw(Hex(capabilities_def[11]));
            if (typing_notify_support)
                p.Raw(Hex(capabilities_def[12]));
            if (xstatus > icqXStatus.xsNone)
                p.Raw(Hex(xstatus_caps[(int)xstatus - 1]));
            return new OscarPacket().Tlv(5, p.Data).Data;
        }

        public void Set_xStatus(icqXStatus x)
        {
            xstatus = x;
            // While offline only the field changes; Caps reads it again at the next Finish.
            if (online)
                SendSnac(2, 0x04, Caps());
        }

        /// <summary>
        /// (03,0B): status, birthday flag, capabilities and extended status of a listed contact.
        /// </summary>
        void Presence(OscarReader r)
        {
            ContactItem ci = Find(r.Buin());
            r.W();
            // After the UIN come a warning-level word, which is skipped, and a TLV count followed
            // by that many TLVs.
            Hashtable t = r.Tlvs(r.W());
            if (ci == null)
                return;
            // The low word of TLV 6 is the status code; bit 0x00080000 is the birthday flag, so
            // 0x00080001 gives Away with STATUS_BIRTHDAY "True".
            uint st = t[6] == null ? 0 : new OscarReader((byte[])t[6]).D();
            ci.status = Decode((int)(st & 0xFFFF));
            ci.nsave["STATUS_BIRTHDAY"] = ((st & 0x00080000) != 0).ToString();
            // Capabilities are kept as uppercase hex so they can be searched against the
            // constants.
            string caps = t[0x0D] == null ? "" : Hex((byte[])t[0x0D]);
            ci.nsave["CapsList"] = caps;
            int x = Array.FindIndex(xstatus_caps, delegate (string c) { return caps.IndexOf(c) >= 0; });
            // The first xstatus capability found is stored as its number: the fifth entry gives
            // "5", and none found gives "0".
            ci.nsave["XStatus"] = (x + 1).ToString();
            OnContactChangeStatus?.Invoke(ci);
        }

        #endregion

        #region Messages

        /// <summary>
        /// ch1: UCS-2BE when utf8, else the code page; the server stores it if the contact is
        /// offline.
        /// </summary>
        public void SendMessage(string uin, string text, bool utf8)
        {
            // While offline the message is dropped without notice.
            if (!online)
                return;
            byte[] b = (utf8 ? Encoding.BigEndianUnicode : cp).GetBytes(text);
            // Fragment 5 (length 1, value 1) and then fragment 1: its length counts the charset
            // and subcharset words, so "hi" as UCS-2 (4 bytes) gives 8. Charset 2 marks UCS-2 and
            // 3 the code page.
            byte[] frags = new OscarPacket().B(5).B(1).W(1).B(1).B(1).B(1).W(b.Length + 4).W(utf8 ? 2 : 3).W(0).Raw(b).Data;
            SendSnac(4, 0x06, new OscarPacket().Raw(Cookie()).W(1).Buin(uin).Tlv(2, frags).Tlv(3, new byte[0]).Tlv(6, new byte[0]).Data);
        }

        void Message(OscarReader r)
        {
            // The 8-byte cookie, kept for a channel-2 reply.
            byte[] cookie = r.Raw(8);
            int ch = r.W();
            string uin = r.Buin();
            // Skips the warning level; the next line reads and discards the user-info TLVs by
            // their count.
            r.W();
            r.Tlvs(r.W());
            Hashtable t = r.Tlvs(-1);
            lock (ssi_lock)
            {
                // Messages from UINs on the ignore list are dropped before any contact is created.
                if (ssi_items.FindItem(uin, icqSSIType.IgnoreListRecord) != null)
                    return;
            }
            // Channel 1 carries text in TLV 2 and channel 2 a rendezvous block in TLV 5; other
            // channels are ignored.
            if (ch == 1 && t[2] != null)
                Deliver(Contact(uin), MessageText((byte[])t[2]), Now(), dalreNorMessageType.Incoming, null);
            else if (ch == 2 && t[5] != null)
                Rendezvous(cookie, uin, new OscarReader((byte[])t[5]));
        }

        string MessageText(byte[] frags)
        {
            OscarReader r = new OscarReader(frags);
            while (r.More)
            {
                // Each fragment is an id byte, a version byte, a length word and its value.
                int id = r.B();
                r.B();
                byte[] v = r.Raw(r.W());
                if (id == 1)
                    return ((v[0] << 8 | v[1]) == 2 ? Encoding.BigEndianUnicode : cp).GetString(v, 4, v.Length - 4);
            }
            return "";
        }

        /// <summary>
        /// Raises an incoming message (text, info reply or status text) from ci.
        /// </summary>
        void Deliver(ContactItem ci, string text, string time, dalreNorMessageType type, dalreNorContactInfo info)
        {
            // An incoming text also means the contact has stopped typing.
            if (type == dalreNorMessageType.Incoming)
                ci.nsave["TypingNotify"] = "OFF";
            dalreNorMessage m = new dalreNorMessage();
            // frommsg and tomsg are both ci, so either view of the conversation resolves to the
            // contact.
            m.frommsg = m.tomsg = ci;
            m.direction = dalreNorMessageDirection.Incoming;
            m.msgtext = text;
            m.msgtime = time;
            m.type = type;
            m.info = info;
            if (type != dalreNorMessageType.Incoming)
                m.InterfaceNotification = dalreNorMessageNotificationType.Silent;
            OnIncomingMessage?.Invoke(m);
        }

        /// <summary>
        /// (13,19) and (13,1B), live or stored (type 6 request, 7 denied, 8 granted), as text; a
        /// grant clears AuthRequired and 0x0066 of the buddy item.
        /// </summary>
        void AuthNotice(string uin, int type, string reason, string time)
        {
            // An unknown sender is auto-added so the notice has a contact to show in.
            ContactItem ci = Contact(uin);
            string text = ConfigParser.Instance.GetLangValue(type == 6 ? "[plug.icq]authrequest" : type == 8 ? "[plug.icq]authgranted" : "[plug.icq]authdenied");
            if (type == 8)
            {
                // The grant clears AuthRequired at once, but ssi_items changes only when the
                // server confirms the update without 0x66.
                ci.options["AuthRequired"] = null;
                SSI_Item it;
                lock (ssi_lock)
                    it = ssi_items.FindItem(uin, icqSSIType.Buddy);
                if (it != null && Tlv(it, 0x66) != null)
                    Edit(Act(icqSSI_Actions.UpdateBuddy, Copy(it, 0x66), ci, true));
                OnContactChangeStatus?.Invoke(ci);
            }
            // The text shown is "<language text>: reason", or only the language text when there is
            // no reason.
            Deliver(ci, reason == "" ? text : text + ": " + reason, time, dalreNorMessageType.Incoming, null);
        }

        public void SendAuthRequest(ContactItem ci, string reason)
        {
            byte[] b = cp.GetBytes(reason);
            // (13,18): UIN, length-prefixed reason in the code page, then a zero word; nothing is
            // sent while offline.
            if (online)
                SendSnac(0x13, 0x18, new OscarPacket().Buin(ci.ID).W(b.Length).Raw(b).W(0).Data);
        }

        public void SendAuthReply(ContactItem ci, string reason, bool grant)
        {
            byte[] b = cp.GetBytes(reason);
            // (13,1A): UIN, a grant byte, then the length-prefixed reason.
            if (online)
                SendSnac(0x13, 0x1A, new OscarPacket().Buin(ci.ID).B(grant ? 1 : 0).W(b.Length).Raw(b).Data);
        }

        /// <summary>
        /// (03,04): presence of a contact kept off the server list.
        /// </summary>
        public void SendAddedcontact(string uin)
        {
            if (online)
                SendSnac(3, 0x04, new OscarPacket().Buin(uin).Data);
        }

        #endregion

        #region Extended status and away texts

        /// <summary>
        /// Asks uin for its extended-status text (ch2 xtraz); the answer comes as StatusText.
        /// </summary>
        public void Send_XS_Text_Request(string uin)
        {
            if (!online)
                return;
            // One sequence number fills both header slots; ExtMessage on the replying side copies
            // the headers back.
            int seq = NextMeta();
            // Two blocks, each headed by its length (0x1B and 0x0E), which ExtMessage uses to skip
            // them.
            byte[] head = new OscarPacket().WL(0x1B).WL(8).Raw(new byte[16]).W(0).DL(3).B(0).WL(seq)
                .WL(0x0E).WL(seq).Raw(new byte[12]).Data;
            // The inner XML is escaped with SecurityElement.Escape and nested in the outer tags,
            // and CRLF ends it.
            string xml = "<N><QUERY>" + SecurityElement.Escape("<Q><PluginID>srvMng</PluginID></Q>") + "</QUERY><NOTIFY>"
                + SecurityElement.Escape("<srv><id>cAwaySrv</id><req><id>AwayStat</id><trans>1</trans><senderId>" + loginUIN
                + "</senderId></req></srv>") + "</NOTIFY></N>\r\n";
            byte[] cookie = Cookie();
            // Rendezvous type 0 (request), the same cookie, the server-relay capability, TLV 0x0A
            // = 1, an empty 0x0F, and the extended data as TLV 0x2711.
            byte[] rv = new OscarPacket().W(0).Raw(cookie).Raw(Hex(capabilities_def[6])).Tlv(0x0A, new byte[] { 0, 1 })
                .Tlv(0x0F, new byte[0]).Tlv(0x2711, Ext(head, 0x1A, "", xml)).Data;
            SendSnac(4, 0x06, new OscarPacket().Raw(cookie).W(2).Buin(uin).Tlv(5, rv).Data);
        }

        /// <summary>
        /// The 0x2711 data: the two headers, the message part, and the xtraz plugin part when xml
        /// is given.
        /// </summary>
        byte[] Ext(byte[] head, int type, string msg, string xml)
        {
            // The message is null-terminated and its length counts the null, so "" is sent as
            // length 1 and one zero byte.
            byte[] m = cp.GetBytes(msg);
            // After the headers come the type, a flags byte of 0, the own status code and a
            // priority of 1.
            OscarPacket p = new OscarPacket().Raw(head).B(type).B(0).WL(status_codes[(int)own_status]).WL(1).WL(m.Length + 1).Raw(m).B(0);
            // Without XML (the auto-away answers) there is no plugin part.
            if (xml == null)
                return p.Data;
            byte[] name = Encoding.ASCII.GetBytes("Script Plug-in: Remote Notification Arrive"), x = Encoding.UTF8.GetBytes(xml);
            // 37 is the fixed part of the plugin header: 16 GUID bytes + 2 + 4 length, then 4 + 4
            // + 4 + 2 + 1 after the name. The XML follows with an outer length (x + 4) and its own
            // length.
            return p.WL(37 + name.Length).Raw(Hex(xtraz_plugin)).WL(8).DL(name.Length).Raw(name).D(0x100).D(0).D(0).W(0).B(0)
                .DL(x.Length + 4).DL(x.Length).Raw(x).Data;
        }

        /// <summary>
        /// Reads the headers and the message part of 0x2711 data; returns the message type and
        /// leaves r at the plugin part.
        /// </summary>
        int ExtMessage(OscarReader r, out byte[] head, out string msg)
        {
            int start = r.p;
            // Skips both length-prefixed headers; From(start) returns them so a reply can reuse
            // them.
            r.Raw(r.WL());
            r.Raw(r.WL());
            head = r.From(start);
            int type = r.B();
            // Skips the flags byte, the status word and the priority word.
            r.Raw(5);
            msg = cp.GetString(r.Raw(r.WL())).TrimEnd('\0');
            return type;
        }

        static string PluginXml(OscarReader r)
        {
            // Skips the plugin header by its length and the outer length, then reads the XML by
            // its own length.
            r.Raw(r.WL());
            r.DL();
            return Encoding.UTF8.GetString(r.Raw((int)r.DL()));
        }

        /// <summary>
        /// A ch2 request: answers xtraz queries with icq_xstatus_title/message and auto-away
        /// requests (0xE8-0xEC) with icq_automessage_*.
        /// </summary>
        void Rendezvous(byte[] cookie, string uin, OscarReader r)
        {
            // Only message type 0 (request) is answered.
            if (r.W() != 0)
                return;
            // Skips the 8-byte cookie and the 16-byte capability.
            r.Raw(24);
            byte[] ext = (byte[])r.Tlvs(-1)[0x2711];
            if (ext == null)
                return;
            OscarReader e = new OscarReader(ext);
            byte[] head;
            string msg, xml = null, answer = "";
            int type = ExtMessage(e, out head, out msg);
            if (type == 0x1A)
            {
                // Only cAwaySrv queries are answered.
                if (PluginXml(e).IndexOf("cAwaySrv") < 0)
                    return;
                string title = ConfigParser.Instance.ReadConfigValue("icq_xstatus_title", "");
                string desc = ConfigParser.Instance.ReadConfigValue("icq_xstatus_message", "");
                // The title and description are escaped inside the block, and the whole block is
                // escaped again; ClientReply unescapes the same two levels.
                xml = "<NR><RES>" + SecurityElement.Escape("<ret event='OnRemoteNotification'><srv><id>cAwaySrv</id><val srv_id='cAwaySrv'><Root>"
                    + "<CASXtraSetAwayMessage></CASXtraSetAwayMessage><uin>" + loginUIN + "</uin><index>" + (int)xstatus + "</index><title>"
                    + SecurityElement.Escape(title) + "</title><desc>" + SecurityElement.Escape(desc) + "</desc></Root></val></srv></ret>")
                    + "</RES></NR>\r\n";
            }
            else if (type >= 0xE8 && type <= 0xEC)
                answer = ConfigParser.Instance.ReadConfigValue("icq_automessage_" + new string[] { "away", "occupied", "na", "dnd", "freeforchat" }[type - 0xE8], "");
            else
                return;
            // (04,0B): the received cookie, channel 2, UIN, reason word 3, then extended data
            // built on the received headers.
            SendSnac(4, 0x0B, new OscarPacket().Raw(cookie).W(2).Buin(uin).W(3).Raw(Ext(head, type, answer, xml)).Data);
        }

        /// <summary>
        /// (04,0B): a contact's answer, raised as StatusText "title\r\ndescription" (or the away
        /// text).
        /// </summary>
        void ClientReply(OscarReader r)
        {
            r.Raw(8);
            // Only channel-2 answers are handled.
            if (r.W() != 2)
                return;
            ContactItem ci = Find(r.Buin());
            // Skips the reason word.
            r.W();
            byte[] head;
            string msg;
            int type = ExtMessage(r, out head, out msg);
            if (ci == null)
                return;
            if (type == 0x1A)
            {
                // One Unescape undoes the outer level; each field is then unescaped again. "Busy"
                // and "at work" give "Busy\r\nat work".
                string x = Unescape(PluginXml(r));
                msg = Unescape(Between(x, "<title>", "</title>")) + "\r\n" + Unescape(Between(x, "<desc>", "</desc>"));
            }
            dalreNorContactInfo info = new dalreNorContactInfo();
            info.ci = ci;
            info.StatusText = msg;
            // An empty answer shows the contact's ID as the message text.
            Deliver(ci, msg == "" ? ci.ID : msg, Now(), dalreNorMessageType.StatusText, info);
        }

        static string Between(string s, string a, string b)
        {
            // Uses the first occurrences. A missing start, or an end before the start, gives "",
            // and ("<t>x</t>", "<t>", "</t>") gives "x".
            int i = s.IndexOf(a), j = s.IndexOf(b);
            return i < 0 || j < i ? "" : s.Substring(i + a.Length, j - i - a.Length);
        }

        static string Unescape(string s)
        {
            // &amp; is replaced last, so "&amp;lt;" becomes "&lt;" and not "<".
            return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        #endregion

        #region Meta (family 0x15)

        int NextMeta()
        {
            // 15-bit sequences: after 0x7FFF the increment gives 0x8000, which masks to 0.
            return Interlocked.Increment(ref meta_seq) & 0x7FFF;
        }

        void SendMeta(int type, int seq, byte[] data)
        {
            // The body is the own UIN, type and sequence plus the data; TLV 1 carries it prefixed
            // by its length.
            byte[] body = new OscarPacket().DL(long.Parse(loginUIN)).WL(type).WL(seq).Raw(data).Data;
            SendSnac(0x15, 0x02, new OscarPacket().Tlv(1, new OscarPacket().WL(body.Length).Raw(body).Data).Data);
        }

        /// <summary>
        /// Full info of ci (04B2); the replies are collected and raised as one InfoReply.
        /// </summary>
        public void RequestInfo(ContactItem ci)
        {
            if (!online)
                return;
            int seq = NextMeta();
            dalreNorContactInfo info = new dalreNorContactInfo();
            info.ci = ci;
            // Stored before the request goes out, so a fast reply finds its entry.
            lock (info_requests)
                info_requests[seq] = info;
            // Meta 0x7D0 with subtype 0x4B2 and the target UIN.
            SendMeta(0x7D0, seq, new OscarPacket().WL(0x4B2).DL(long.Parse(ci.ID)).Data);
        }

        void Meta(OscarReader m, int flags)
        {
            // Skips the length and the own UIN.
            m.WL();
            m.DL();
            int type = m.WL(), seq = m.WL();
            if (type == 0x41)
            {
                string from = m.DL().ToString();
                // An offline message's date is UTC year, month, day, hour and minute, shown as
                // local short time.
                string time = new DateTime(m.WL(), m.B(), m.B(), m.B(), m.B(), 0, DateTimeKind.Utc).ToLocalTime().ToShortTimeString();
                int kind = m.B();
                m.B();
                string text = Encoding.UTF8.GetString(m.Raw(m.WL())).TrimEnd('\0');
                // Kinds 6, 7 and 8 are authorization notices; everything else is delivered as
                // text.
                if (kind == 6 || kind == 7 || kind == 8)
                    AuthNotice(from, kind, text, time);
                else
                    Deliver(Contact(from), text, time, dalreNorMessageType.Incoming, null);
                return;
            }
            if (type == 0x42)
            {
                // The end of the offline messages is answered with meta type 0x3E.
                SendMeta(0x3E, NextMeta(), new byte[0]);
                return;
            }
            dalreNorContactInfo info;
            lock (info_requests)
                info = (dalreNorContactInfo)info_requests[seq];
            // Only 0x7DA replies to a pending RequestInfo are used.
            if (type != 0x7DA || info == null)
                return;
            int sub = m.WL();
            // The result byte is read first; on 0x0A the basic info (0xC8) fields are read in this
            // fixed order.
            if (m.B() == 0x0A && sub == 0xC8)
            {
                info.nickname = Lnts(m);
                info.first = Lnts(m);
                info.last = Lnts(m);
                info.email = Lnts(m);
                info.city = Lnts(m);
                info.state = Lnts(m);
                info.phone = Lnts(m);
                info.fax = Lnts(m);
                info.street = Lnts(m);
                info.cellular = Lnts(m);
                info.zip = Lnts(m);
            }
            else if (sub == 0xE6)
                info.ExtendedInfo = Lnts(m);
            // Bit 0 means more replies follow; the last one removes the entry and raises one
            // InfoReply.
            if ((flags & 1) != 0)
                return;
            lock (info_requests)
                info_requests.Remove(seq);
            // The InfoReply text is the nickname, or the ID when no nickname came back.
            Deliver(info.ci, info.nickname != "" ? info.nickname : info.ci.ID, Now(), dalreNorMessageType.InfoReply, info);
        }

        string Lnts(OscarReader m)
        {
            // Length-prefixed in the code page, with trailing nulls trimmed.
            return cp.GetString(m.Raw(m.WL())).TrimEnd('\0');
        }

        #endregion

        #region Server list

        /// <summary>
        /// (13,06), possibly in parts: the new ssi_items, merged into Global.Contacts.
        /// </summary>
        void Roster(int gen, OscarReader r, int flags)
        {
            // Parts accumulate in new_items until a SNAC arrives without the more-parts flag.
            if (new_items == null)
                new_items = new SSIItemsCollection(null, Encoding.UTF8);
            // Skips the version byte; the item count word tells Parse how many items to read from
            // the remaining bytes.
            r.B();
            int count = r.W();
            new_items.Parse(new MemoryStream(r.Rest()), Encoding.UTF8, (ushort)count);
            if ((flags & 1) != 0)
                return;
            Notice(dalreNorProtocolState.ConnectingState, "[cs]contacts", dalreNorProtocolStatus.Offline);
            // Swapped and merged under ssi_lock so other threads see either the old list or the
            // new one whole.
            lock (ssi_lock)
            {
                ssi_items = new_items;
                new_items = null;
                Merge();
            }
            Notice(dalreNorProtocolState.ContactsChanged, "", dalreNorProtocolStatus.Offline);
            Finish(gen);
        }

        /// <summary>
        /// Groups into Global.Contacts.Groups, buddies into Global.Contacts; a server privacy
        /// mode other than privacy_status is replaced.
        /// </summary>
        void Merge()
        {
            SSI_Item mode = null;
            lock (Global.Contacts)
            {
                // Groups are registered first; GroupID 0 is the master group and gets no node.
                foreach (SSI_Item it in ssi_items.Items)
                {
                    if (it.Type == icqSSIType.Group && it.GroupID != 0)
                        GroupTag(it.Name, it.GroupID);
                    if (it.Type == icqSSIType.PermitDenySettings)
                        mode = it;
                }
                foreach (SSI_Item it in ssi_items.Items)
                {
                    if (it.Type != icqSSIType.Buddy)
                        continue;
                    ContactItem ci = Find(it.Name);
                    // A buddy with no local contact gets a new one.
                    if (ci == null)
                    {
                        ci = new ContactItem();
                        ci.ID = ci.DisplayName = it.Name;
                        ci.options["Proto"] = "ICQ";
                        Global.Contacts.Add(ci);
                    }
                    SSI_Item g = ssi_items.FindByGroupCode(it.GroupID);
                    ci.owner = parent;
                    ci.options["Proto"] = "ICQ";
                    ci.options["ServerGrpID"] = it.GroupID.ToString();
                    ci.options["GroupName"] = g == null ? null : g.Name;
                    ci.options["AuthRequired"] = Tlv(it, 0x66) != null ? bool.TrueString : null;
                    // Being on the server list clears the auto-added mark.
                    ci.options["AutoAdded"] = null;
                    byte[] nick = Tlv(it, 0x131);
                    // The server nickname (0x131) is used only while the local name is empty or
                    // equals the ID, so a local rename wins.
                    if (nick != null && (ci.DisplayName == "" || ci.DisplayName == ci.ID))
                        ci.DisplayName = Encoding.UTF8.GetString(nick);
                }
            }
            byte[] ca = mode == null ? null : Tlv(mode, 0xCA);
            // A missing or empty 0xCA counts as AllowAll; any other server value is replaced by
            // the local setting.
            if ((ca == null || ca.Length == 0 ? (int)icqPrivacyStatus.AllowAll : ca[0]) != (int)privacy_status)
                PrivacyItem();
        }

        static void GroupTag(string name, ushort gid)
        {
            // The lock is re-entered when called from Merge.
            lock (Global.Contacts)
            {
                GroupNode gn = (GroupNode)Global.Contacts.Groups[name];
                // A new name gets a group node; a known one only updates its gtag.
                if (gn == null)
                    Global.Contacts.Groups.Add(name, new ContactList().AddNewGroup(name, gid));
                else
                    gn.gtag = gid;
            }
        }

        public void SendPrivacyStatus()
        {
            if (!online)
                return;
            lock (ssi_lock)
                PrivacyItem();
        }

        /// <summary>
        /// The type-4 item with 0xCA = privacy_status and 0xCB = all classes, updated or added.
        /// </summary>
        void PrivacyItem()
        {
            if (!UseSsi)
                return;
            // An existing item is copied, keeping its ids, or a new one is created. Callers hold
            // ssi_lock.
            SSI_Item old = ssi_items.Items.Find(delegate (SSI_Item x) { return x.Type == icqSSIType.PermitDenySettings; });
            SSI_Item it = old == null ? ssi_items.CreateNewItem("", icqSSIType.PermitDenySettings) : Copy(old, -1);
            SetTlv(it, 0xCA, new byte[] { (byte)privacy_status });
            SetTlv(it, 0xCB, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            // Updates the item when one existed, otherwise adds it.
            Edit(Act(icqSSI_Actions.SetPrivacyMode, it, null, old != null));
        }

        /// <summary>
        /// Stores ci on the server list in its group (GroupName, "General" if none): creates the
        /// group when missing, moves the buddy between groups, or updates its nickname.
        /// </summary>
        public void SaveContact(ContactItem ci)
        {
            if (!online || !UseSsi)
                return;
            string gname = ci.options["GroupName"] == "" ? "General" : ci.options["GroupName"];
            ArrayList acts = new ArrayList();
            lock (ssi_lock)
            {
                SSI_Item group = ssi_items.FindItem(gname, icqSSIType.Group);
                SSI_Item old = ssi_items.FindItem(ci.ID, icqSSIType.Buddy);
                // When the buddy is already in the target group, only its nickname is updated.
                if (old != null && group != null && old.GroupID == group.GroupID)
                {
                    SSI_Item upd = Copy(old, -1);
                    upd.SetNickName(ci.DisplayName);
                    Edit(Act(icqSSI_Actions.UpdateBuddy, upd, ci, true));
                    return;
                }
                // A moved buddy keeps its item ID through the copy.
                SSI_Item buddy = old != null ? Copy(old, -1) : ssi_items.CreateNewItem(ci.ID, icqSSIType.Buddy);
                buddy.SetNickName(ci.DisplayName);
                // AuthRequired is carried as an empty 0x66 TLV.
                if (ci.options["AuthRequired"] == bool.TrueString)
                    SetTlv(buddy, 0x66, new byte[0]);
                // A move removes the old item and takes its ID out of the old group's member list.
                if (old != null)
                {
                    acts.Add(Act(icqSSI_Actions.RemoveBuddy, old, null, false));
                    SSI_Item og = ssi_items.FindByGroupCode(old.GroupID);
                    if (og != null)
                        acts.Add(Act(icqSSI_Actions.UpdateGroup, Members(og, old.ID, false), null, true));
                }
                // A new group starts with the buddy as its member and is listed in the master
                // group; if no master item exists, one is added.
                if (group == null)
                {
                    group = ssi_items.CreateNewItem(gname, icqSSIType.Group);
                    SSI_Item master = ssi_items.FindByGroupCode(0);
                    acts.Add(Act(icqSSI_Actions.AddGroup, Members(group, buddy.ID, true), null, false));
                    acts.Add(Act(icqSSI_Actions.UpdateGroup, Members(master ?? new SSI_Item("", icqSSIType.Group), group.GroupID, true), null, master != null));
                }
                else
                    acts.Add(Act(icqSSI_Actions.UpdateGroup, Members(group, buddy.ID, true), null, true));
                buddy.GroupID = group.GroupID;
                // group_item lets SsiResult set GroupName once the add is confirmed.
                SSI_ActionData add = Act(icqSSI_Actions.AddBuddy, buddy, ci, false);
                add.group_item = group;
                acts.Add(add);
            }
            // Sent outside the lock as one transaction: remove, group updates, then add.
            Edit((SSI_ActionData[])acts.ToArray(typeof(SSI_ActionData)));
        }

        /// <summary>
        /// Deletes ci's buddy item; the contact stays local. Throws when it is not on the
        /// server list or offline.
        /// </summary>
        public void RemoveContact(ContactItem ci)
        {
            SSI_Item old, g;
            lock (ssi_lock)
            {
                old = ssi_items.FindItem(ci.ID, icqSSIType.Buddy);
                // Throws InvalidOperationException when offline or when the contact has no buddy
                // item.
                if (!online || old == null)
                    throw new InvalidOperationException("not on the server list");
                g = ssi_items.FindByGroupCode(old.GroupID);
            }
            // A missing group yields a null action, which Edit skips.
            Edit(Act(icqSSI_Actions.RemoveBuddy, old, ci, false),
                g == null ? null : Act(icqSSI_Actions.UpdateGroup, Members(g, old.ID, false), null, true));
        }

        /// <summary>
        /// Adds name to a privacy list (type 2, 3 or 0x0E).
        /// </summary>
        public void SSI_AddItem(string name, icqSSIType type)
        {
            if (!online || !UseSsi)
                return;
            SSI_Item it;
            lock (ssi_lock)
                it = ssi_items.CreateNewItem(name, type);
            Edit(Act(icqSSI_Actions.AddPrivacyItem, it, null, false));
        }

        /// <summary>
        /// Deletes a privacy-list item; transaction wraps it in (13,11)/(13,12).
        /// </summary>
        public void SSI_RemoveItem(SSI_Item item, bool transaction)
        {
            if (!online)
                return;
            SSI_ActionData a = Act(icqSSI_Actions.RemovePrivacyItem, item, null, false);
            if (transaction)
                Edit(a);
            else
                Send(a);
        }

        /// <summary>
        /// isUpdate selects (13,09) over (13,08) in Send.
        /// </summary>
        static SSI_ActionData Act(icqSSI_Actions action, SSI_Item item, ContactItem ci, bool update)
        {
            SSI_ActionData a = new SSI_ActionData();
            a.action = action;
            a.item = item;
            a.ci = ci;
            a.isUpdate = update;
            return a;
        }

        static bool Removes(SSI_ActionData a)
        {
            // These go out as (13,0A) and, once confirmed, are deleted from ssi_items without
            // re-adding.
            return a.action == icqSSI_Actions.RemoveBuddy || a.action == icqSSI_Actions.RemovePrivacyItem;
        }

        /// <summary>
        /// One edit transaction; null actions are skipped.
        /// </summary>
        void Edit(params SSI_ActionData[] acts)
        {
            // (13,11) opens and (13,12) closes the transaction.
            SendSnac(0x13, 0x11, new byte[0]);
            foreach (SSI_ActionData a in acts)
                if (a != null)
                    Send(a);
            SendSnac(0x13, 0x12, new byte[0]);
        }

        void Send(SSI_ActionData a)
        {
            // The id is registered before sending, so a fast (13,0E) finds its action.
            a.request_id = NextId();
            lock (ssi_actions)
                ssi_actions[a.request_id] = a;
            MemoryStream ms = new MemoryStream();
            a.item.ToStream(ms, Encoding.UTF8);
            Snac(0x13, Removes(a) ? 0x0A : a.isUpdate ? 0x09 : 0x08, a.request_id, ms.ToArray());
        }

        /// <summary>
        /// (13,0E): on 0 the change goes into ssi_items and the contacts; 0x0E on a buddy add
        /// re-adds it awaiting authorization.
        /// </summary>
        void SsiResult(int id, int code)
        {
            SSI_ActionData a;
            lock (ssi_actions)
            {
                // The entry is removed even on an error result; an unknown id is ignored.
                a = (SSI_ActionData)ssi_actions[id];
                ssi_actions.Remove(id);
            }
            if (a == null)
                return;
            // Error 0x0E on a buddy add without 0x66: it is marked as awaiting authorization and
            // sent again with a new id. A second 0x0E finds 0x66 and goes no further.
            if (code == 0x0E && a.action == icqSSI_Actions.AddBuddy && Tlv(a.item, 0x66) == null)
            {
                SetTlv(a.item, 0x66, new byte[0]);
                a.ci.options["AuthRequired"] = bool.TrueString;
                Send(a);
                return;
            }
            // Any other nonzero code applies nothing locally.
            if (code != 0)
                return;
            lock (ssi_lock)
            {
                // Matched by type, group id and item id; the old item is replaced, and removals
                // only delete.
                SSI_Item old = ssi_items.Items.Find(delegate (SSI_Item x)
                {
                    return x.Type == a.item.Type && x.GroupID == a.item.GroupID && x.ID == a.item.ID;
                });
                if (old != null)
                    ssi_items.Items.Remove(old);
                if (!Removes(a))
                    ssi_items.Items.Add(a.item);
            }
            if (a.action == icqSSI_Actions.AddGroup)
                GroupTag(a.item.Name, a.item.GroupID);
            if (a.action == icqSSI_Actions.AddBuddy)
            {
                a.ci.options["ServerGrpID"] = a.item.GroupID.ToString();
                a.ci.options["GroupName"] = a.group_item.Name;
                a.ci.options["AuthRequired"] = Tlv(a.item, 0x66) != null ? bool.TrueString : null;
                a.ci.options["AutoAdded"] = null;
            }
            if (a.action == icqSSI_Actions.RemoveBuddy && a.ci != null)
                a.ci.options["ServerGrpID"] = null;
            // Group actions raise no ContactsChanged.
            if (a.action != icqSSI_Actions.AddGroup && a.action != icqSSI_Actions.UpdateGroup)
                Notice(dalreNorProtocolState.ContactsChanged, "", own_status);
        }

        /// <summary>
        /// A copy of group g with id added to (or removed from) its 0xC8 member list.
        /// </summary>
        static SSI_Item Members(SSI_Item g, int id, bool add)
        {
            SSI_Item c = Copy(g, -1);
            // 0xC8 is a list of word ids. The id is first removed so it is never duplicated: 00 01
            // 00 05 without 5 gives 00 01, and adding 7 then gives 00 01 00 07. A trailing odd
            // byte is dropped.
            byte[] v = Tlv(g, 0xC8) ?? new byte[0];
            OscarPacket p = new OscarPacket();
            for (int i = 0; i + 1 < v.Length; i += 2)
                if ((v[i] << 8 | v[i + 1]) != id)
                    p.W(v[i] << 8 | v[i + 1]);
            if (add)
                p.W(id);
            SetTlv(c, 0xC8, p.Data);
            return c;
        }

        /// <summary>
        /// The item's TLVs in wire order: tag, value, tag, value...
        /// </summary>
        static ArrayList Tlvs(SSI_Item it)
        {
            MemoryStream ms = new MemoryStream();
            it.TLV.ToStream(ms);
            OscarReader r = new OscarReader(ms.ToArray());
            ArrayList l = new ArrayList();
            while (r.More)
            {
                l.Add(r.W());
                // Each TLV is read back as a tag word, a length word and its value.
                l.Add(r.Raw(r.W()));
            }
            return l;
        }

        static byte[] Tlv(SSI_Item it, int tag)
        {
            TLVData d = it.TLV[tag];
            // An empty array means the TLV is present without a value, as with 0x66.
            return d == null ? null : d.value;
        }

        static void SetTlv(SSI_Item it, int tag, byte[] v)
        {
            TLVData d = new TLVData();
            d.value = v;
            // Replaces any value already stored under tag.
            it.TLV[tag] = d;
        }

        /// <summary>
        /// A copy of the item without the TLV of type drop (-1: none).
        /// </summary>
        static SSI_Item Copy(SSI_Item it, int drop)
        {
            // Callers edit the copy, so ssi_items changes only when SsiResult applies the
            // confirmed item.
            SSI_Item c = new SSI_Item(it.Name, it.Type);
            c.GroupID = it.GroupID;
            c.ID = it.ID;
            ArrayList l = Tlvs(it);
            for (int i = 0; i < l.Count; i += 2)
                if ((int)l[i] != drop)
                    SetTlv(c, (int)l[i], (byte[])l[i + 1]);
            return c;
        }

        #endregion

        #region Helpers

        ContactItem Find(string uin)
        {
            // Only contacts owned by parent match.
            return Global.Contacts.Find(uin, parent);
        }

        /// <summary>
        /// The contact of uin; an unknown sender is added with AutoAdded "True".
        /// </summary>
        ContactItem Contact(string uin)
        {
            ContactItem ci = Find(uin);
            if (ci != null)
                return ci;
            ci = new ContactItem();
            ci.ID = ci.DisplayName = uin;
            ci.owner = parent;
            ci.options["Proto"] = "ICQ";
            ci.options["AutoAdded"] = bool.TrueString;
            // Adding a new contact also raises ContactsChanged.
            Global.Contacts.Add(ci);
            Notice(dalreNorProtocolState.ContactsChanged, "", own_status);
            return ci;
        }

        /// <summary>
        /// A protocol notice carrying the FLAP counters (received, sent).
        /// </summary>
        void Notice(dalreNorProtocolState state, string message, dalreNorProtocolStatus data)
        {
            dalreNorProtocolStatusMessage m = new dalreNorProtocolStatusMessage();
            m.protocol = "ICQ";
            m.status = state;
            m.message = message;
            m.data = data;
            // A fresh array holding the counters at the time of the notice.
            m.idata = new int[] { rx, tx };
            OnProtocolNotify?.Invoke(m);
        }

        static string Now()
        {
            return DateTime.Now.ToShortTimeString();
        }

        byte[] Cookie()
        {
            byte[] c = new byte[8];
            rnd.NextBytes(c);
            return c;
        }

        static byte[] Hex(string s)
        {
            // Two hex digits per byte; an odd final digit is ignored.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        static string Hex(byte[] b)
        {
            // Uppercase digits without dashes, the same form as the capability constants, so
            // Presence compares like with like.
            return BitConverter.ToString(b).Replace("-", "");
        }

        #endregion
    }
}
