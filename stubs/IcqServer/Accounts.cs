// Stand-in for an ICQ/OSCAR login and session server, for running and testing callaNix here:
// the accounts of the accounts file and the state kept for each (server list, offline queue,
// granted authorizations) in <uin>.state beside that file.
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace IcqServer
{
    /// <summary>
    /// One server-list item as on the wire: UTF-8 name bytes and the raw TLV block.
    /// </summary>
    public class SsiItem
    {
        public byte[] name;
        public int gid, iid, type;
        public byte[] tlvs;

        public string Name
        {
            get { return Encoding.UTF8.GetString(name); }
        }

        public static SsiItem Read(Rd r)
        {
            SsiItem it = new SsiItem();
            it.name = r.Raw(r.W());
            it.gid = r.W();
            it.iid = r.W();
            it.type = r.W();
            it.tlvs = r.Raw(r.W());
            return it;
        }

        public void Write(Pkt p)
        {
            p.W(name.Length).Raw(name).W(gid).W(iid).W(type).W(tlvs.Length).Raw(tlvs);
        }
    }

    /// <summary>
    /// A stored message or authorization notice (type 1 text, 6 request, 7 denied, 8 granted).
    /// </summary>
    public class Offline
    {
        public string from;
        public DateTime time;
        public int type;
        public string text;
    }

    public class Account
    {
        public string uin, file;
        public Dictionary<string, string> info = new Dictionary<string, string>();
        public List<SsiItem> items = new List<SsiItem>();
        public List<Offline> offline = new List<Offline>();
        /// <summary>
        /// The UINs this account has authorized to list it.
        /// </summary>
        public List<string> grants = new List<string>();
        public uint changed;

        /// <summary>
        /// Reads the accounts file: a "[uin]" line starts an account, "key=value" lines follow,
        /// lines starting with # are comments.
        /// </summary>
        public static Dictionary<string, Account> LoadAll(string path)
        {
            Dictionary<string, Account> all = new Dictionary<string, Account>();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Account a = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    a = new Account();
                    a.uin = line.Trim('[', ']');
                    a.file = Path.Combine(dir, a.uin + ".state");
                    all[a.uin] = a;
                }
                else if (a != null && eq > 0 && !line.StartsWith("#"))
                    a.info[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            foreach (Account x in all.Values)
                x.Load();
            return all;
        }

        public string Info(string key)
        {
            string v;
            return info.TryGetValue(key, out v) ? v : "";
        }

        public bool AuthRequired
        {
            get { return Info("auth_required").ToLower() == "true"; }
        }

        public bool Has(string who, int type)
        {
            return items.Exists(x => x.type == type && x.Name == who);
        }

        /// <summary>
        /// Privacy mode 1-5 from TLV 0xCA of the type-4 item; 1 (allow all) without one.
        /// </summary>
        public int Mode()
        {
            SsiItem it = items.Find(x => x.type == 4);
            byte[] v = it == null ? null : new Tlvs(it.tlvs)[0xCA];
            return v == null || v.Length == 0 ? 1 : v[0];
        }

        /// <summary>
        /// Whether this account's lists and mode let `who` see it and reach it.
        /// </summary>
        public bool Allows(string who)
        {
            if (Has(who, 0x0E))
                return false;
            switch (Mode())
            {
                case 2: return false;
                case 3: return Has(who, 2);
                case 4: return !Has(who, 3);
                case 5: return Has(who, 0);
                default: return true;
            }
        }

        public static int Limit(int type)
        {
            return type == 0 ? 600 : type == 1 ? 100 : type == 2 || type == 3 || type == 0x0E ? 200 : 20;
        }

        /// <summary>
        /// Applies one item of (13,08) add, (13,09) update or (13,0A) delete; returns the
        /// (13,0E) result code.
        /// </summary>
        public int Edit(int sub, SsiItem it, Dictionary<string, Account> all)
        {
            SsiItem old = items.Find(x => x.type == it.type && x.gid == it.gid && x.iid == it.iid);
            if (sub != 0x08 && old == null)
                return 2;
            if (sub == 0x0A)
            {
                items.Remove(old);
                return 0;
            }
            string name = it.Name;
            bool uinType = it.type == 0 || it.type == 2 || it.type == 3 || it.type == 0x0E;
            ulong n;
            if (uinType && !ulong.TryParse(name, out n) || it.type == 1 && it.gid != 0 && name.Length == 0
                || it.type == 0 && !items.Exists(x => x.type == 1 && x.gid == it.gid && x.gid != 0))
                return 0x0A;
            Account target;
            if (it.type == 0 && new Tlvs(it.tlvs)[0x66] == null && all.TryGetValue(name, out target)
                && target.AuthRequired && !target.grants.Contains(uin))
                return 0x0E;
            if (sub == 0x09)
            {
                old.name = it.name;
                old.tlvs = it.tlvs;
                return 0;
            }
            if (it.type == 1 ? items.Exists(x => x.type == 1 && x.gid == it.gid)
                : items.Exists(x => x.type != 1 && x.iid == it.iid || x.type == it.type && x.gid == it.gid && x.Name == name))
                return 3;
            if (items.FindAll(x => x.type == it.type).Count >= Limit(it.type))
                return 0x0C;
            items.Add(it);
            return 0;
        }

        void Load()
        {
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                string[] f = line.Substring(eq + 1).Split(' ');
                switch (line.Substring(0, eq))
                {
                    case "changed":
                        changed = uint.Parse(f[0]);
                        break;
                    case "item":
                        SsiItem it = new SsiItem();
                        it.gid = int.Parse(f[0]);
                        it.iid = int.Parse(f[1]);
                        it.type = int.Parse(f[2]);
                        it.name = Wire.Unhex(f[3]);
                        it.tlvs = Wire.Unhex(f[4]);
                        items.Add(it);
                        break;
                    case "offline":
                        Offline o = new Offline();
                        o.from = f[0];
                        o.time = new DateTime(long.Parse(f[1]), DateTimeKind.Utc);
                        o.type = int.Parse(f[2]);
                        o.text = Encoding.UTF8.GetString(Wire.Unhex(f[3]));
                        offline.Add(o);
                        break;
                    case "grant":
                        grants.Add(f[0]);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the state file; when its folder is not writable the state stays in memory only.
        /// </summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            lines.Add("changed=" + changed);
            foreach (SsiItem it in items)
                lines.Add(string.Format("item={0} {1} {2} {3} {4}", it.gid, it.iid, it.type, Wire.Hex(it.name), Wire.Hex(it.tlvs)));
            foreach (Offline o in offline)
                lines.Add(string.Format("offline={0} {1} {2} {3}", o.from, o.time.Ticks, o.type, Wire.Hex(Encoding.UTF8.GetBytes(o.text))));
            foreach (string g in grants)
                lines.Add("grant=" + g);
            try
            {
                File.WriteAllLines(file, lines.ToArray());
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
