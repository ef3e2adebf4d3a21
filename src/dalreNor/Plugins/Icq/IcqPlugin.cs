/*
 * Connects an ICQ client to the host application. It loads the stored settings into an icqClient,
 * builds the status, privacy and extended-status menus, and supplies settings sections for the
 * configuration tree. Events raised by the client are forwarded to the global NotifyQueue. Queue
 * events about ICQ, such as outgoing messages, added contacts, protocol state and network errors,
 * come back here and are either passed to the client or used to update the checked menu items.
 * Start must run first, because it reads the settings, creates the window handle that Invoke
 * needs, builds the menus and subscribes to both event sources. The menu layout depends on whether
 * the device is "MSP" and on the icq_short_menu setting.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using dalreNor.Core;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.Icq {
    /// <summary>
    /// Derives from Control so that it owns a window handle, which CheckStatus uses to marshal menu
    /// updates onto the UI thread through Invoke. The plugin, protocol and config-control roles are
    /// all served by this one object.
    /// </summary>
    public class IcqPlugin:Control, dalreNor.Core.dalreNorProtocolPlugin, dalreNor.Core.dalreNorPlugin, dalreNor.Core.dalreNorConfigControlPlugin {
		/// <summary>
		/// The protocol client that nearly every public method delegates to. Its settings are
		/// overwritten by each ReadSettings call, and Start sets its parent back to this plugin.
		/// </summary>
		public icqClient ic = new icqClient();
		/// <summary>
		/// menuStatus is the parent of the basic status items. menuDopStatus is non-null only when
		/// the short menu was built, and MenuInvoke uses that to decide which item collection holds
		/// the status entries.
		/// </summary>
		private GSMenuItem menuStatus, menuDopStatus;
        /// <summary>
        /// Drop-down menu attached to the toolbar button on non-"MSP" devices. It must exist before
        /// the Create*Menu methods run, because they add their top-level items to it.
        /// </summary>
        private ContextMenu cm;
        /// <summary>
        /// Status waiting to be shown in the menus. CheckStatus writes it on the calling thread and
        /// MenuInvoke reads it on the UI thread.
        /// </summary>
        private dalreNor.Core.dalreNorProtocolStatus event_status;
        Hashtable controls = new Hashtable();
        /// <summary>
        /// Makes sure that control creation, menu building, event subscription and protocol
        /// registration happen on the first Start call only; later calls just reload the settings.
        /// </summary>
        bool _first_init=true;

        /// <summary>
        /// privacy_parent is kept so that a privacy click can clear the check mark on its sibling
        /// items. xstatus_parent is read by menuxStatus_Click for the same radio-style behaviour.
        /// </summary>
        GSMenuItem privacy_parent, xstatus_parent;

        // Privacy configuration window
        private TextBox privacy_tb;
        /// <summary>
        /// The privacy_* control fields point to the controls of the most recently opened
        /// privacy-lists panel, because privacyLists_click overwrites them each time it runs.
        /// </summary>
        private ComboBox privacy_cb;
        private ListBox privacy_lb;
        private Button privacy_btn;
        /// <summary>
        /// The list type that the add and delete handlers act on. It stays None until a combo box
        /// entry is chosen, and both handlers do nothing while it is None.
        /// </summary>
        private icqSSIType selected_list = icqSSIType.None;

		public IcqPlugin() {}
        
        /// <summary>
        /// Settings are read on every call, but everything inside the guard happens only once.
        /// Running the guarded block twice would double every event subscription.
        /// </summary>
        public void Start() {
            ReadSettings();
            if (_first_init) {
                // Forces creation of the window handle now. Control.Invoke in CheckStatus needs a
                // handle, and without it the first status change would throw.
                CreateControl();
                // Menus are built only when the host provides a ConnectMenu. MenuInvoke depends on
                // menuStatus, so status notifications assume this branch has run.
                if (dalreNor.Core.Global.ConnectMenu != null)
                    CreateIcqMenu();
                
                // These queue subscriptions receive events from every protocol. Each handler
                // filters on the protocol ID or the contact's "Proto" option before acting.
                dalreNor.Core.Global.NotifyQueue.OnOutgoingMessage += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnOutgoingMessage);
                dalreNor.Core.Global.NotifyQueue.OnAddContact += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnAddContact);
                dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnAfterInitPlugins);
                dalreNor.Core.Global.NotifyQueue.OnNetworkError += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnNetworkError);
                dalreNor.Core.Global.NotifyQueue.OnProtocolNotify += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnProtocolNotify);

                dalreNor.Core.Global.InstalledProtocols.Add("ICQ", this);
                // The client's events are passed straight to the queue. For network errors and
                // protocol notifications, the queue's matching events lead back to
                // NotifyQueue_OnNetworkError and NotifyQueue_OnProtocolNotify below, if it raises
                // them.
                ic.OnProtocolNotify += new dalreNor.Core.dalreNorEvent(ic_OnProtocolNotify);
                ic.OnNetworkError += new dalreNor.Core.dalreNorEvent(ic_OnNetworkError);
                ic.OnContactChangeStatus += new dalreNor.Core.dalreNorEvent(ic_OnContactChangeStatus);
                ic.OnIncomingMessage += new dalreNor.Core.dalreNorEvent(ic_OnIncomingMessage);
                ic.parent = this;
                _first_init = false;
            }
        }

        #region Private
        /// <summary>
        /// The four ic_* handlers only republish client events on the global queue, so that other
        /// plugins and the UI receive them in the same way as events from other protocols.
        /// </summary>
        void ic_OnIncomingMessage(object eventdata) {
            dalreNor.Core.Global.NotifyQueue.onIncomingMessage(eventdata);
        }

        void ic_OnContactChangeStatus(object eventdata) {
            dalreNor.Core.Global.NotifyQueue.onContactChangeStatus(eventdata);
        }

        void ic_OnNetworkError(object eventdata) {
            dalreNor.Core.Global.NotifyQueue.onNetworkError(eventdata);
        }

        void ic_OnProtocolNotify(object eventdata) {
            dalreNor.Core.Global.NotifyQueue.onProtocolNotify(eventdata);
        }

        /// <summary>
        /// Copies every ICQ setting from the config store into the client. String values that
        /// Convert.ToBoolean or Convert.ToInt32 cannot parse throw a FormatException. Integer
        /// values are cast to icqPrivacyStatus and icqXStatus without a range check.
        /// </summary>
        private void ReadSettings() {
            ic.loginUIN = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_uin", "");
            ic.loginPass = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_password", "");
            ic.loginServer = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_server", "login.icq.com");
            ic.loginPort = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_serverport", "5190");

            // A stored server of the form "host:1234" is split so that loginServer becomes "host"
            // and loginPort becomes "1234", which overrides icq_serverport. A value with no colon,
            // or with more than one colon, stays as read.
            string[] server = ic.loginServer.Split(new char[] { ':' });
            if (server.Length == 2) {
                ic.loginServer = server[0];
                ic.loginPort = server[1];
            }

            ic.settings_autoreconnect = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("icq_autoreconnect", true);

            ic.settings_connectviaproxy = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_connectviaproxy", "False"));
            ic.settings_proxytype = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_proxytype", "socks5");
            ic.settings_proxyaddress = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_proxy_address", "");
            ic.settings_proxyport = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_proxy_port", "");
            ic.settings_proxylogin = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_proxy_login", "");
            ic.settings_proxypass = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_proxy_password", "");

            ic.settings_disablesrvlist = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_disablesrvlist2", "False"));
            ic.settings_serverlist = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_serverlist2", "True"));

            ic.settings_SendKA = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_send_ka", "False"));
            // The defaults are 30 for the keep-alive interval and 180 for the timeout. The client
            // decides their units and how they are used.
            ic.settings_KA_interval = Convert.ToInt32(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_ka_interval", "30"));
            ic.settings_KA_Timeout = Convert.ToInt32(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_ka_timeout", "180"));
            ic.settings_use_utf8_if_possible = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_use_utf8_if_possible", "True"));
            ic.settings_public_utf8_property = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_public_utf8_property", "True"));

            ic.use_md5_login = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_md5login", "True"));
            ic.status_showip = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_showip", "True"));
            ic.status_webaware = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_webaware", "false"));

            ic.typing_notify_support = Convert.ToBoolean(dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_typingnotify", "False"));
            ic.settings_connect_timeout = dalreNor.Core.ConfigParser.Instance.ReadIntValue("icq_connect_timeout", 7);
            ic.settings_enable_connect_timeout = dalreNor.Core.ConfigParser.Instance.ReadBoolValue("icq_enable_connect_timeout", true);
            // The default of 1 matches the Code of the first item built by CreatePrivacyMenu,
            // which numbers its items from 1.
            ic.privacy_status = (icqPrivacyStatus)dalreNor.Core.ConfigParser.Instance.ReadIntValue("icq_privacy_status", 1);
            ic.xstatus = (icqXStatus)dalreNor.Core.ConfigParser.Instance.ReadIntValue("icq_xstatus_value", 0);

            ic.settings_codepage = dalreNor.Core.ConfigParser.Instance.settings_codepage;
        }
        #endregion Private

        /// <summary>
        /// Only ChangeProtocolState notifications for "ICQ" update the menus. pm.data is passed to
        /// CheckStatus as a status value, so senders must put a dalreNorProtocolStatus there.
        /// </summary>
        private void NotifyQueue_OnProtocolNotify(object eventdata) {
			dalreNor.Core.dalreNorProtocolStatusMessage pm = (dalreNor.Core.dalreNorProtocolStatusMessage) eventdata;
			if (pm.protocol != this.GetProtocolID()) return;
			if (pm.status == dalreNor.Core.dalreNorProtocolState.ChangeProtocolState) {
				this.CheckStatus(pm.data);
			}
		}
		/// <summary>
		/// Any network error reported for ICQ is shown as Offline in the menus, whatever the error
		/// was.
		/// </summary>
		private void NotifyQueue_OnNetworkError(object eventdata) {
			dalreNor.Core.dalreNorNetworkErrorMessage nm = (dalreNor.Core.dalreNorNetworkErrorMessage) eventdata;
			if (nm.protocol != this.GetProtocolID()) return;
			this.CheckStatus(dalreNor.Core.dalreNorProtocolStatus.Offline);
		}
		/// <summary>
		/// Stores the status in event_status and then calls MenuInvoke on the UI thread through
		/// Invoke, which blocks until the menu update has run. This is needed because notifications
		/// can arrive on network threads.
		/// </summary>
		void CheckStatus(dalreNor.Core.dalreNorProtocolStatus status) {
			this.event_status=status;
			Invoke((EventHandler)this.MenuInvoke);
		}
		/// <summary>
		/// Checks only the leaf item whose SCode matches event_status and clears all the others.
		/// Items with children, such as the extended-status header in the short menu, are skipped.
		/// On "MSP" the status leaves are under menuStatus. Elsewhere the short menu puts them
		/// directly in cm, so cm is scanned when menuDopStatus exists; the full menu keeps them
		/// under menuStatus.
		/// </summary>
		void MenuInvoke(object sender, EventArgs args) {
			if (dalreNor.Core.Global.RunningDevice == "MSP") {
				foreach (dalreNor.Controls.GSMenuItem item in this.menuStatus.MenuItems) {
					if (item.MenuItems.Count > 0) continue;
					item.Checked = (item.SCode == this.event_status);
				}
			}else {
				foreach (dalreNor.Controls.GSMenuItem item in (this.menuDopStatus == null ? this.menuStatus.MenuItems : this.cm.MenuItems)) {
					if (item.MenuItems.Count > 0) continue;
					item.Checked = (item.SCode == this.event_status);
				}
			}
			// Only the short menu has the separate extended-status submenu, so its check marks are
			// updated on the same rule.
			if (this.menuDopStatus == null) return;
			foreach(dalreNor.Controls.GSMenuItem item2 in this.menuDopStatus.MenuItems){
				if(item2.MenuItems.Count>0)continue;
				item2.Checked=(item2.SCode==this.event_status);
			}
		}
		/// <summary>
		/// Runs after all plugins are initialised, so autoconnect starts only once the rest of the
		/// host is ready.
		/// </summary>
		private void NotifyQueue_OnAfterInitPlugins(object eventdata) {
			if (dalreNor.Core.ConfigParser.Instance.ReadBoolValue("icq_autoconnect", false))
				this.ic.Connect();
		}

        public string Name() {
            return "Icq protocol (c) nmoreau";
        }

        /// <summary>
        /// The true flag is passed as the client's "normal" disconnect, the same value used by the
        /// Offline menu item.
        /// </summary>
        public void Stop() {
			this.ic.SrvDisconnect(true);
        }

        public bool Connected() {
            return this.ic.isOnline;
        }

        /// <summary>
        /// The online check stops a second connection attempt while the client already reports
        /// being online.
        /// </summary>
        public void Connect() {
			if (!this.ic.isOnline) ic.Connect();
        }

        public void SrvDisconnect(bool normal, string reason) {
			this.ic.SrvDisconnect(normal);
        }

        public void RequestInfo(dalreNor.Core.ContactItem ci) {
			this.ic.RequestInfo(ci);
        }

        public void RequestAuth(dalreNor.Core.ContactItem ci, string reason) {
			this.ic.SendAuthRequest(ci,reason);
		}
		
        public void SendAuthReply(dalreNor.Core.ContactItem ci, string reason, bool val) {
            this.ic.SendAuthReply(ci, reason, val);
        }

        public string GetProtocolID() {
            return "ICQ";
        }

        public void SaveContact(dalreNor.Core.ContactItem ci) {
			ic.SaveContact(ci);
		}
		
        public void RemoveContact(dalreNor.Core.ContactItem ci) {
            ic.RemoveContact(ci);
        }
		
        /// <summary>
        /// Builds the full ICQ settings section. Each entry comes from ConstructCItem and combines
        /// a section title, config key, language key, width, control type and current value. The
        /// language keys for section titles are resolved first so that related entries are grouped
        /// under the same heading.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl) {
            fenlerenViewTreeSettings_Section si = new fenlerenViewTreeSettings_Section();
            string usersect = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]usersect");
            string protsect = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]protsect");
            string kasect = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]kasect");
            string netsect = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]netsect");
            string automsg= dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]automsg");

            si.name = dalreNor.Core.ConfigParser.Instance.GetLangValue("ICQ");
            // The default server field is a plain text box with the current server. It is replaced
            // by a combo box only if the server list file below can be read.
            string server_list = dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,
                "icq_server", "[plug.icq]loginserver", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginServer);

            // Builds a '|' separated list that starts with the current server, followed by every
            // non-empty line of the file. For example, a current server "a" and file lines "b", ""
            // and "c" give "a|b|c". The same convention is used for the proxy type entry, where
            // the current value comes first.
            string fpath = dalreNor.Core.ConfigParser.Instance.settings_apppath + "Plugins\\icqservers.txt";
            if (File.Exists(fpath)) {
                try {
                    string list = this.ic.loginServer;

                    StreamReader sr = new StreamReader(fpath, Encoding.ASCII);
                    string item = sr.ReadLine();
                    while (item != null) {
                        if (item != string.Empty)
                            list = list + "|" + item;
                        item = sr.ReadLine();
                    }
                    sr.Close();
                    server_list = dalreNor.Core.ConfigParser.Instance.ConstructCItem(
                        netsect, "icq_server", "[plug.icq]loginserver", 60, fenlerenView.fenlerenViewControlTypes.Combobox, list);
                } catch (Exception ex) {
                    dalreNor.Core.ConfigParser.Instance.LogException("icqPlugin.cs:StartConfig", ex);
                }
            }

            // The automsg entries come in pairs: a text box bound to a config key, then an entry
            // with an empty key and control type None that carries only a language key. The
            // password and proxy password are shown with PasswordText controls.
            si.value = new string[]{ 
				dalreNor.Core.ConfigParser.Instance.ConstructCItem(usersect, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, this.ic.loginPass),
				dalreNor.Core.ConfigParser.Instance.ConstructCItem(usersect, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginUIN),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect,"icq_webaware","[plug.icq]webaware",10,fenlerenView.fenlerenViewControlTypes.Checkbox,this.ic.status_webaware.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect,"icq_showip","[plug.icq]showip",10,fenlerenView.fenlerenViewControlTypes.Checkbox,this.ic.status_showip.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect,"icq_md5login","[plug.icq]md5login",10,fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.use_md5_login.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect,"icq_typingnotify","[plug.icq]typingnotify",10,fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.typing_notify_support.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect, "icq_use_utf8_if_possible", "[plug.icq]use_utf8", 
                10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_use_utf8_if_possible.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect, "icq_public_utf8_property", "[plug.icq]public_utf8",
                10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_public_utf8_property.ToString()),
                
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(protsect,"icq_autoconnect","[plug.icq]autoconnect",
                10,fenlerenView.fenlerenViewControlTypes.Checkbox,"False"),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(kasect, "icq_ka_timeout", "[plug.icq]ka_timeout", 
                30, fenlerenView.fenlerenViewControlTypes.Textbox,this.ic.settings_KA_Timeout.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(kasect, "icq_ka_interval", "[plug.icq]ka_interval", 
                30, fenlerenView.fenlerenViewControlTypes.Textbox,this.ic.settings_KA_interval.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(kasect,"icq_send_ka","[plug.icq]sendka",
                10, fenlerenView.fenlerenViewControlTypes.Checkbox,this.ic.settings_SendKA.ToString()),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect, "icq_autoreconnect", "[plug.icq]autoreconnect",
                10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_autoreconnect.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect, "icq_connect_timeout", "[plug.icq]icq_connect_timeout",
                30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.settings_connect_timeout.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect, "icq_enable_connect_timeout", "[plug.icq]icq_enable_connect_timeout",
                10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_enable_connect_timeout.ToString()),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,"icq_proxy_password","[plug.icq]settings_proxy_password",
                30,fenlerenView.fenlerenViewControlTypes.PasswordText,this.ic.settings_proxypass.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,"icq_proxy_login","[plug.icq]settings_proxy_login",
                30,fenlerenView.fenlerenViewControlTypes.Textbox,this.ic.settings_proxylogin.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,"icq_proxy_port","[plug.icq]settings_proxy_port",
                30,fenlerenView.fenlerenViewControlTypes.Textbox,this.ic.settings_proxyport.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,"icq_proxy_address","[plug.icq]settings_proxy_address",
                30,fenlerenView.fenlerenViewControlTypes.Textbox,this.ic.settings_proxyaddress.ToString()),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect, "icq_proxytype", "[plug.icq]proxytype",
                30, fenlerenView.fenlerenViewControlTypes.Combobox, this.ic.settings_proxytype + "|socks5|http"),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect, "icq_connectviaproxy", "[plug.icq]connectviaproxy",
                10, fenlerenView.fenlerenViewControlTypes.Checkbox, this.ic.settings_connectviaproxy.ToString()),
                
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(netsect,"icq_serverport","[plug.icq]loginport",
                30,fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginPort.ToString()),
                server_list,
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_xstatus_message", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_xstatus_message", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[plug.icq]icq_xstatus_message",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_xstatus_title", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_xstatus_title", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[plug.icq]icq_xstatus_title",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_away", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_automessage_away", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]AWAY",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_occupied", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_automessage_occupied", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]OCCUPIED",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_dnd", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_automessage_dnd", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]DND",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_freeforchat", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_automessage_freeforchat", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]FREEFORCHAT",
                01, fenlerenView.fenlerenViewControlTypes.None, ""),

                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "icq_automessage_na", "",
                99, fenlerenView.fenlerenViewControlTypes.Textbox, dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_automessage_na", "")),
                dalreNor.Core.ConfigParser.Instance.ConstructCItem(automsg, "", "[ST]NA",
                01, fenlerenView.fenlerenViewControlTypes.None, "")
			};
            return si;
        }

        /// <summary>
        /// A reduced section with only the UIN and password, using the same keys and control types
        /// as the first two entries of StartConfig.
        /// </summary>
        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            fenlerenViewTreeSettings_Section si = new fenlerenViewTreeSettings_Section();
            string usersect = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]usersect");

            si.name = dalreNor.Core.ConfigParser.Instance.GetLangValue("ICQ");
            si.value = new string[]{
				dalreNor.Core.ConfigParser.Instance.ConstructCItem(usersect, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, this.ic.loginPass),
				dalreNor.Core.ConfigParser.Instance.ConstructCItem(usersect, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, this.ic.loginUIN)
			};
            return si;
        }

        /// <summary>
        /// Reloads the settings into the client, so changes saved through the settings tree take
        /// effect without restarting the plugin.
        /// </summary>
        public void ReadConfig() {
			this.ReadSettings();
		}

        public void CloseConfig() { }
        #region Menu
        /// <summary>
        /// The short-menu flag is on only when the stored value is exactly "True"; any other
        /// spelling, such as "true", builds the full menu. count runs through the builders in a
        /// fixed order. On "MSP" each top-level item is stored in ConnectMenu under "ICQ" plus the
        /// current count, so the short menu uses ICQ0 to ICQ4 and the full menu uses ICQ0 to ICQ3.
        /// </summary>
        void CreateIcqMenu() {
            bool bShortMenu = dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_short_menu", "True") == "True" ? true : false;
            cm = new ContextMenu();

            // On devices other than "MSP", a toolbar button is placed first on the main toolbar.
            // It shows the Offline status image and opens cm as its drop-down.
            if (dalreNor.Core.Global.RunningDevice != "MSP") {
                dalreNor.Controls.fenlerenToolbarButton pb = new dalreNor.Controls.fenlerenToolbarButton();
                pb.ButtonType = dalreNor.Controls.dalreNorToolBarButtonType.ProtocolState;
                pb.SectionName = "protocols";
                pb.FunctionName = this.GetProtocolID();
                pb.ImageIndex = dalreNor.Core.Global.GetStatusImageIndex(this.GetProtocolID(), this.GetProtocolID(), dalreNor.Core.dalreNorProtocolStatus.Offline);
                pb.DropDownMenu = this.cm;
                dalreNor.Core.Global.MainToolBar.Insert(0, pb);
            }
            int count = 0;
            if (bShortMenu) {
                count = CreateShortStatusMenu();
            } else {
                count = CreateFullStatusesMenu();
            }
            
            count = CreatePrivacyMenu(count);
            count = CreateXStatusMenu(count);
            count = CreatePrivacyListsMenu(count);
        
            this.Add_Request_XSR_Menu();
            return;
        }

        /// <summary>
        /// Returns 2 because it registers two top-level items, the status header and the
        /// extended-status submenu. On "MSP" the basic statuses go under pItem in ConnectMenu.
        /// Elsewhere they are added directly to cm and pItem is not placed in any menu, which is
        /// why MenuInvoke scans cm in that case.
        /// </summary>
        int CreateShortStatusMenu() {
            int count = 0;
            #region Status menu (Online,away...)
            GSMenuItem mi;
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]status");
            if (dalreNor.Core.Global.RunningDevice == "MSP") {
                dalreNor.Core.Global.ConnectMenu.Add("ICQ" + count.ToString(), pItem);
            }

            this.menuStatus = pItem;
            ++count;
            // txtstatus and status are matched by index, so entry c of the labels must describe
            // entry c of the status values. Adding a status means adding it to both arrays at the
            // same position.
            string[] txtstatus = new string[]{
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]ONLINE"), 
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]AWAY"), 
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]NA"), 
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"), 
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]DND"), 
				dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"),
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};
            dalreNor.Core.dalreNorProtocolStatus[] status = new dalreNor.Core.dalreNorProtocolStatus[]{
				dalreNor.Core.dalreNorProtocolStatus.Online, 
				dalreNor.Core.dalreNorProtocolStatus.Away, 
				dalreNor.Core.dalreNorProtocolStatus.NA, 
				dalreNor.Core.dalreNorProtocolStatus.Occupied, 
				dalreNor.Core.dalreNorProtocolStatus.DND,
				dalreNor.Core.dalreNorProtocolStatus.Invisible,
				dalreNor.Core.dalreNorProtocolStatus.Offline};
            for (int c = 0; c < txtstatus.Length; c++) {
                mi = new GSMenuItem();
                mi.Text = txtstatus[c];
                mi.SCode = status[c];
                mi.Click += new EventHandler(this.menuStatus_Click);
                // Offline starts checked because the client is not connected when the menu is
                // built.
                if (mi.SCode == dalreNor.Core.dalreNorProtocolStatus.Offline) mi.Checked = true;
                if (dalreNor.Core.Global.RunningDevice == "MSP") {
                    pItem.MenuItems.Add(mi);
                } else {
                    cm.MenuItems.Add(mi);
                }
            }
            #endregion

            #region Dopstatus menu (Eating, Dinner...)
            mi = new GSMenuItem();
            mi.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]short_menu_capt");
            if (dalreNor.Core.Global.RunningDevice == "MSP") {
                dalreNor.Core.Global.ConnectMenu.Add("ICQ" + count.ToString(), mi);
            } else {
                cm.MenuItems.Add(mi);
            }

            // Setting this field is what marks the short layout for MenuInvoke.
            this.menuDopStatus = mi;

            ++count;
            string[] txtDopStatus = new string[]{
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]EATING"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]EVIL"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]HOUSE"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]WORKING")}; 
            
            dalreNor.Core.dalreNorProtocolStatus[] DopStatus = new dalreNor.Core.dalreNorProtocolStatus[]{
				dalreNor.Core.dalreNorProtocolStatus.FreeForChat, 
				dalreNor.Core.dalreNorProtocolStatus.Eating, 
				dalreNor.Core.dalreNorProtocolStatus.Evil, 
				dalreNor.Core.dalreNorProtocolStatus.Depression, 
				dalreNor.Core.dalreNorProtocolStatus.House, 
				dalreNor.Core.dalreNorProtocolStatus.Working};
 
            for (int c = 0; c < txtDopStatus.Length; c++) {
                mi = new GSMenuItem();
                mi.Text = txtDopStatus[c];
                mi.SCode = DopStatus[c];
                mi.Click += new EventHandler(this.menuStatus_Click);
                if (mi.SCode == dalreNor.Core.dalreNorProtocolStatus.Offline) mi.Checked = true;
                this.menuDopStatus.MenuItems.Add(mi);
            }
       #endregion

            return count;
        }

        /// <summary>
        /// Puts all thirteen statuses, basic and extended, under one header and returns 1.
        /// menuDopStatus stays null, so MenuInvoke scans menuStatus instead of cm.
        /// </summary>
        int CreateFullStatusesMenu() {
            int count = 0;
            #region Status menu (Online,away...)
            GSMenuItem mi;
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]status");
            if (dalreNor.Core.Global.RunningDevice == "MSP") {
                dalreNor.Core.Global.ConnectMenu.Add("ICQ" + count.ToString(), pItem);
            }else {
                cm.MenuItems.Add(pItem);
            }
            
            this.menuStatus = pItem;
            ++count;
            string[] txtstatus = new string[]{
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]ONLINE"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]AWAY"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]NA"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]OCCUPIED"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]DND"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]INVISIBLE"), 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]FREEFORCHAT"), 
                
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]EATING"),
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]EVIL"),
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]DEPRESSION"),
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]HOUSE"),
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]WORKING"),
                
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[ST]OFFLINE")};

            dalreNor.Core.dalreNorProtocolStatus[] status = new dalreNor.Core.dalreNorProtocolStatus[]{
				dalreNor.Core.dalreNorProtocolStatus.Online, 
				dalreNor.Core.dalreNorProtocolStatus.Away, 
				dalreNor.Core.dalreNorProtocolStatus.NA, 
				dalreNor.Core.dalreNorProtocolStatus.Occupied, 
				dalreNor.Core.dalreNorProtocolStatus.DND,
				dalreNor.Core.dalreNorProtocolStatus.Invisible,
                dalreNor.Core.dalreNorProtocolStatus.FreeForChat,
                
                dalreNor.Core.dalreNorProtocolStatus.Eating,
                dalreNor.Core.dalreNorProtocolStatus.Evil,
                dalreNor.Core.dalreNorProtocolStatus.Depression,
                dalreNor.Core.dalreNorProtocolStatus.House,
                dalreNor.Core.dalreNorProtocolStatus.Working,

                dalreNor.Core.dalreNorProtocolStatus.Offline
            };
            for (int c = 0; c < txtstatus.Length; c++) {
                mi = new GSMenuItem();
                mi.Text = txtstatus[c];
                mi.SCode = status[c];
                mi.Click += new EventHandler(this.menuStatus_Click);
                if (mi.SCode == dalreNor.Core.dalreNorProtocolStatus.Offline) mi.Checked = true;
                this.menuStatus.MenuItems.Add(mi);
            }
            #endregion
            return count;
        }

        /// <summary>
        /// Adds five privacy items whose Code values are 1 to 5. The item whose Code equals the
        /// stored privacy_status starts checked; a stored value outside 1 to 5 leaves none checked.
        /// </summary>
        int CreatePrivacyMenu(int count) {
            #region Privacy statuses
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacy");
            if (Global.RunningDevice == "MSP") {
                Global.ConnectMenu.Add(GetProtocolID() + count.ToString(), pItem);
            } else {
                cm.MenuItems.Add(pItem);
            }
            ++count;
            string[] txtstatus = new string[] {                 
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy1"), 
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy2"), 
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy3"), 
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy4"),
                ConfigParser.Instance.GetLangValue("[plug.icq]privacy5")};

            for (int c = 0; c < txtstatus.Length; c++) {
                GSMenuItem mi = new GSMenuItem();
                mi.Text = txtstatus[c];
                mi.Code = c + 1;
                if (mi.Code == (int)ic.privacy_status) mi.Checked = true;
                mi.Click += new EventHandler(menuPrivacyStatus_Click);
                pItem.MenuItems.Add(mi);
            }

            privacy_parent = pItem;
            #endregion Privacy statuses
            return count;
        }

        /// <summary>
        /// A single clickable item that opens the privacy-lists panel. Its SCode is set to -1
        /// instead of one of the status values used by the status menus, because on non-"MSP" short
        /// menus MenuInvoke compares every leaf in cm against the current status.
        /// </summary>
        int CreatePrivacyListsMenu(int count) {
            #region Privacy lists management
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = ConfigParser.Instance.GetLangValue("[plug.icq]privacylists");
            if (Global.RunningDevice == "MSP") {
                Global.ConnectMenu.Add(GetProtocolID() + count.ToString(), pItem);
            } else {
                cm.MenuItems.Add(pItem);
            }
            pItem.Click += new EventHandler(privacyLists_click);
            pItem.SCode = (dalreNor.Core.dalreNorProtocolStatus)(-1);
            ++count;
        #endregion Privacy lists management
            return count;
        }

        /// <summary>
        /// Builds the privacy-lists panel in a user area from top to bottom: a list-type combo box,
        /// a list box, and a text box with a "+" button on the bottom row. If CreateUserArea
        /// returns null nothing is built, and a tab item is replaced by its tab sheet so the
        /// controls go onto the visible page. In VGA mode the combo box and text box heights are
        /// doubled.
        /// </summary>
        void privacyLists_click(object sender, EventArgs e) {
            Control ctrl = Global.MainForm.CreateUserArea(ConfigParser.Instance.GetLangValue("[plug.icq]privacylists"));
            if (ctrl == null) return;
            if (ctrl.GetType() == typeof(fenlerenTabItem))
                ctrl = (ctrl as fenlerenTabItem).tabsheet;

            int top_=0;
            int vga = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            ComboBox cb_ = new ComboBox();
            cb_.Location = new Point(0, top_);
            cb_.Width = ctrl.Width;
            cb_.Height *= vga;
            top_ += cb_.Height;
            cb_.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_visible"));
            cb_.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_invisible"));
            cb_.Items.Add(ConfigParser.Instance.GetLangValue("[plug.icq]list_ignore"));
            cb_.DropDownStyle = ComboBoxStyle.DropDownList;
            cb_.SelectedValueChanged += new EventHandler(privacy_list_name_changed);
            ctrl.Controls.Add(cb_);
            this.privacy_cb = cb_;

            TextBox tb_ = new TextBox();
            tb_.Height *= vga;
            ListBox lb_ = new ListBox();
            lb_.Location = new Point(0, top_);
            lb_.Width = ctrl.Width;
            // The list box fills whatever height remains between the combo box and the bottom row.
            lb_.Height = ctrl.Height - top_ - tb_.Height;
            top_ += lb_.Height;
            ctrl.Controls.Add(lb_);
            this.privacy_lb = lb_;

            tb_.Location = new Point(0, top_);
            Button btn_ = new Button();
            this.privacy_btn = btn_;
            btn_.Height = tb_.Height;
            btn_.Text = "+";
            // The text box leaves room for the button plus 1 pixel gaps. For example, a 240 pixel
            // wide area and a 40 pixel button give a 198 pixel text box and put the button at x =
            // 199.
            tb_.Width = ctrl.Width - 2 - btn_.Width;

            btn_.Location = new Point(tb_.Width + 1, top_);
            btn_.Click += new EventHandler(privacy_btn_Click);
            ctrl.Controls.Add(tb_);
            ctrl.Controls.Add(btn_);
            this.privacy_tb = tb_;

            // Gives the same height as the calculation above, but in the form that
            // ctrl_privacy_Resize uses.
            this.privacy_lb.Height = this.privacy_tb.Top - (this.privacy_cb.Top + this.privacy_cb.Height);
            ctrl.Resize += new EventHandler(ctrl_privacy_Resize);

            // This local cm is the list box's own delete menu and is separate from the plugin's
            // status menu field of the same name.
            ContextMenu cm = new ContextMenu();
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = ConfigParser.Instance.GetLangValue("[plug.icq]list_delete");
            pItem.Click += new EventHandler(privacy_lb_delete_Click);
            cm.MenuItems.Add(pItem);
            lb_.ContextMenu = cm;
        }

        /// <summary>
        /// Deletes only when an entry is selected and a list type has been chosen. The server-side
        /// item is removed through the client first, and then the entry is removed from the list
        /// box.
        /// </summary>
        void privacy_lb_delete_Click(object sender, EventArgs e) {
            if (this.privacy_lb.SelectedItem == null) return;
            if (selected_list == icqSSIType.None) return;

            ListBoxListItem lbi = (ListBoxListItem)this.privacy_lb.SelectedItem;
            this.ic.SSI_RemoveItem(lbi.item, true);
            this.privacy_lb.Items.Remove(lbi);
        }

        /// <summary>
        /// Keeps the button and text box on the bottom edge after a resize and stretches the list
        /// box to fill the space between them and the combo box.
        /// </summary>
        void ctrl_privacy_Resize(object sender, EventArgs e) {
            Control ctrl = (Control)sender;
            this.privacy_btn.Top = ctrl.Height - this.privacy_btn.Height;
            this.privacy_tb.Top = this.privacy_btn.Top;
            this.privacy_lb.Height = this.privacy_tb.Top - (this.privacy_cb.Top + this.privacy_cb.Height);
        }

        /// <summary>
        /// Sends the typed name to the client as a new item of the selected list type. The list box
        /// is not changed here; it is rebuilt when the combo box selection changes.
        /// </summary>
        void privacy_btn_Click(object sender, EventArgs e) {
            if (selected_list == icqSSIType.None) return;
            if (this.privacy_tb.Text != string.Empty) {
                this.ic.SSI_AddItem(this.privacy_tb.Text, selected_list);
            }
        }

        /// <summary>
        /// Maps combo box indexes 0, 1 and 2 to the visible, invisible and ignore list types, then
        /// rebuilds the list box from the client's ssi_items with only entries of that type. When a
        /// contact with the same name belongs to this plugin, its display name is added in
        /// parentheses; for example, "12345" with display name "Work" is shown as "12345(Work)".
        /// </summary>
        void privacy_list_name_changed(object sender, EventArgs e) {
            this.privacy_lb.Items.Clear();
            switch (this.privacy_cb.SelectedIndex) {
                case 0: selected_list=icqSSIType.VisibleListPermit; break;
                case 1: selected_list=icqSSIType.InvisibleListDeny; break;
                case 2: selected_list = icqSSIType.IgnoreListRecord; break;
                default: selected_list = icqSSIType.None; break;
            }
            foreach (SSI_Item item in this.ic.ssi_items.Items) {
                dalreNor.Core.ContactItem ci = dalreNor.Core.Global.Contacts.Find(item.Name, this);
                ListBoxListItem lbi = new ListBoxListItem();
                lbi.Name = item.Name;
                lbi.item = item;
                if (ci != null) {
                    lbi.Name = lbi.Name + "(" + ci.DisplayName + ")";
                }
                switch (this.privacy_cb.SelectedIndex) {
                    case 0: if (item.Type == icqSSIType.VisibleListPermit) this.privacy_lb.Items.Add(lbi); break;
                    case 1: if (item.Type == icqSSIType.InvisibleListDeny) this.privacy_lb.Items.Add(lbi); break;
                    case 2: if (item.Type == icqSSIType.IgnoreListRecord) this.privacy_lb.Items.Add(lbi); break;
                }
            }
        }

        /// <summary>
        /// Registers one clickable item that opens the extended-status picker. Its SCode is set to
        /// -1 for the same reason as the privacy-lists item.
        /// </summary>
        int CreateXStatusMenu(int count) {
            GSMenuItem pItem = new GSMenuItem();
            pItem.Text = ConfigParser.Instance.GetLangValue("[plug.icq]xstatus");
            if (Global.RunningDevice == "MSP") {
                Global.ConnectMenu.Add(GetProtocolID() + count.ToString(), pItem);
            } else {
                cm.MenuItems.Add(pItem);
            }
            pItem.Click += new EventHandler(select_xstatus_Click);
            pItem.SCode = (dalreNor.Core.dalreNorProtocolStatus)(-1);
            ++count;

            return count;
        }
        /// <summary>
        /// Shows the picker with 38 labels whose array index is the numeric icqXStatus value, along
        /// with the stored message and the icon list. A stored xstatus outside 0 to 37 makes the
        /// txtstatus lookup throw. Every opening adds one pair of MainForm event subscriptions, and
        /// MainForm_OnCloseSelectDialog removes them.
        /// </summary>
        void select_xstatus_Click(object sender, EventArgs e) {
            string[] txtstatus = new string[] { 
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsNone"), //0
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsAngry"), //1
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsDuck"), //2
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsTired"), //3
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsParty"), //4
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsBeer"), //5
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsThinking"), //6
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsEating"), //7
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsTV"), //8
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsFriends"), //9
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsvCoffee"), //10
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsMusic"), //11
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsBusiness"), //12
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsCamera"), //13
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsFunny"), //14
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsPhone"), //15
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsGames"), //16
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsCollege"), //17
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsShopping"), //18
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsSick"), //19
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsSleeping"), //20
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsSurfing"), //21
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsInternet"), //22
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsEngineering"), //23
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsTyping"), //24
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsBarbecue"), //25
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsPPC"), //26
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsMobile"), //27
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsMan"), //28
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsWC"), //29
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsSmoking"), //30
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsSex"), //31
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsQuest"), //32
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsGeometry"), //33
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsLove"), //34
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsReading"), //35
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsGoogle"), //36
                dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]xsRuLove") //37
            };

            string icons = "*IMG0,4 *IMG1,4 *IMG2,4 *IMG3,4 *IMG4,4 *IMG5,4 *IMG6,4 *IMG7,4 " +
                "*IMG8,4 *IMG9,4 *IMG10,4 *IMG11,4 *IMG12,4 *IMG13,4 *IMG14,4 *IMG15,4 " +
                "*IMG0,5 *IMG1,5 *IMG2,5 *IMG3,5 *IMG4,5 *IMG5,5 *IMG6,5 *IMG7,5 " +
                "*IMG8,5 *IMG9,5 *IMG10,5 *IMG11,5 *IMG12,5 *IMG13,5 *IMG14,5 *IMG15,5 " +
                "*IMG0,6 *IMG1,6 *IMG2,6 *IMG3,6 *IMG4,6";

            Global.MainForm.SetSelectByImagesMainStatus(txtstatus, 
                dalreNor.Core.ConfigParser.Instance.ReadConfigValue("icq_xstatus_message", string.Empty), 
                icons);
            ComboBox cb = Global.MainForm.GetSelectComboBox();
            cb.Text = txtstatus[(int)ic.xstatus];
            Global.MainForm.OnSelectImage += new dalreNor.Core.dalreNorEvent(MainForm_OnSelectImage);
            Global.MainForm.OnCloseSelectDialog += new dalreNor.Core.dalreNorEvent(MainForm_OnCloseSelectDialog);
        }

        /// <summary>
        /// Unsubscribes first so the next opening starts with exactly one handler pair. Removing
        /// with a new delegate works because delegates compare equal by target and method.
        /// eventdata must be a boxed bool that is true when the user confirmed the choice.
        /// </summary>
        void MainForm_OnCloseSelectDialog(object eventdata) {
            Global.MainForm.OnSelectImage -= new dalreNor.Core.dalreNorEvent(MainForm_OnSelectImage);
            Global.MainForm.OnCloseSelectDialog -= new dalreNor.Core.dalreNorEvent(MainForm_OnCloseSelectDialog);
            bool changed = (bool)eventdata;
            if (changed) {
                ComboBox cb = Global.MainForm.GetSelectComboBox();
                // Math.Max turns a SelectedIndex of -1 (no selection) into 0, the first entry in
                // the list.
                this.ic.xstatus = (icqXStatus)Math.Max(0, cb.SelectedIndex);
                TextBox tb = Global.MainForm.GetSelectTextBox();
                ConfigParser.Instance["icq_xstatus_message"] = tb.Text;
                // The new extended status is sent only while online. The value is stored in both
                // cases, so the next ReadSettings applies it to the client.
                if (this.ic.isOnline)
                    this.ic.Set_xStatus(this.ic.xstatus);
                
                ConfigParser.Instance["icq_xstatus_value"] = ((int)this.ic.xstatus).ToString();
            }
        }

        /// <summary>
        /// Translates the picked image index into a combo box position by subtracting 63. For
        /// example, index 63 selects entry 0 and index 65 selects entry 2. Setting SelectedIndex
        /// outside the item range throws.
        /// </summary>
        void MainForm_OnSelectImage(object eventdata) {
            int index = (int)eventdata;
            ComboBox cb = Global.MainForm.GetSelectComboBox();
            cb.SelectedIndex = index - 63;
        }

        /// <summary>
        /// Skipped on "MSP". Every toolbar button whose FunctionName is "INTF_INFO" gets an "ICQ"
        /// submenu holding the request item. The loop casts each toolbar item to
        /// fenlerenToolbarButton.
        /// </summary>
        void Add_Request_XSR_Menu() {
            if (dalreNor.Core.Global.RunningDevice == "MSP") return;
            foreach (dalreNor.Controls.fenlerenToolbarButton tb in dalreNor.Core.Global.MainToolBar.Items) {
                if (tb.FunctionName == "INTF_INFO") {
                    GSMenuItem pi = new GSMenuItem();
                    pi.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("ICQ");
                    pi.Tag = 0;
                    tb.DropDownMenu.MenuItems.Add(pi);

                    GSMenuItem mi = new GSMenuItem();
                    mi.Text = dalreNor.Core.ConfigParser.Instance.GetLangValue("[plug.icq]request_xtext");
                    mi.Tag = 0;
                    mi.Click += new EventHandler(request_xtext_Click);
                    pi.MenuItems.Add(mi);
                }
            }
        }

        /// <summary>
        /// Sends the request only for the currently selected contact, and only when that contact
        /// belongs to this plugin; otherwise it does nothing.
        /// </summary>
        void request_xtext_Click(object sender, EventArgs e) {
            dalreNor.Core.ContactItem ci = dalreNor.Core.Global.MainForm.CurrentContact;
            if (ci == null) return;
            if (ci.owner != this) return;
            this.ic.Send_XS_Text_Request(ci.ID);
        }

        /// <summary>
        /// Radio-style selection: clears every sibling under xstatus_parent, checks the clicked
        /// item, sends its Code as the extended status and stores it under icq_xstatus_value.
        /// </summary>
        private void menuxStatus_Click(object sender, EventArgs e) {
            dalreNor.Controls.GSMenuItem mi = (dalreNor.Controls.GSMenuItem)sender;
            foreach (MenuItem item in xstatus_parent.MenuItems) {
                item.Checked = false;
            }
            mi.Checked = true;
            this.ic.Set_xStatus((icqXStatus)mi.Code);
            ConfigParser.Instance["icq_xstatus_value"] = mi.Code.ToString();        
        }

        /// <summary>
        /// Radio-style selection among the privacy items. The new privacy_status is sent to the
        /// server straight away and stored under icq_privacy_status for the next ReadSettings.
        /// </summary>
        private void menuPrivacyStatus_Click(object sender, EventArgs e) {
            dalreNor.Controls.GSMenuItem mi = (dalreNor.Controls.GSMenuItem)sender;
            foreach (MenuItem item in privacy_parent.MenuItems) {
                item.Checked = false;
            }
            mi.Checked = true;
            this.ic.privacy_status = (icqPrivacyStatus)mi.Code;
            ic.SendPrivacyStatus();
            ConfigParser.Instance["icq_privacy_status"] = mi.Code.ToString();
        }

        /// <summary>
        /// Chooses one of three paths. Offline disconnects and publishes an Offline
        /// ChangeProtocolState notice. When not yet online, it connects and records the chosen
        /// status for the client to apply after login. When already online, the status is sent
        /// directly.
        /// </summary>
        private void menuStatus_Click(object sender, EventArgs e) {
			dalreNor.Controls.GSMenuItem mi = (dalreNor.Controls.GSMenuItem)sender;
            if (mi.SCode == dalreNor.Core.dalreNorProtocolStatus.Offline) {
                this.ic.SrvDisconnect(true);
                dalreNor.Core.dalreNorProtocolStatusMessage mPS = new dalreNor.Core.dalreNorProtocolStatusMessage();
                mPS.status = dalreNor.Core.dalreNorProtocolState.ChangeProtocolState;
                mPS.data = dalreNor.Core.dalreNorProtocolStatus.Offline;
                mPS.protocol = "ICQ";
                // This notification comes back through NotifyQueue_OnProtocolNotify if the queue
                // relays it, and that is how the Offline item gets its check mark.
                dalreNor.Core.Global.NotifyQueue.onProtocolNotify(mPS);
                return;
            }
            if (!this.ic.isOnline) {
                this.ic.Connect();
				// Online is what the client goes to after a plain connect, so no follow-up status
				// change is requested for it. Any other choice is stored in
				// settings_autostatus_set with settings_changestatus set.
				if(mi.SCode != dalreNor.Core.dalreNorProtocolStatus.Online){
					this.ic.settings_autostatus_set = mi.SCode;
					this.ic.settings_changestatus = true;
				}else
					this.ic.settings_changestatus = false;
			} else {
				this.ic.SendStatus(mi.SCode);
			}
		}
        #endregion Menu

        /// <summary>
        /// Handles only messages addressed to contacts whose "Proto" is "ICQ" and that are not
        /// marked DenyProtocolSend. A non-empty networktext is sent in place of msgtext.
        /// </summary>
        private void NotifyQueue_OnOutgoingMessage(object eventdata) {
			dalreNor.Core.dalreNorMessage msg = (dalreNor.Core.dalreNorMessage) eventdata;
			if (msg.tomsg.options["Proto"] != "ICQ") return;
            if (msg.DenyProtocolSend) return;
			string message = (msg.networktext == string.Empty ? msg.msgtext : msg.networktext);
            // UTF-8 is used only when the contact's CapsList contains the client's capability
            // entry at index 11 and the use-UTF-8 setting is on; otherwise the client is told not
            // to use it.
            bool support_utf8_property = msg.tomsg.nsave["CapsList"].IndexOf(this.ic.capabilities_def[11]) != -1;

			this.ic.SendMessage(msg.tomsg.ID, message, support_utf8_property && this.ic.settings_use_utf8_if_possible);
		}

        /// <summary>
        /// Tells the client about contacts added for ICQ; contacts from other protocols are
        /// ignored.
        /// </summary>
        private void NotifyQueue_OnAddContact(object eventdata) {
			dalreNor.Core.ContactItem ci = (dalreNor.Core.ContactItem) eventdata;
			if (ci.options["Proto"] == this.GetProtocolID())
				this.ic.SendAddedcontact(ci.ID);
		}
	}
}
