using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Core
{
    /// <summary>
    /// A contact group: Key and Text are its name, gtag its server group id, tn its node in the
    /// tree, Total and Online its counters.
    /// </summary>
    public class GroupNode
    {
        public string Key;
        public string Text;
        public ulong gtag;
        public fenlerenViewTreeNode tn;
        public int Total;
        public int Online;
    }

    /// <summary>
    /// What the interface keeps for a contact: its tree node, its group node and group, its chat
    /// tab, input box and dialog.
    /// </summary>
    public class ContactIFace
    {
        public fenlerenViewTreeNode node;
        public fenlerenViewTreeNode group;
        public GroupNode group_node;
        public fenlerenTabItem tb;
        public GSTextBox stb;
        public dalreNorDialog dialog;
        public bool Visible;
        /// <summary>
        /// The icon tokens SetAdditionalIcons last put into node.BeforeText.
        /// </summary>
        public string icons = string.Empty;
    }

    public class ContactList
    {
        /// <summary>
        /// Adds each image file of the folder to Global.Images under its file name without
        /// extension (e.g. ST_ICQ_ONLINE) and returns their ImageList.
        /// </summary>
        public ImageList LoadImages(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    string ext = Path.GetExtension(file).ToLower();
                    if ((ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".jpg") && Global.Images[name] == -1)
                        Global.Images.AddImage(file, name);
                }
            }
            return Global.Images.ImageList;
        }

        public GroupNode AddNewGroup(string name, ulong id)
        {
            GroupNode gn = new GroupNode();
            gn.Key = name;
            gn.Text = name;
            gn.gtag = id;
            gn.tn = GroupTreeNode(gn);
            return gn;
        }

        internal static fenlerenViewTreeNode GroupTreeNode(GroupNode gn)
        {
            fenlerenViewTreeNode tn = new fenlerenViewTreeNode();
            tn.IsGroup = true;
            tn.Text = "<b>" + gn.Text + "</b>";
            tn.Tag = gn;
            return tn;
        }
    }

    /// <summary>
    /// The contacts (Global.Contacts) and their groups, saved as tab-separated text lines:
    /// "G name gtag" and "C ID DisplayName key=value ...".
    /// </summary>
    public class ContactList2
    {
        private ArrayList _items = new ArrayList();
        public Hashtable Groups = new Hashtable();
        private ContactList _cl = new ContactList();

        public ArrayList Items { get { return _items; } }

        public void Load(string path)
        {
            _items.Clear();
            Groups.Clear();
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] f = line.Split('\t');
                if (f[0] == "G" && f.Length > 2)
                {
                    Groups[Utils.Unescape(f[1])] = _cl.AddNewGroup(Utils.Unescape(f[1]), Convert.ToUInt64(f[2]));
                }
                else if (f[0] == "C" && f.Length > 2)
                {
                    ContactItem ci = new ContactItem();
                    ci.ID = Utils.Unescape(f[1]);
                    ci.DisplayName = Utils.Unescape(f[2]);
                    for (int i = 3; i < f.Length; i++)
                    {
                        int eq = f[i].IndexOf('=');
                        ci.options[f[i].Substring(0, eq)] = Utils.Unescape(f[i].Substring(eq + 1));
                    }
                    ci.owner = (dalreNorProtocolPlugin)Global.InstalledProtocols[ci.options["Proto"]];
                    _items.Add(ci);
                }
            }
        }

        /// <summary>
        /// Auto-added contacts are written only when saveAutoAdded is true; empty groups are kept.
        /// </summary>
        public void Save(string path, bool saveAutoAdded)
        {
            StringBuilder sb = new StringBuilder();
            foreach (GroupNode gn in Groups.Values)
            {
                sb.Append("G\t" + Utils.Escape(gn.Key) + "\t" + gn.gtag + "\r\n");
            }
            foreach (ContactItem ci in _items)
            {
                if (ci.options.AsBool("AutoAdded") && !saveAutoAdded)
                    continue;
                sb.Append("C\t" + Utils.Escape(ci.ID) + "\t" + Utils.Escape(ci.DisplayName));
                foreach (string key in ci.options.Keys)
                {
                    sb.Append("\t" + key + "=" + Utils.Escape(ci.options[key]));
                }
                sb.Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Rebuilds the tree as a flat list: each group node (sorted by name) followed by its
        /// contacts. Contacts without a known group go to their named group, created here, or to
        /// "General"; with interface_disablegroups there are no groups. A contact keeps its
        /// ContactIFace, so open chats stay joined to it.
        /// </summary>
        public void Load(fenlerenViewTree tree, bool hideoffline, bool update)
        {
            // The ICQ client adds contacts and groups from its network thread under this lock.
            lock (this)
            {
                bool groups = !ConfigParser.Instance.ReadBoolValue("interface_disablegroups", false);
                tree.Nodes.Clear();
                if (groups)
                {
                    foreach (ContactItem ci in _items)
                    {
                        string name = GroupName(ci);
                        if (Groups[name] == null)
                            Groups[name] = _cl.AddNewGroup(name, ci.options["ServerGrpID"] == string.Empty ? 0x7FFFFFFF : Convert.ToUInt64(ci.options["ServerGrpID"]));
                    }
                    ArrayList names = new ArrayList(Groups.Keys);
                    names.Sort();
                    foreach (string name in names)
                    {
                        GroupNode gn = (GroupNode)Groups[name];
                        fenlerenViewTreeNode old = gn.tn;
                        gn.tn = ContactList.GroupTreeNode(gn);
                        gn.tn.Collapsed = old.Collapsed;
                        gn.Total = 0;
                        gn.Online = 0;
                        tree.Nodes.Add(gn.tn);
                        foreach (ContactItem ci in _items)
                        {
                            if (GroupName(ci) == name)
                                AddContactNode(tree, gn, ci, hideoffline);
                        }
                        if (ConfigParser.Instance.ReadBoolValue("interface_showcounters", true))
                            gn.tn.Text += String.Format(" ({0}/{1})", gn.Online, gn.Total);
                    }
                }
                else
                {
                    foreach (ContactItem ci in _items)
                    {
                        AddContactNode(tree, null, ci, hideoffline);
                    }
                }
            }
            if (update)
                tree.ForceRefreshItems();
        }

        private string GroupName(ContactItem ci)
        {
            return ci.options["GroupName"] == string.Empty ? "General" : ci.options["GroupName"];
        }

        private void AddContactNode(fenlerenViewTree tree, GroupNode gn, ContactItem ci, bool hideoffline)
        {
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface == null)
            {
                iface = new ContactIFace();
                ci["interface"] = iface;
            }
            iface.node = new fenlerenViewTreeNode();
            iface.node.Tag = ci;
            iface.node.Text = ci.DisplayName;
            iface.node.ImageIndex = ci.ImageIndex + (int)ci.status;
            iface.Visible = !(hideoffline && ci.status == dalreNorProtocolStatus.Offline);
            iface.node.Visible = iface.Visible;
            iface.icons = string.Empty;
            iface.group_node = gn;
            if (gn == null)
            {
                iface.group = null;
                tree.Nodes.Add(iface.node);
                return;
            }
            iface.group = gn.tn;
            gn.tn.Add(iface.node);
            gn.Total++;
            if (ci.status != dalreNorProtocolStatus.Offline)
                gn.Online++;
        }

        /// <summary>
        /// Null if none.
        /// </summary>
        public ContactItem Find(string fullId)
        {
            lock (this)
            {
                foreach (ContactItem ci in _items)
                {
                    if (ci.FullID == fullId)
                        return ci;
                }
            }
            return null;
        }

        public ContactItem Find(string id, dalreNorProtocolPlugin protocol)
        {
            return Find(protocol.GetProtocolID() + "\\" + id);
        }

        /// <summary>
        /// Throws when a contact with the same FullID is already there.
        /// </summary>
        public void Add(ContactItem ci)
        {
            lock (this)
            {
                if (Find(ci.FullID) != null)
                    throw new ArgumentException("contact exists: " + ci.FullID);
                _items.Add(ci);
            }
        }

        public void Remove(ContactItem ci)
        {
            lock (this)
                _items.Remove(ci);
        }

        public void SetStatus(string protocol, dalreNorProtocolStatus status)
        {
            foreach (ContactItem ci in _items)
            {
                if (ci.options["Proto"] == protocol)
                    ci.status = status;
            }
        }

        /// <summary>
        /// Sets the node's status icon and its extra icons from nsave "XStatus" (1..37, strip
        /// cell 63+n) and "ClientIcon" (a strip cell). flags: show xstatus and client together,
        /// show client icon, show xstatus, xstatus replaces the status icon.
        /// </summary>
        public void SetAdditionalIcons(fenlerenViewTreeNode node, ContactItem ci, bool[] flags)
        {
            ContactIFace iface = (ContactIFace)ci["interface"];
            int xstatus = ci.nsave["XStatus"] == string.Empty ? 0 : Convert.ToInt32(ci.nsave["XStatus"]);
            string icons = string.Empty;

            node.ImageIndex = ci.ImageIndex + (int)ci.status;
            if (xstatus > 0 && flags[3])
                node.ImageIndex = 63 + xstatus;
            else if (xstatus > 0 && flags[2])
                icons = fenlerenViewTreeNode.ImageToken(63 + xstatus);
            if (ci.nsave["ClientIcon"] != string.Empty && flags[1] && (flags[0] || icons == string.Empty))
                icons = (icons + " " + fenlerenViewTreeNode.ImageToken(Convert.ToInt32(ci.nsave["ClientIcon"]))).Trim();

            string rest = node.BeforeText;
            if (iface.icons != string.Empty)
                rest = rest.Replace(iface.icons, string.Empty);
            node.BeforeText = (icons + " " + rest.Trim()).Trim();
            iface.icons = icons;
        }
    }
}
