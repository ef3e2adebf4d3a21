using System;
using System.Collections;

namespace dalreNor.Core
{
    /// <summary>
    /// String values by name: an absent key reads string.Empty, setting null removes the key.
    /// </summary>
    public class ContactItemOptions
    {
        private Hashtable _items = new Hashtable();

        public string this[string key]
        {
            get
            {
                string s = (string)_items[key];
                return s == null ? string.Empty : s;
            }
            set
            {
                if (value == null)
                    _items.Remove(key);
                else
                    _items[key] = value;
            }
        }

        public bool AsBool(string key)
        {
            return this[key] == bool.TrueString;
        }

        public ICollection Keys { get { return _items.Keys; } }
    }

    /// <summary>
    /// One contact. options are saved with the contact list, nsave are not; the object indexer
    /// holds run-time objects such as "interface" (ContactIFace) and "LastNotifyStatus".
    /// </summary>
    public class ContactItem
    {
        public ContactItemOptions options = new ContactItemOptions();
        public ContactItemOptions nsave = new ContactItemOptions();
        private Hashtable _objects = new Hashtable();

        public string ID = string.Empty;
        public string DisplayName = string.Empty;
        public dalreNorProtocolStatus status = dalreNorProtocolStatus.Offline;
        public dalreNorProtocolPlugin owner;

        public ContactItem()
        {
        }

        /// <summary>
        /// Protocol and ID joined by a backslash, e.g. "ICQ\12345"; Contacts.Find takes it back.
        /// </summary>
        public string FullID
        {
            get { return options["Proto"] + "\\" + ID; }
        }

        /// <summary>
        /// Base icon cell; the icon is ImageIndex + (int)status. It is the protocol's
        /// interface_status_&lt;proto&gt;_offset (ICQ when no protocol is set).
        /// </summary>
        public int ImageIndex
        {
            get
            {
                string proto = options["Proto"] == string.Empty ? "ICQ" : options["Proto"];
                return ConfigParser.Instance.ReadIntValue("interface_status_" + proto + "_offset", 16);
            }
        }

        /// <summary>
        /// Null if absent; setting null removes.
        /// </summary>
        public object this[string key]
        {
            get { return _objects[key]; }
            set
            {
                if (value == null)
                    _objects.Remove(key);
                else
                    _objects[key] = value;
            }
        }
    }
}
