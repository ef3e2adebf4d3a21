/*
 * Runs the main window of a mobile messaging client. A tab strip holds the contact tree on its
 * first page and one message log with an input box on each later page, with a toolbar and context
 * menus around it. Core notify-queue events are queued under a lock and passed to the UI thread
 * through Invoke. There MessageHandler sends each payload by type to the contact-status, message,
 * protocol-notify and network-error handlers. One FormStatus value picks the screen shown (splash,
 * contact list, settings, about, add or rename input, image picker), and the toolbar's OK and
 * Close buttons act on that status. Temporary screens are panels or loose controls laid over the
 * hidden tab control and are disposed when the status returns to Normal or the splash. Layout is
 * recomputed from the client size, the input panel height and the VGA multiplier on resize,
 * rotation and input panel changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using Microsoft.WindowsCE.Forms;
using System.Runtime.InteropServices;
using OpenNETCF.Win32;

using dalreNor.CfgView;
using dalreNor.Core;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Interface
{
    /// <summary>
    /// The base class fenlerenMainForm declares the virtual members overridden here:
    /// CurrentContact, the select-by-images screen, its combo box and text box, SetNormalStatus and
    /// the user areas.
    /// </summary>
    public class gsForm : fenlerenMainForm
    {
        #region Interface special api

        /// <summary>
        /// GetModuleHandle(null) returns the handle of the running executable. gsForm_Load passes
        /// it to LoadIcon to get the tray icon.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "GetModuleHandleW", SetLastError = true)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("coredll.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, uint Icon);

        [DllImport("coredll.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        #endregion

        #region Class Var's

        /// <summary>
        /// Every read goes through the ConfigParser singleton. Values that settings screens or
        /// plugins write are therefore seen on the next read, with no local copy to refresh.
        /// </summary>
        private static ConfigParser settings
        {
            get { return ConfigParser.Instance; }
        }

        /// <summary>
        /// Hashtable for control needs on main dialog state
        /// </summary>
        private Hashtable controls = new Hashtable();

        /// <summary>
        /// CreateNotification returns early while this is set. It starts true, changeStatus clears
        /// it when a protocol reports a non-offline status, and it is set again when a protocol
        /// goes offline. SetOfflineStatusInList raises it for the length of its own mass status
        /// change.
        /// </summary>
        private bool disable_notify = true;
        /// <summary>
        /// Set by Activated and cleared by Deactivate. Incoming message balloons are created only
        /// while it is false, and OpenMsgTab switches to a tab only while it is true.
        /// </summary>
        private bool fVisible = true;
        /// <summary>
        /// Every screen switch writes this value. toolBar_ButtonClick, SettingsMenuClick and most
        /// handlers test it first to decide whether they apply.
        /// </summary>
        private fenlerenInterfaceStatus FormStatus = fenlerenInterfaceStatus.SplashScreen;
        public Panel cPanel;
        private TextBox cTextBox;
        private ComboBox proto;
        /// <summary>
        /// Target of the rename screen. RenameMI_Click sets cItem for a contact or cNode for a
        /// group, and RenameContact reads whichever matches FormStatus.
        /// </summary>
        private ContactItem cItem = null;
        private fenlerenViewTreeNode cNode = null;
        private ContactList cl = new ContactList();

        // Contact INFO Services
        private ConfigView cfview;
        /// <summary>
        /// Set when an info, auth or auth-reply request is sent for a contact. It is cleared when
        /// the info reply is shown or a protocol goes offline.
        /// </summary>
        private ContactItem req_info = null;
        public ContextMenu clMenu;
        private MenuItem RequestInfoMI;
        private MenuItem MoveToGroupMI;
        private MenuItem SendMessageMI;
        private MenuItem AddContactMI;
        private MenuItem DeleteMI;
        private MenuItem RenameMI;

        /// <summary>
        /// Drawn on the splash by DrawImages and measured there to size text_rect, the area that
        /// gsForm_MouseDown accepts as a tap.
        /// </summary>
        private string status_string = "Tap here to online!";

        /// <summary>
        /// Height of the on-screen input panel while it is shown, and 0 otherwise. ResizeTabControl
        /// subtracts it from the tab control height.
        /// </summary>
        public int ipHeight = 0;
        public Microsoft.WindowsCE.Forms.InputPanel iPanel;
        /// <summary>
        /// Tap area for the splash text, rebuilt on each splash paint. Until the first paint it is
        /// empty at (0,0), so only a tap on that exact pixel matches.
        /// </summary>
        private Rectangle text_rect = new Rectangle(0, 0, 0, 0);
        /// <summary>
        /// Mirrors InputPanel.Enabled. It is refreshed in Load, on EnabledChanged, on resize and on
        /// focus, and it decides whether input boxes and send buttons are laid out and shown.
        /// </summary>
        public bool settings_ipanel_status = false;

        /// <summary>
        /// True once the contact list replaces the splash. DrawConnectStatus stops repainting while
        /// it is set, and the close paths for about and settings use it to choose between Normal
        /// and SplashScreen.
        /// </summary>
        private bool show_contactlist = false;

        private Bitmap i_logo = null;
        private Bitmap i_dalrenor = null;
        /// <summary>
        /// Splash bitmaps for the manual layout, keyed "1" to "N" by PrepareImages_ManualLayout.
        /// DrawImages_Manual uses the same keys as the first field of each layout entry.
        /// </summary>
        private Hashtable splash = null;
        private TextBox FilterTextBox;
        /// <summary>
        /// Balloons keyed by their hash code. CreateNotification adds them, the balloon handlers
        /// remove or re-add them, and gsForm_Closed disposes whatever is left.
        /// </summary>
        private Hashtable baloons = new Hashtable();
        private Icon baloon_icon;
        private MenuItem menuItem1;
        private MenuItem CreateGroupMI;
        private MenuItem menuItem2;

        public fenlerenViewTree treeView;
        public fenlerenTab tabControl;
        public fenlerenToolbar toolBar;
        private MenuItem SaveToSrvMI;
        private MenuItem DelFromServerMI;

        private MyNotifyIcon notifyIcon;
        
        private MenuItem ViewInInvisMI;

        /// <summary>
        /// Tree image strip of 16 or 32 pixel cells. The tree, the tab icons, the toolbar and the
        /// image picker all share it.
        /// </summary>
        private Bitmap Images;

        /// <summary>
        /// The interface_* fields below hold built-in defaults that ReadSettings replaces. Each
        /// stored key overrides its field, and a missing key leaves the field's current value.
        /// </summary>
        public bool interface_settings_cache = false;
        public bool interface_disablewelcomescreen = false;
        public bool interface_show_tray_icon = true;
        public bool interface_hideoffline;
        public bool interface_force_qvgamode = false;
        public bool interface_override_status_by_xstatus = false;
        public bool interface_show_xstatus_and_client = false;

        public bool interface_use_shift_combo = false;

        private string interface_sounds_incoming = "";
        private string interface_sounds_gotonline = "";

        public int interface_messages_template = 2;
        public int interface_textboxheight = 32;
        public bool interface_show_xstatus = true;
        public bool interface_show_clientico = true;
        public bool interface_save_autoadded = true;
        public bool interface_showcounters = true;
        public bool interface_collapse_groups = true;


        /// <summary>
        /// Screen width at the last paint. gsForm_Paint compares it with the current width to catch
        /// rotation and resolution changes that arrive without a Resize event.
        /// </summary>
        private int _lastX = Screen.PrimaryScreen.Bounds.Width;

        private Hashtable notify_list = new Hashtable();
        #endregion

        #region Constructor
        /// <summary>
        /// Builds only the context menu and the form's event wiring. The toolbar, tab control and
        /// tree are created later in gsForm_Load, so handlers that touch them must not run before
        /// Load.
        /// </summary>
        public gsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Устранение утечки памяти
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Removes the tray icon before base disposal. The icon is created only when
            // interface_show_tray_icon is set, which is why it is checked for null.
            if (notifyIcon != null)
            {
                notifyIcon.Remove();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Menu texts set here are placeholders that gsForm_Load replaces with language values.
        /// MoveToGroupMI gets no Click handler because its submenu items are built and wired by
        /// CreateMoveToGroupMenu. The order added to clMenu here is rebuilt by
        /// treeView_OnSelectedNodeChanged whenever the selection changes.
        /// </summary>
        private void InitializeComponent()
        {

            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(gsForm));

            this.clMenu = new System.Windows.Forms.ContextMenu();
            this.SendMessageMI = new System.Windows.Forms.MenuItem();
            this.RequestInfoMI = new System.Windows.Forms.MenuItem();
            this.ViewInInvisMI = new System.Windows.Forms.MenuItem();
            this.SaveToSrvMI = new System.Windows.Forms.MenuItem();
            this.DelFromServerMI = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.AddContactMI = new System.Windows.Forms.MenuItem();
            this.RenameMI = new System.Windows.Forms.MenuItem();
            this.DeleteMI = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.CreateGroupMI = new System.Windows.Forms.MenuItem();
            this.MoveToGroupMI = new System.Windows.Forms.MenuItem();
            // 
            // clMenu
            // 
            this.clMenu.MenuItems.Add(this.SendMessageMI);
            this.clMenu.MenuItems.Add(this.RequestInfoMI);
            this.clMenu.MenuItems.Add(this.ViewInInvisMI);
            this.clMenu.MenuItems.Add(this.SaveToSrvMI);
            this.clMenu.MenuItems.Add(this.DelFromServerMI);
            this.clMenu.MenuItems.Add(this.menuItem2);
            this.clMenu.MenuItems.Add(this.AddContactMI);
            this.clMenu.MenuItems.Add(this.RenameMI);
            this.clMenu.MenuItems.Add(this.DeleteMI);
            this.clMenu.MenuItems.Add(this.menuItem1);
            this.clMenu.MenuItems.Add(this.CreateGroupMI);
            this.clMenu.MenuItems.Add(this.MoveToGroupMI);
            // 
            // SendMessageMI
            // 
            this.SendMessageMI.Text = "send message";
            this.SendMessageMI.Click += new System.EventHandler(this.SendMessageMI_Click);
            // 
            // RequestInfoMI
            // 
            this.RequestInfoMI.Text = "Request info";
            this.RequestInfoMI.Click += new System.EventHandler(this.RequestInfoMI_Click);
            // 
            // ViewInInvisMI
            // 
            this.ViewInInvisMI.Text = "[popup]viewininvis";
            this.ViewInInvisMI.Click += new System.EventHandler(this.ViewInInvisMI_Click);
            // 
            // SaveToSrvMI
            // 
            this.SaveToSrvMI.Text = "[popup]savetoserver";
            this.SaveToSrvMI.Click += new System.EventHandler(this.SaveToSrvMI_Click);
            // 
            // DelFromServerMI
            // 
            this.DelFromServerMI.Text = "[popup]delfromsrv";
            this.DelFromServerMI.Click += new System.EventHandler(this.DelFromServerMI_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "-";
            // 
            // AddContactMI
            // 
            this.AddContactMI.Text = "Add contact";
            this.AddContactMI.Click += new System.EventHandler(this.AddContactMI_Click);
            // 
            // RenameMI
            // 
            this.RenameMI.Text = "Rename";
            this.RenameMI.Click += new System.EventHandler(this.RenameMI_Click);
            // 
            // DeleteMI
            // 
            this.DeleteMI.Text = "Delete";
            this.DeleteMI.Click += new System.EventHandler(this.DeleteMI_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "-";
            // 
            // CreateGroupMI
            // 
            this.CreateGroupMI.Text = "Create Group";
            this.CreateGroupMI.Click += new System.EventHandler(this.CreateGroupMI_Click);
            // 
            // MoveToGroupMI
            // 
            this.MoveToGroupMI.Text = "Move to group";

            this.ClientSize = new System.Drawing.Size(240, 268);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Text = "callaNix";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.gsForm_Paint);
            this.Resize += new System.EventHandler(this.gsForm_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.gsForm_Closing);
            this.GotFocus += new EventHandler(gsForm_GotFocus);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gsForm_MouseDown);
            this.Load += new System.EventHandler(this.gsForm_Load);
        }

        /// <summary>
        /// Each key is read with the field's current value as its default. Calling this again after
        /// the settings screen picks up edits and keeps values for keys that were never stored.
        /// </summary>
        private void ReadSettings()
        {
            // The sound settings hold paths relative to settings_apppath. They are joined to it
            // when Sound.Play is called.
            this.interface_sounds_incoming = settings.ReadConfigValue("interface_sounds_incoming", this.interface_sounds_incoming);
            this.interface_sounds_gotonline = settings.ReadConfigValue("interface_sounds_gotonline", this.interface_sounds_gotonline);

            this.interface_messages_template = settings.ReadIntValue("interface_messages_template", this.interface_messages_template);
            this.interface_settings_cache = settings.ReadBoolValue("interface_settings_cache", this.interface_settings_cache);
            this.interface_disablewelcomescreen = settings.ReadBoolValue("interface_disablewelcomescreen", this.interface_disablewelcomescreen);
            this.interface_show_tray_icon = settings.ReadBoolValue("interface_show_tray_icon", this.interface_show_tray_icon);
            this.interface_hideoffline = settings.ReadBoolValue("interface_hideoffline", this.interface_hideoffline);
            this.interface_textboxheight = settings.ReadIntValue("interface_textboxheight", this.interface_textboxheight);
            this.interface_force_qvgamode = settings.ReadBoolValue("interface_force_qvgamode", this.interface_force_qvgamode);

            this.interface_override_status_by_xstatus = settings.ReadBoolValue("interface_override_status_by_xstatus", this.interface_override_status_by_xstatus);
            this.interface_show_xstatus_and_client = settings.ReadBoolValue("interface_show_xstatus_and_client", this.interface_show_xstatus_and_client);
            this.interface_show_clientico = settings.ReadBoolValue("interface_show_clientico", this.interface_show_clientico);
            this.interface_show_xstatus = settings.ReadBoolValue("interface_show_xstatus", this.interface_show_xstatus);
            this.interface_save_autoadded = settings.ReadBoolValue("interface_save_autoadded", this.interface_save_autoadded);

            this.interface_use_shift_combo = settings.ReadBoolValue("interface_use_shift_combo", this.interface_use_shift_combo);

            this.interface_showcounters = settings.ReadBoolValue("interface_showcounters", this.interface_showcounters);
            this.interface_collapse_groups = settings.ReadBoolValue("interface_collapse_groups", this.interface_collapse_groups);
        }

        #endregion

        #region gsForm Initialization

        /// <summary>
        /// The order of steps matters here. The core and settings come first, then CreateInterface,
        /// then ResizeControls, because resizing reads the tab control, tree and toolbar that
        /// CreateInterface builds. Queue handlers are attached only after those controls exist, and
        /// plugins start before the contacts file is loaded into the tree.
        /// </summary>
        private void gsForm_Load(object sender, EventArgs e)
        {
            Core.Global.InitCore();

            // This makes true the default that ReadSettings passes for
            // interface_disablewelcomescreen. The splash is therefore skipped unless the stored
            // setting turns it back on.
            interface_disablewelcomescreen = true;

            Global.MainForm = this;

            this.Height = 320;
            this.Top = 0;
            this.BackColor = Color.FromArgb(214, 214, 214);

            // The input panel is created before ReadSettings and CreateInterface.
            // settings_ipanel_status is read from it when the first log pages and resize passes
            // are laid out.
            iPanel = new Microsoft.WindowsCE.Forms.InputPanel();
            iPanel.EnabledChanged += new EventHandler(this.inputPanel_EnabledChanged);
            
            settings_ipanel_status = iPanel.Enabled;

			ReadSettings();
			
            if (settings["interface_status_ICQ_offset"] == null)
                settings.ReadConfigValue("interface_status_ICQ_offset", "16");

            CreateInterface();

            ResizeControls();

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.MaximizeBox = true;

            // Five of these events share one handler, which queues the payload and marshals it to
            // the UI thread. The contact-dialog and after-config events get their own handlers.
            Global.NotifyQueue.OnContactChangeStatus 	+= new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnReceiveMessage 		+= new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnNetworkError 			+= new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnProtocolNotify 		+= new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnOutgoingMessage 		+= new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnCreateContactDialog	+= new dalreNorEvent(NotifyQueue_OnCreateContactDialog);
            Global.NotifyQueue.OnAfterLoadConfig		+= new dalreNorEvent(NotifyQueue_OnAfterLoadConfig);
			settings.settings_LogPath = settings.settings_apppath + "debug\\";
            
            this.Activated 	+= new EventHandler(gsForm_Activated);
            this.Deactivate += new EventHandler(gsForm_Deactivate);
            this.Paint 		+= new PaintEventHandler(this.gsForm_Paint);
            this.Closed 	+= new EventHandler(gsForm_Closed);

            // Language values replace the placeholder texts from InitializeComponent. Each key is
            // looked up with the "[popup]" prefix.
            SendMessageMI.Text 	= settings.GetLangValue("[popup]Send message");
            RequestInfoMI.Text 	= settings.GetLangValue("[popup]Request info");
            RenameMI.Text 		= settings.GetLangValue("[popup]Rename");
            DeleteMI.Text 		= settings.GetLangValue("[popup]Delete");
            MoveToGroupMI.Text 	= settings.GetLangValue("[popup]Move to group");
            AddContactMI.Text 	= settings.GetLangValue("[popup]addcontact");
            CreateGroupMI.Text 	= settings.GetLangValue("[popup]creategroup");
            SaveToSrvMI.Text 	= settings.GetLangValue("[popup]savetoserver");
            DelFromServerMI.Text = settings.GetLangValue("[popup]delfromsrv");
            ViewInInvisMI.Text 	= settings.GetLangValue("[popup]viewininvis");
            clMenu.Popup 		+= new EventHandler(clMenu_Popup);
            
            // With the welcome screen off, the form goes straight to the contact list. Otherwise
            // it shows the splash, whose text tells the user to tap: on first run the tap opens
            // settings (gsForm_MouseDown), otherwise it connects all protocols.
            if (interface_disablewelcomescreen)
            {
                this.FormStatus = fenlerenInterfaceStatus.Normal;
                this.show_contactlist = true;
            }
            else
            {
                PrepareImages();
                
                if(!settings.isFirstRun)
                    DrawConnectStatus(settings.GetLangValue("[cs]taptoconnect"));
                else
                    DrawConnectStatus(settings.GetLangValue("[cs]taptocfg"));

                tabControl.Visible = false;
            }
            
            new fenlerenDefaultDialogCreator();
            
            // Each plugin is stored under its full type name and started at once, in the order
            // listed.
            RegisterPlugin(new dalreNor.Plugins.Icq.IcqPlugin());
            RegisterPlugin(new dalreNor.Plugins.Vibrate.VibratePlugin());
            RegisterPlugin(new dalreNor.Plugins.SearchEm.SearchEmPlugin());
            RegisterPlugin(new dalreNor.Plugins.Chat.ChatPlugin());
            RegisterPlugin(new dalreNor.Plugins.SelectSmileys.SelectSmileysPlugin());
            RegisterPlugin(new dalreNor.Plugins.History.HistoryPlugin());
            RegisterPlugin(new  dalreNor.Plugins.NotifyControl.NotifyControlPlugin());
            RegisterPlugin( new dalreNor.Plugins.Dialer.DialerPlugin());
            RegisterPlugin(new dalreNor.Plugins.AntiSpam.AntiSpamPlugin());
            RegisterPlugin(new dalreNor.Plugins.KeepAlive.KeepAlivePlugin());
            
            // An empty settings_contactsdb means contacts.cdb in the application folder.
            // icqNotify_refreshlist and gsForm_Closing apply the same rule when they save.
            if (settings.settings_contactsdb == string.Empty)
                Global.Contacts.Load(settings.settings_apppath + "contacts.cdb");
            else
                Global.Contacts.Load(settings.settings_contactsdb);

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // The tray icon is created only when enabled. Tapping it brings the window to the
            // foreground through notifyIcon_Click.
            if (interface_show_tray_icon)
            {
                IntPtr ico = LoadIcon(GetModuleHandle(null), 32512);

                this.notifyIcon = new MyNotifyIcon();
                this.notifyIcon.Click += new EventHandler(this.notifyIcon_Click);
                this.notifyIcon.Add(ico);
            }

            // Selecting the first node gives the keyboard and the context menu a starting contact
            // or group.
            if (treeView.Nodes.Count > 0)
                treeView.SelectedNode = treeView.Nodes[0];

            CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
            SetButtons(0);
            
            if (this.FormStatus == fenlerenInterfaceStatus.Normal)
                treeView.Focus();

            // The tree is hidden while Load fills it and then force-refreshed, so the list is
            // drawn once after all nodes are in place.
            treeView.Visible = false;
            Global.Contacts.Load(treeView, interface_hideoffline, true);
            treeView.ForceRefreshItems();
            treeView.Visible = true;
            treeView.Invalidate();
            
            // The move-to-group submenu is built after the contacts load, because it lists the
            // groups that loading creates.
            CreateMoveToGroupMenu(MoveToGroupMI);
            Global.NotifyQueue.onAfterInitPlugins("interface");
        }

        /// <summary>
        /// Plugins are keyed by full type name in Global.Plugins._plugins and started right after
        /// they are added.
        /// </summary>
        private void RegisterPlugin(dalreNorPlugin plug)
        {
            Global.Plugins._plugins.Add(plug.GetType().FullName, plug);
            plug.Start();
        }
        
        #endregion

        #region dalreNorHandler Implementation

        /// <summary>
        /// Event Data Queue
        /// </summary>
        private Queue eventdata = new Queue();

        /// <summary>
        /// May be called from the notify queue on any thread. The payload is queued under the
        /// queue's lock and Invoke runs MessageHandler on the UI thread. A null payload is replaced
        /// by a plain object so every Invoke has an entry to take; that object matches none of
        /// MessageHandler's type tests and is dropped. Any exception from queuing or Invoke is
        /// discarded.
        /// </summary>
        private void dalreNorMessageHandler(object param)
        {
            try
            {
	            lock (eventdata.SyncRoot)
	            {
	            	if(param != null)
            			eventdata.Enqueue(param);
		            else
            			eventdata.Enqueue(new object());
	            }
	            this.Invoke(new EventHandler(MessageHandler));
            }
            catch
            {}
        }

        /// <summary>
        /// Main event handler
        /// </summary>
        public void MessageHandler(object sender, EventArgs args)
        {
            // Each call takes one queued payload and dispatches it, then calls itself again. The
            // chain drains everything queued and ends when a call finds the queue empty and
            // returns. The type tests are separate ifs, so a payload of a class that matches more
            // than one test reaches each matching handler. An exception in a handler is logged and
            // draining continues with the next entry.
            try
            {
                object payload = null;
                lock (eventdata.SyncRoot)
                {
                    if(eventdata.Count == 0)
                    	return;
                    payload = eventdata.Dequeue();
                }

                if (payload is ContactItem)
                    changeContactStatus(payload);
                    
                if (payload is dalreNorMessage)
                    receiveMessage(payload);
                    
                if (payload is dalreNorProtocolStatusMessage)
                    icqNotify(payload);
                    
                if (payload is dalreNorNetworkErrorMessage)
                    dalreNorNetworkError(payload);
            }
            catch (Exception e)
            {
                settings.ALog(e.Message);
            }
            
            MessageHandler(sender, args);
		}

        /// <summary>
        /// NetworkError only changes the splash text back to the tap-to-connect prompt.
        /// ProtocolError looks up "[error]" plus the error string as a language key; for an error
        /// string "X" the key is "[error]X", and the result is shown in a message box.
        /// </summary>
        private void dalreNorNetworkError(object param)
        {
            dalreNorNetworkErrorMessage msg = (dalreNorNetworkErrorMessage)param;
            switch (msg.status)
            {
                case dalreNorNetworkStatus.NetworkError:
                    {
                        DrawConnectStatus(settings.GetLangValue("[cs]taptoconnect"));
                        break;
                    }
                case dalreNorNetworkStatus.ProtocolError:
                    {
                        string str = "[error]" + msg.ErrorString;
                        str = settings.GetLangValue(str);
                        MessageBox.Show(str);
                        break;
                    }
            }
        }

        /// <summary>
        /// Обработка события - изменение статуса протокола
        /// </summary>
        /// <param name="status"></param>
        private void changeStatus(dalreNorProtocolStatus status, string protocol)
        {
            // Update Toolbar item
            foreach (fenlerenToolbarButton btn in toolBar.Items)
            {
                // Only the first button whose FunctionName equals the protocol id is updated.
                if (btn.ButtonType == dalreNorToolBarButtonType.ProtocolState && btn.FunctionName==protocol)
                {
                    btn.ImageIndex = Core.Global.GetStatusImageIndex(protocol, "ICQ", status);
					break;
                }
            }

            // Any status other than Offline counts as connected. It enables balloons and, on the
            // first such status, swaps the splash for the tab control and frees the splash
            // bitmaps.
            if (status != dalreNorProtocolStatus.Offline)
            {
                disable_notify = false;
                if (this.FormStatus == fenlerenInterfaceStatus.SplashScreen)
                {
                    this.FormStatus = fenlerenInterfaceStatus.Normal;

                    this.tabControl.Visible = true;
                    this.treeView.Visible = true;
                    this.show_contactlist = true;
                    // The pages got their size only now that the tab control is laid out.
                    ResizeContactsPage();
                    this.tabControl.Invalidate();
                    DisposeImages();
                }
                return;
            }
            else
            {
                // An offline report while the splash is still showing needs no work, because
                // nothing has been shown yet.
                if (this.FormStatus == fenlerenInterfaceStatus.SplashScreen)
                    return;
                
                // clear protocol connection status
                req_info = null;
                this.disable_notify = true;

                // Marks every contact of this protocol offline and refreshes the list, with
                // notifications held off during the change.
                SetOfflineStatusInList(protocol);

                // Search other protocols
                foreach (dalreNorProtocolPlugin p in Global.InstalledProtocols.Values)
                {
                    if (p.Connected())
                        return;
                }
                // if offline - change state
                if(settings.ReadBoolValue("interface_disablewelcomescreen", false))
                {
                    if (this.FormStatus != fenlerenInterfaceStatus.Normal)
                        return;

                    this.tabControl.Visible = true;
                    this.show_contactlist = true;
                    this.FormStatus = fenlerenInterfaceStatus.Normal;
                    return;
                }

                // Bitmaps are reloaded before the status test, because changeStatus freed them
                // with DisposeImages when it left the splash.
                PrepareImages();

                if (this.FormStatus != fenlerenInterfaceStatus.Normal)
                    return;
                
                // Back to the splash: select the contact page so the return to Normal starts from
                // the list, hide the tabs and redraw the tap-to-connect text.
                this.FormStatus = fenlerenInterfaceStatus.SplashScreen;

                this.tabControl.SelectedIndex = 0;
                this.tabControl.Visible = false;
                this.show_contactlist = false;

                SetButtons(0);
                DrawConnectStatus(settings.GetLangValue("[cs]taptoconnect"));
            }
        }

        /// <summary>
        /// Обработка события - Смена статуса контакта
        /// </summary>
        /// <param name="param"></param>
        private void changeContactStatus(object param)
        {
            // Refreshes one contact's presentation after a status change: group counter, markers,
            // icons, tab image, visibility and the online sound. LastNotifyStatus in the contact
            // holds the status seen on the previous call. A missing value is taken as Offline, so
            // the first Online report counts as coming online. Contacts without an interface
            // object (never added to the tree) are ignored.
            ContactItem ci = (ContactItem)param;
            
            ContactIFace ci_iface = (ContactIFace)ci["interface"];
            if (ci_iface == null)
                return;

            object obj = ci["LastNotifyStatus"];
            dalreNorProtocolStatus lastnotifystatus = dalreNorProtocolStatus.Offline;
            if (obj != null)
            	lastnotifystatus = (dalreNorProtocolStatus)obj;

            #region change group header text
            // Group counters show online and total members. For a group captioned Friends with 5
            // members of which 2 are not offline, the header becomes "<b>Friends</b> (2/5)".
            if (settings.ReadBoolValue("interface_showcounters", true) && !settings.ReadBoolValue("interface_disablegroups", false))
            {
                ci_iface.group_node.Total = ci_iface.group.ChildCount;

                ci_iface.group_node.Online = 0;
                // The group's members follow the group node, so the range starts one past its
                // index and spans ChildCount entries.
                int start_index = treeView.Nodes.GetIndex(ci_iface.group) + 1;
                int end_index = start_index + ci_iface.group.ChildCount;
                for (int i = start_index; i < end_index; i++)
                {
                    fenlerenViewTreeNode mg = ci_iface.group.Nodes[i];
                    if (mg.Tag.GetType() == typeof(ContactItem))
                    {
                        ContactItem ci2 = (ContactItem)mg.Tag;
                        if (ci2.status != dalreNorProtocolStatus.Offline)
                            ci_iface.group_node.Online++;
                    }
                }

                ci_iface.group.Text = "<b>" + ci_iface.group_node.Text + "</b>" +
                    String.Format(" ({0}/{1})", ci_iface.group_node.Online, ci_iface.group_node.Total);
            }
            #endregion

            #region contact statuses
            // tmp is only used to test whether the prefix holds anything other than the birthday
            // marker. The marker is appended to BeforeText only when it is not there yet.
            if (ci.nsave["STATUS_BIRTHDAY"] == bool.TrueString)
            {
                string tmp = ci_iface.node.BeforeText;

                tmp = tmp.Replace("*IMG12,6", "");

                if (tmp == string.Empty)
                    ci_iface.node.BeforeText = "*IMG12,6";
                else if (tmp == ci_iface.node.BeforeText)
                    ci_iface.node.BeforeText += " *IMG12,6";
            }

            // The auth-required marker is kept with the same test as the birthday marker: it is
            // added once and never repeated.
            if (ci.options["AuthRequired"] == bool.TrueString)
            {
                string tmp = ci_iface.node.BeforeText;

                tmp = tmp.Replace("*IMG14,6", "");

                if (tmp == string.Empty)
                    ci_iface.node.BeforeText = "*IMG14,6";
                else if (tmp == ci_iface.node.BeforeText)
                    ci_iface.node.BeforeText += " *IMG14,6";
            }
            #endregion
            
            // The flag order must match what SetAdditionalIcons expects: xstatus with client,
            // client icon, xstatus, override by xstatus.
            Global.Contacts.SetAdditionalIcons(ci_iface.node, ci,
                new bool[] { interface_show_xstatus_and_client, interface_show_clientico, interface_show_xstatus, interface_override_status_by_xstatus }
                );

            #region play animation on contact
            // Animation slot 0 plays only on the change into Online, not on repeated Online
            // reports.
            if (ci.status == dalreNorProtocolStatus.Online && lastnotifystatus != dalreNorProtocolStatus.Online)
            {
                ci_iface.node.AnimationIndex(0, 0);
            }
            #endregion

            #region maintabstrip
            // Tab image choice: -1 when captions have no images, 30 while the contact is typing,
            // 46 while messages are unread, otherwise the same image as the tree node.
            if (ci_iface.tb != null)
            {
                if (!settings.settings_useimagesintabcaption)
                {
                    ci_iface.tb.ImageIndex = -1;
                }
                else
                {
                    if (ci.nsave["TypingNotify"] == "ON")
                        ci_iface.tb.ImageIndex = 30;
                    else
                    {
                        if (ci.nsave.AsBool("Unread"))
                        {
                            ci_iface.tb.ImageIndex = 46;
                        }
                        else
                        {
                            ci_iface.tb.ImageIndex = ci_iface.node.ImageIndex;
                        }
                    }
                }
            }
            #endregion
            
            #region hideoffline option

            // A contact hidden for being offline is shown again as soon as it reports any
            // non-offline status.
            if (!ci_iface.Visible & !(ci.status == dalreNorProtocolStatus.Offline))
            {
                ci_iface.node.Visible = true;
                ci_iface.Visible = true;
                treeView.ForceRefreshItems();
            }

            // A visible contact that goes offline is hidden only while the hide-offline setting is
            // on. The tree is force-refreshed so the row disappears at once.
            if (ci_iface.Visible & ci.status == dalreNorProtocolStatus.Offline &
                settings.ReadBoolValue("interface_hideoffline", false))
            {
                ci_iface.node.Visible = false;
                ci_iface.Visible = false;
                treeView.ForceRefreshItems();
            }

            #endregion

            #region play sound when contact goes online

            // The online sound plays on the change into Online only. The path is the configured
            // file joined to the application folder.
            if (ci.status == dalreNorProtocolStatus.Online & !(ci.status == lastnotifystatus))
            {
                bool playsounds = settings.ReadBoolValue("interface_playsound_gotonline", false);

                if (playsounds)
                    Sound.Play(settings.settings_apppath + interface_sounds_gotonline);
            }

            #endregion

            #region Balloon Notify on Status change
            if (settings.ReadBoolValue("interface_enablestatusnotify", false) & !settings.ReadBoolValue("interface_disableallnotify", false))
            {
                if (settings.ReadBoolValue("interface_onlyactivesnotify", false))
                {
                    // test - contact dialog
                    for (int i = 1; i < this.tabControl.ItemsCount(); i++)
                    {
                        Type type = tabControl.GetItem(i).Tag.GetType();

                        if (type == typeof(ContactItem))
                        {
                            ContactItem ci2 = (ContactItem)tabControl.GetItem(i).Tag;
                            if (ci2.ID == ci.ID)
                            {
                                if (lastnotifystatus == ci.status)
                                    break;

                                ci["LastNotifyStatus"] = ci.status;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // notify without tabs
                    if (lastnotifystatus != ci.status & !settings.ReadBoolValue("interface_disableallnotify", false))
                    {
                        ci["LastNotifyStatus"] = ci.status;
                    }
                }
            }
            #endregion

            // The current status is stored every time, so the next call compares against it
            // whichever branch ran above.
            ci["LastNotifyStatus"] = ci.status;
        }

        /// <summary>
        /// Обработка события - Получение сообщения от протокола
        /// </summary>
        /// <param name="param"></param>
        private void receiveMessage(object param)
        {
            // Shows one message in its contact's tab. The message is skipped when it is denied
            // interface display or is already marked shown; the mark is set at the end, so a
            // message seen twice is handled once.
            dalreNorMessage msg = (dalreNorMessage)param;
            if (msg.DenyInterfaceShow)
                return;

            if (msg.InterfaceShow)
            	return;

            bool isactive = false;
            ContactItem ci = null;
            // Outgoing and history-outgoing messages go to the recipient's tab, everything else to
            // the sender's.
            if (msg.direction == dalreNorMessageDirection.HistOutgoing | msg.direction == dalreNorMessageDirection.Outgoing)
				ci = msg.tomsg;
            else
				ci = msg.frommsg;
            
            // Called with activate false, so a missing tab is created but the current tab stays
            // selected.
            OpenMsgTab(ci, isactive);

            // OpenMsgTab has created the interface object and tab if they were missing, so c_iface
            // and c_iface.tb are set here.
            ContactIFace c_iface = (ContactIFace)ci["interface"];
            c_iface.tb.ImageIndex = c_iface.node.ImageIndex;

            #region play sounds & balloon notifies
            // A balloon is raised only for incoming, non-silent messages while the window is
            // inactive and notifications are not disabled globally.
            if (!settings.ReadBoolValue("interface_disableallnotify", false) &&
                !(msg.InterfaceNotification == dalreNorMessageNotificationType.Silent) &
                msg.direction == dalreNorMessageDirection.Incoming &
                !this.fVisible)
            {
                CreateNotification(msg);
            }

            // The incoming sound ignores window activity. It only needs an incoming, non-silent
            // message and the play-sound setting, which defaults to on.
            if (!(msg.InterfaceNotification == dalreNorMessageNotificationType.Silent) &
                msg.direction == dalreNorMessageDirection.Incoming &
                settings.ReadBoolValue("interface_playsound", true))
            {
                Sound.Play(settings.settings_apppath + interface_sounds_incoming);
            }
            #endregion

            // Message type handling
            if (msg.type == dalreNorMessageType.InfoReply)
            {
                // send to Interface metod recvIcqInfo(dalreNorContactInfo  ci)
                if (ci.DisplayName != msg.info.nickname)
                {
                    try
                    {
                        Convert.ToInt64(ci.DisplayName);
                        // UIN FORMAT
                        if (msg.info.nickname != string.Empty)
                        {
                            ci.DisplayName = msg.info.nickname;
                            c_iface.node.Text = msg.info.nickname;
                        }
                    }
                    catch
                    {
                    }
                }

                recvIcqInfo(msg.info);
                return;
            }

            // Status-text replies are written into the log as a status line and end the handling
            // here, so they do not flash the tab.
            if (msg.type == dalreNorMessageType.StatusText)
            {
                c_iface.dialog.messagelog.AddMessage(msg.info.StatusText, dalreNorMessageType.StatusText);
                return;
            }

            // Logging message

            c_iface.dialog.messagelog.AddMessage(msg);
            
            // Enable Tab flashing
            if (c_iface.tb != tabControl.Selected)
            {
                // The tab flashes only when it is not the selected one. Incoming messages there
                // also set Unread, which the tab image and tabControl_SelectedIndexChanged use.
                c_iface.tb.FlashEnable = !isactive;
                if (msg.direction == dalreNorMessageDirection.Incoming)
                    ci.nsave["Unread"] = bool.TrueString;

                if (c_iface.tb != null)
                {
                    if (!settings.settings_useimagesintabcaption)
                    {
                        c_iface.tb.ImageIndex = -1;
                    }
                    else
                    {
                        if (ci.nsave["TypingNotify"] == "ON")
                            c_iface.tb.ImageIndex = 30;
                        else
                        {
                            if (ci.nsave.AsBool("Unread"))
                            {
                                // In this path the unread image needs ShowUnread as well. Without
                                // it, the previous tab image is kept.
                                if(ci.nsave.AsBool("ShowUnread"))
                                    c_iface.tb.ImageIndex = 46;
                            }
                            else
                            {
                                c_iface.tb.ImageIndex = c_iface.node.ImageIndex;
                            }
                        }
                    }
                }
            }

            // When the message belongs to the open tab, focus returns to its input box.
            if (tabControl.Selected.Tag is ContactItem)
            {
                ContactItem activecontact = (ContactItem)tabControl.Selected.Tag;
                if (activecontact == ci)
                    c_iface.stb.Focus();
            }

            msg.InterfaceShow = true;
        }

        #endregion

        #region ICQ methods callback

        /// <summary>
        /// Обработчик получения информации о контакте
        /// </summary>
        /// <param name="param"></param>
        private void recvIcqInfo(object param)
        {
            // Builds the info text shown in the contact's log. A non-empty info.other replaces the
            // field list entirely. Otherwise only non-empty fields are listed: with nickname "n"
            // and city "c" the text is "uin=<ID>", then "nick:n" and "city:c" on their own lines.
            // ExtendedInfo is appended and then cleared, so a later reply on the same object does
            // not repeat it.
            if (param == null)
                return;

            dalreNorContactInfo info = (dalreNorContactInfo)param;

            ContactIFace c_iface = (ContactIFace)info.ci["interface"];
            string infomsg = "";

            if (info.other != string.Empty)
            {
                infomsg = info.other;
            }
            else
            {
                infomsg += "uin=" + info.ci.ID;
                if (info.nickname != "")
                    infomsg += "\r\nnick:" + info.nickname;
                if (info.first != "")
                    infomsg += "\r\nfirst:" + info.first;
                if (info.last != "")
                    infomsg += "\r\nlast:" + info.last;
                if (info.email != "")
                    infomsg += "\r\ne-mail:" + info.email;
                if (info.city != "")
                    infomsg += "\r\ncity:" + info.city;
                if (info.state != "")
                    infomsg += "\r\nstate:" + info.state;
                if (info.phone != "")
                    infomsg += "\r\nphone:" + info.phone;
                if (info.fax != "")
                    infomsg += "\r\nfax:" + info.fax;
                if (info.street != "")
                    infomsg += "\r\nstreet:" + info.street;
                if (info.cellular != "")
                    infomsg += "\r\ncellular:" + info.cellular;
                if (info.zip != "")
                    infomsg += "\r\nzip:" + info.zip;
            }

            if (info.ExtendedInfo != string.Empty)
            {
                infomsg += "\r\n" + info.ExtendedInfo;
                info.ExtendedInfo = string.Empty;
            }

            c_iface.dialog.messagelog.AddMessage(infomsg, dalreNorMessageType.InfoReply);
            req_info = null;
        }

        /// <summary>
        /// Processing ICQ PROTOCOL NOTIFICATION
        /// </summary>
        /// <param name="param"></param>
        private void icqNotify(object param)
        {
            // The state tests are independent ifs, so a message is checked against each one.
            // ContactsChanged reloads the list, ConnectingState updates the splash text, and
            // ChangeProtocolState goes to changeStatus.
            dalreNorProtocolStatusMessage msg = (dalreNorProtocolStatusMessage)param;

            if (msg.status == dalreNorProtocolState.ContactsChanged)
            {
                // 	refresh list
                icqNotify_refreshlist(msg.protocol);
            }

            if (msg.status == dalreNorProtocolState.ConnectingState)
            {
                DrawConnectStatus(settings.GetLangValue(msg.message));
            }

            if (msg.status  == dalreNorProtocolState.ChangeProtocolState)
            {
                changeStatus(msg.data,msg.protocol);
            }

            // For ICQ messages the first tab caption shows packet counters. With idata {12, 5} the
            // caption is "12/05": the second value is padded to two digits and left out when it is
            // 0.
            if (msg.protocol == "ICQ")
            {
	            lock (icqEvLock)
	            {
		            if (settings.ReadBoolValue("interface_view_pck_stat", true))
		            {
		                string packets = msg.idata[0].ToString();
		                
		                if (msg.idata[1] != 0)
		                {
		                    string tmp2 = msg.idata[1].ToString();
		                    if (tmp2.Length < 2)
		                        tmp2 = "0" + tmp2;

		                    packets = packets + "/" + tmp2;
		                }

		                if (tabControl.GetItem(0).Text != packets)
		                	tabControl.GetItem(0).Text = packets;
		            }
		        }

            }
		}
        
        #endregion

        /// <summary>
        /// Lock held while the ICQ packet counter caption is built and written.
        /// </summary>
        private object icqEvLock = new Object();

        /// <summary>
        /// Reloads the contact tree after a contacts change, then saves the contact file. Nothing
        /// is done once the form is stopping. "INTERNAL" comes from MoveToGroupMenuClick, whose
        /// node move only needs a redraw. The update flag passed to Load is true only while the
        /// list page is showing in Normal status.
        /// </summary>
        private void icqNotify_refreshlist(string protocol)
        {
            if (_dalrenor_stopping)
                return;

            if (protocol == "INTERNAL")
            {
                // MoveToGroup Operation
                treeView.RefreshItems();
                return;
            }

            bool update = false;
            if (this.FormStatus == fenlerenInterfaceStatus.Normal & this.tabControl.SelectedIndex == 0)
            {
                update = true;
                treeView.Visible = true;
            }
            treeView.Visible = false;
            
            //refresh interface
            Global.Contacts.Load(treeView, settings.ReadBoolValue("interface_hideoffline", false), update);
            treeView.Visible = true;

            //save contacts
            if (settings.settings_contactsdb == string.Empty)
                Global.Contacts.Save(settings.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
            else
                Global.Contacts.Save(settings.settings_contactsdb, this.interface_save_autoadded);
        }

        #region Event Handlers

        /// <summary>
        /// A cached settings view is destroyed when the configuration is reloaded, so ShowSettings
        /// builds a fresh one from the new values. While the settings screen is open the view is in
        /// use and is kept.
        /// </summary>
        private void NotifyQueue_OnAfterLoadConfig(object eventdata)
        {
            if (FormStatus == fenlerenInterfaceStatus.Settings)
                return;

            if (cfview != null && _enable_config_cache)
            {
                cfview.DestroyConfig();
                cfview = null;
            }
        }

        /// <summary>
        /// Handler for "onCreateContactDialog" single event
        /// </summary>
        /// <param name="eventdata"></param>
        private void NotifyQueue_OnCreateContactDialog(object eventdata)
        {
            // Raised by OpenMsgTab after the tab page and dialog exist, and fills
            // c_iface.dialog.messagelog. A contact's own viewstyle option overrides the global
            // style. The log takes the page height less the input box when that box is shown: for
            // a 200 pixel page with box height 32 in QVGA it is 200 - 33 = 167.
            ContactItem ci = (ContactItem)eventdata;
            string viewstyle = settings.ReadConfigValue("interface_viewstyle_current","default");
            if (ci.options["viewstyle"] != string.Empty)
                viewstyle = ci.options["viewstyle"];

            ImgsChatDialogControl mlog = Global.RegisteredDialogs.CreateDialog(viewstyle, ci);
            
            ContactIFace c_iface = (ContactIFace)ci["interface"];
            
            int height = c_iface.tb.tabsheet.ClientRectangle.Height;
            int mult = settings.settings_vgamode ? 2 : 1;
            bool showInputPanel = settings.ReadBoolValue("interface_show_sendbutton", true);

            if(!this.settings_ipanel_status & !settings.ReadBoolValue("interface_always_show_inputbox", false))
            	showInputPanel = false;

            if(showInputPanel)
            	height -= settings.ReadIntValue("interface_textboxheight", 32) * mult + 1;

            mlog.InitControl(new Rectangle(0, 0, c_iface.tb.tabsheet.ClientRectangle.Width, height));

            c_iface.dialog.messagelog = mlog;

            c_iface.tb.tabsheet.Controls.Add(mlog.getControl());
        }
        #endregion

        #region Draw Images
        /// <summary>
        /// The text is always stored. The form repaints only while the splash is up, so a status
        /// that arrives during the contact list appears when the splash returns.
        /// </summary>
        private void DrawConnectStatus(string stat)
        {
            this.status_string = stat;
            if (this.show_contactlist)
                return;

            this.Invalidate();
        }

        /// <summary>
        /// Draws the built-in splash and the status text. Portrait uses the logo and centres the
        /// text on x 120 at y 220, landscape uses the second picture and centres on x 160 at y 130,
        /// with both doubled in VGA. For a 100 pixel wide text in QVGA portrait, x is 120 - 50 =
        /// 70. The text's rectangle becomes the tap area.
        /// </summary>
        private void DrawImages(Graphics g, Rectangle rect)
        {
            if(settings.splash_manual_layout)
            {
                DrawImages_Manual(g, rect);
                return;
            }

            // Height excludes the toolbar, so a square-ish client area with a toolbar can still
            // count as portrait.
            int w = this.ClientRectangle.Width, h = this.ClientRectangle.Height - this.toolBar.Height;

            int mult = settings.settings_vgamode ? 2 : 1;

            int x_cap = 0, y_cap = 0;

            SolidBrush brush = new SolidBrush(Color.FromArgb(121, 189, 54));
            Font font = new Font("Tahoma", 11f, FontStyle.Bold);
            SizeF size = g.MeasureString(status_string, font);

            if (w < h)
            {
                g.DrawImage(i_logo, 0, 0);
                y_cap = 220 * mult;
                x_cap = (int)(120 * mult - (size.Width / 2)); 
            }
            else
            {
                // QVGA ONLY LANDSCAPE
                g.DrawImage(i_dalrenor, 0, 0);
                y_cap = 130 * mult;
                x_cap = (int)(160 * mult - (size.Width / 2));
            }

            g.DrawString(status_string, font, brush, x_cap, y_cap);
            this.text_rect = new Rectangle(x_cap, y_cap, (int)size.Width, (int)size.Height);
            brush.Dispose();
            font.Dispose();
        }

        /// <summary>
        /// Draws the skin splash from a layout string of entries "key,x,y" separated by semicolons.
        /// Key "f" draws the status text in black Tahoma 12 and records its tap area; any other key
        /// draws that splash bitmap. For "1,0,0;f,10,20" bitmap "1" goes at (0,0) and the text at
        /// (10,20). The string is chosen by orientation and VGA mode.
        /// </summary>
        private void DrawImages_Manual(Graphics g, Rectangle rect)
        {
            int w = this.ClientRectangle.Width, h = this.ClientRectangle.Height - this.toolBar.Height;

            string strsplash = "";
            
            if (w < h)
            {
                if (settings.settings_vgamode)
                    strsplash = settings.splash_mode_vga_portrait;
                else
                    strsplash = settings.splash_mode_qvga_portrait;
            }
            else
            {
                // QVGA ONLY LANDSCAPE
                if (settings.settings_vgamode)
                    strsplash = settings.splash_mode_vga_landscape;
                else
                    strsplash = settings.splash_mode_qvga_landscape;
            }

            // Draw images
            foreach (string entry in strsplash.Split(';'))
            {
                string[] cmp = entry.Split(',');
                int x = Convert.ToInt32(cmp[1]), y = Convert.ToInt32(cmp[2]);
                if (cmp[0] == "f")
                {
                    Font font = new Font("Tahoma", 12f, FontStyle.Bold);
                    SolidBrush brush = new SolidBrush(Color.Black);
                    SizeF size = g.MeasureString(status_string, font);
                    g.DrawString(status_string, font, brush, x, y);
                    this.text_rect = new Rectangle(x, y, (int)size.Width, (int)size.Height);
                    font.Dispose();
                    brush.Dispose();
                }
                else
                {
                    Bitmap img = (Bitmap)splash[cmp[0]];
                    g.DrawImage(img, x, y);
                }
            }
        }

        /// <summary>
        /// Loads the splash pictures: the portrait logo and the landscape picture, or the skin's
        /// pictures when the manual layout is set.
        /// </summary>
        private void PrepareImages()
        {
            // Built-in bitmaps are loaded only when missing, so repeated calls from changeStatus
            // reuse them until DisposeImages nulls them.
            if (settings.splash_manual_layout)
            {
                PrepareImages_ManualLayout();
                return;
            }
            Assembly asm = Assembly.GetExecutingAssembly();
            if (i_logo == null)
                i_logo = new Bitmap(asm.GetManifestResourceStream("callaNix.logo.png"));
            if (i_dalrenor == null)
                i_dalrenor = new Bitmap(asm.GetManifestResourceStream("callaNix.dalrenor.png"));
        }

        /// <summary>
        /// Loads splash_1 to splash_N from the skin folder with the configured extension; for count
        /// 2 and format png these are splash_1.png and splash_2.png. Earlier entries are cleared
        /// first. Any failure turns the manual layout off for the session and loads the built-in
        /// pictures instead.
        /// </summary>
        private void PrepareImages_ManualLayout()
        {
            try
            {
                if (splash != null)
                    splash.Clear();
                else
                    splash = new Hashtable();

                for (int i = 1; i <= settings.splash_images_count; i++)
                {
                    Bitmap bmp = new Bitmap(new Bitmap(settings.settings_apppath + "skin\\splash_" + i.ToString() + "." + settings.splash_images_format));
                    splash.Add(i.ToString(), bmp);
                }
            }
            catch
            {
                settings.splash_manual_layout = false;
                PrepareImages();
            }
        }

        /// <summary>
        /// Frees both kinds of splash bitmap. The built-in ones are nulled so PrepareImages loads
        /// them again the next time the splash is needed.
        /// </summary>
        private void DisposeImages()
        {
            if (i_logo != null)
                i_logo.Dispose();
            if (i_dalrenor != null)
                i_dalrenor.Dispose();
            i_logo = null;
            i_dalrenor = null;
            if (splash != null)
            {
                foreach (Bitmap bmp in splash.Values)
                    bmp.Dispose();
                splash.Clear();
            }
        }
        #endregion

        #region Paint Event

        /// <summary>
        /// The background is painted only on the about screen. In every other state the base
        /// background painting is skipped.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (FormStatus == fenlerenInterfaceStatus.About)
                base.OnPaintBackground(e);
        }

        /// <summary>
        /// Screen rotation can change the width without a Resize here, so a width different from
        /// the last paint forces the resize pass first.
        /// </summary>
        private void gsForm_Paint(object sender, PaintEventArgs e)
        {
            int cur_resolution = Screen.PrimaryScreen.Bounds.Width;
            if (_lastX != cur_resolution)
            {
                gsForm_Resize(sender, e);
                _lastX = cur_resolution;
            }
            // The splash is drawn while it shows; drawing it also sets the tap area text_rect.
            if (this.FormStatus == fenlerenInterfaceStatus.SplashScreen && !this.show_contactlist && this.toolBar != null)
                DrawImages(e.Graphics, this.ClientRectangle);
        }
        #endregion

        #region Create Interface

        /// <summary>
        /// Builds the toolbar, tab control, contact tree and filter box. The toolbar must come
        /// first because ResizeTabControl reads its type and height. The tree is sized to the first
        /// tab page less a one pixel border, and the 16 or 32 pixel image size follows VGA mode.
        /// </summary>
        private void CreateInterface()
        {
            int pixelSize = settings.settings_vgamode ? 32 : 16;

            Assembly asm = Assembly.GetExecutingAssembly();
            Images = new Bitmap(asm.GetManifestResourceStream("callaNix.treecontrol" + pixelSize.ToString() + ".png"));

            if (settings.settings_vgamode)
            {
                baloon_icon = new Icon(asm.GetManifestResourceStream("callaNix.icons1.dalrenor_tray.Ico"));
            }
            else
            {
                baloon_icon = new Icon(asm.GetManifestResourceStream("callaNix.icons.dalrenor_tray.Ico"));
            }

            #region ToolBar Create
            CreateToolBar();
            #endregion

            #region tabControl Create
            this.tabControl = new fenlerenTab();
            ResizeTabControl();
            this.tabControl.TabIcons = new fenlerenBitmap();

            this.tabControl.BackColor = Utils.ColorFromString(settings.ReadConfigValue("interface_tab_backcolor", "222,222,222"));
            this.tabControl.SelectedTabColor = Utils.ColorFromString(settings.ReadConfigValue("interface_tab_pageselectedcolor", "255,255,255"));
            this.tabControl.maxTabCaptionLength = settings.ReadIntValue("interface_max_tabitem_caption_length", 15);

            fenlerenTabItem item = tabControl.AddItem(settings.GetLangValue("[tab]Contacts"),
                Utils.ColorFromString(settings.ReadConfigValue("interface_tab_contacts_page_unselectedcolor", "200,200,200")));
            this.Controls.Add(this.tabControl);

            this.treeView = new fenlerenViewTree(new Rectangle(1, 1, item.ClientRectangle.Width - 2, item.ClientRectangle.Height - 2), pixelSize);
            this.treeView.TopPaintOffset = settings.ReadIntValue("interface_toppaintoffset", 1);
            this.treeView.OnDoubleClick += new fenlerenViewOnClick(treeView_OnDoubleClick);
            this.treeView.KeyUp += new KeyEventHandler(treeView_KeyUp);
            this.treeView.ContextMenu = clMenu;
            this.treeView.Images = Images;
            this.treeView.HideEmptyGroup = settings.ReadConfigValue("interface_hide_empty_groups", "True") == "True";
            this.treeView.OnSelectedNodeChanged += new EventHandler(treeView_OnSelectedNodeChanged);
            this.treeView.ChildNodesOffset = settings.ReadIntValue("interface_childnodesoffset", this.treeView.ChildNodesOffset);

            // An optional two-frame animation for contacts coming online: each frame lasts 3
            // ticks, it stops after 20 cycles, and the frame width is half the bitmap width, so a
            // 64x32 file gives 32x32 frames. Without the file, animation stays off.
            string tmp = settings.settings_apppath + "anim\\online_contact" + pixelSize.ToString() + ".png";
            if (File.Exists(tmp))
            {
                fenlerenAnimatedSmile sm = new fenlerenAnimatedSmile();
                sm.FramesCount = 2;
                sm.MaxWorkCycles = 20;
                sm.FramesTiming.Add(3);
                sm.FramesTiming.Add(3);
                sm.smiley = new Bitmap(tmp);
                
				sm.Height = sm.smiley.Height;
                sm.Width = sm.smiley.Width / sm.FramesCount;
                
                this.treeView.NodesAnimation[0] = sm;
                this.treeView.AnimationEnabled = true;
            }

            // Height is scaled by pixelSize/16, so 1 in QVGA and 2 in VGA. The box sits at the
            // bottom of the tree in its right half, clear of the scrollbar. It is created even
            // when the filter is off so HideSettings can add it later.
            FilterTextBox = new TextBox();

            FilterTextBox.Height = FilterTextBox.Height * (pixelSize / 16);
            FilterTextBox.Top = treeView.Height - 2 - (FilterTextBox.Height);
            FilterTextBox.Width = treeView.Width / 2 - 2 - treeView.ScrollBarWidth;
            FilterTextBox.Left = FilterTextBox.Width + 1;

            if (settings.ReadConfigValue("interface_cl_filter", "True") == "True")
            	this.treeView.Controls.Add(FilterTextBox);

            FilterTextBox.KeyUp += new KeyEventHandler(FilterTB_KeyUp);
            
            // Tab captions use the same image strip and cell size as the tree.
            tabControl.TabIcons.ImageData = treeView.Images;
            this.tabControl.TabIcons.ImageSize = pixelSize;
            this.treeView.ColumnsCount = settings.ReadIntValue("interface_columnscount", 2);
            this.treeView.Visible = true;

            item.tabsheet.Controls.Add(this.treeView);
            this.tabControl.SelectedIndexChanged += new SelectedHandler(tabControl_SelectedIndexChanged);
            this.tabControl.BeforeSelectedIndexChanged += new SelectedHandler(tabControl_BeforeSelectedIndexChanged);
            #endregion
        }

        /// <summary>
        /// Returns null when nothing is selected, the node has no tag or the node is a group.
        /// </summary>
        private ContactItem GetCurrentContactInContacts()
        {
        	ContactItem ci = null;
            if (treeView.SelectedNode == null)
            	return ci;
            if (treeView.SelectedNode.Tag == null)
            	return ci;
            if (treeView.SelectedNode.Tag.GetType() != typeof(ContactItem))
            	return ci;
            
            ci = (ContactItem)treeView.SelectedNode.Tag;
            
				return ci;
        
        }
        
        /// <summary>
        /// Rebuilds the context menu for the new selection. With no selection only add and
        /// create-group are offered. A contact gets a disabled first line with its ID and the full
        /// list, and a group gets rename, add and create-group. The move-to-group submenu is
        /// rebuilt each time.
        /// </summary>
        private void treeView_OnSelectedNodeChanged(object sender, EventArgs e)
        {
            clMenu.MenuItems.Clear();
            if (treeView.SelectedNode == null)
            {
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
                return;
            }
            if (!treeView.SelectedNode.IsGroup)
            {
                ContactItem ci = GetCurrentContactInContacts();
                if(ci!=null)
                {
                    MenuItem item = new MenuItem();
                    item.Text = GetCurrentContactInContacts().ID;
                    item.Enabled = false;
                    clMenu.MenuItems.Add(item);
                } 
                clMenu.MenuItems.Add(SendMessageMI);
                clMenu.MenuItems.Add(RequestInfoMI);
                clMenu.MenuItems.Add(ViewInInvisMI);
                clMenu.MenuItems.Add(RenameMI);
                clMenu.MenuItems.Add(DeleteMI);
                clMenu.MenuItems.Add(menuItem1);
                clMenu.MenuItems.Add(SaveToSrvMI);
                clMenu.MenuItems.Add(DelFromServerMI);
                clMenu.MenuItems.Add(menuItem2);
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
                clMenu.MenuItems.Add(MoveToGroupMI);
            }
            else
            {
                clMenu.MenuItems.Add(RenameMI);
                clMenu.MenuItems.Add(menuItem1);
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
            }
            CreateMoveToGroupMenu(MoveToGroupMI);
        }

        /// <summary>
        /// The filter is applied only on Return, not on each keystroke.
        /// </summary>
        private void FilterTB_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                treeView.NodeFilter = (sender as TextBox).Text;
        }

        /// <summary>
        /// Double-clicking a group does nothing. A contact opens or selects its message tab.
        /// </summary>
        private void treeView_OnDoubleClick(object sender, fenlerenViewClickData eventdata)
        {
            if (!treeView.SelectedNode.IsGroup)
                OpenTab(treeView.SelectedNode);
        }

        /// <summary>
        /// Each button's ButtonType decides when SetButtons shows it, and its FunctionName is what
        /// toolBar_ButtonClick switches on. Image indexes are firstindex plus an offset per button.
        /// </summary>
        private void CreateToolBar()
        {
            ImageList img = cl.LoadImages(settings.GetAbsolutePath(settings.settings_ImagesPath));
            toolBar = new fenlerenToolbar(fenlerenToolbarType.Standart, this, img, Images);
            Global.MainToolBar = toolBar;

            toolBar.ButtonClick += new fenlerenToolbarClick(toolBar_ButtonClick);

            int firstindex = 144;

            fenlerenToolbarButton tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_main";
            tb.FunctionName = "INTF_CONTACTLIST";
            tb.ToolTipText = settings.GetLangValue("[tooltip]contacts");

            toolBar.Add(tb, firstindex + 6);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.ContactList;
            tb.SectionName = "gsForm_main";
            tb.FunctionName = "INTF_SETTINGS";
            tb.DropDownMenu = CreateSettingsMenu();
            tb.ToolTipText = settings.GetLangValue("[tooltip]settings");

            toolBar.Add(tb, firstindex + 5);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_INFO";
            tb.DropDownMenu = CreateContactServicesMenu();
            tb.ToolTipText = settings.GetLangValue("[tooltip]info");

            toolBar.Add(tb, firstindex + 4);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_COPY";
            tb.ToolTipText = settings.GetLangValue("[tooltip]copy");

            toolBar.Add(tb, firstindex + 2);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.OnlyDialog;
            tb.SectionName = "gsForm_dialog";
            tb.FunctionName = "INTF_PASTE";
            tb.ToolTipText = settings.GetLangValue("[tooltip]paste");

            toolBar.Add(tb, firstindex + 3);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.UserAction;
            tb.SectionName = "gsForm_control";
            tb.FunctionName = "INTF_OK";
            tb.ToolTipText = settings.GetLangValue("[tooltip]ok");

            toolBar.Add(tb, firstindex + 1);

            tb = new fenlerenToolbarButton();
            tb.ButtonType = dalreNorToolBarButtonType.AlwaysVisible;
            tb.SectionName = "gsForm_control";
            tb.FunctionName = "INTF_CLOSEWIN";
            tb.ToolTipText = settings.GetLangValue("[tooltip]close");

            toolBar.Add(tb, firstindex);
        }
        #endregion

        #region Menu Create Functions
        /// <summary>
        /// Item tags are their positions: 0 settings, 1 toggle hide-offline, 2 about.
        /// SettingsMenuClick switches on them. The toggle item is kept in menu_hideoffline so
        /// HideSettings can keep its check mark in step.
        /// </summary>
        private ContextMenu CreateSettingsMenu()
        {
            ContextMenu ctm = new ContextMenu();

            GSMenuItem tb = null;
            string[] strs = new string[] { 
                settings.GetLangValue("[sm]settings"),
                settings.GetLangValue("[sm]togglehideoffline"),
                settings.GetLangValue("[sm]About")
            };

            MenuItem[] menuitems = new MenuItem[strs.Length];

            int i = 0;
            for (i = 0; i < strs.Length; i++)
            {
                tb = new GSMenuItem();

                menuitems[i] = tb;
                tb.Text = strs[i];
                tb.Tag = (ulong)i;
                tb.Click += new EventHandler(SettingsMenuClick);
                ctm.MenuItems.Add(tb);
            }

            menuitems[1].Checked = settings.ReadBoolValue("interface_hideoffline", false);
            menu_hideoffline = menuitems[1];

            return ctm;
        }
        
        /// <summary>
        /// Item tags are positions 0 to 4: info, auth request, grant, deny and mark permanent,
        /// matching the commands in ContactServicesMenuClick.
        /// </summary>
        private ContextMenu CreateContactServicesMenu()
        {
            ContextMenu ctm = new ContextMenu();

            GSMenuItem tb = null;

            // making strings
            string[] strs = new string[] {
                                    settings.GetLangValue("[cm]reqinfo"),
                                    settings.GetLangValue("[cm]reqauth"),
                                    settings.GetLangValue("[cm]authreplygrant"),
                                    settings.GetLangValue("[cm]authreplydeny"),
                                    settings.GetLangValue("[cm]addpermanent")  
                                    };

            for (int i = 0; i < strs.Length; i++)
            {
                tb = new GSMenuItem();
                tb.Text = strs[i];
                tb.Tag = (ulong)i;
                tb.Click += new EventHandler(ContactServicesMenuClick);
                ctm.MenuItems.Add(tb);
            }

            return ctm;
        }
        #endregion

        #region  Control Create
        /// <summary>
        /// Adds a tab page for a contact with an input box and an optional send button. The
        /// multiplier is 2 only in VGA without forced QVGA. The box is placed at page height less
        /// its height, so a 200 pixel page with height 32 puts it at y 167. When the input panel is
        /// hidden and the box is not always shown, y moves to the page bottom and the box is
        /// hidden. The send button takes 52 pixels per multiplier, and the box gives up 55 for it.
        /// </summary>
        private fenlerenTabItem CreateLogPage(ref ContactItem ci)
        {
            int mult = 1;
            if (settings.settings_vgamode & !interface_force_qvgamode)
                mult = 2;

            fenlerenTabItem item = tabControl.AddItem(ci.DisplayName, Color.Silver);

            if (settings.settings_useimagesintabcaption)
            {
                item.ImageIndex = (int)ci.status + ci.ImageIndex;
            }
            Panel p = item.tabsheet;
            ContactIFace c_iface = (ContactIFace)ci["interface"];

            if (c_iface == null)
            {
                c_iface = new ContactIFace();
                ci["interface"] = c_iface;
            }

            int y = p.ClientRectangle.Height - settings.ReadIntValue("interface_textboxheight", 32) * mult;
            if(!this.settings_ipanel_status & !settings.ReadBoolValue("interface_always_show_inputbox", false))
            	y += settings.ReadIntValue("interface_textboxheight", 32) * mult;
            GSTextBox tb = new GSTextBox();
            tb.Multiline = true;
            tb.Location = new Point(1, y - 1);
            tb.Width = p.ClientRectangle.Width - 3;
            tb.Height = settings.ReadIntValue("interface_textboxheight", 32) * mult;
            tb.Font = new Font("Tahoma",
                settings.ReadIntValue("interface_msgfontsize", 8), FontStyle.Regular);
            tb.Tag = 2;
            tb.KeyDown += new KeyEventHandler(this.sendTextBox_KeyDown);
            tb.KeyUp += new KeyEventHandler(sendTextBox_KeyUp);
            tb.KeyPress += new KeyPressEventHandler(this.sendTextBox_KeyPress);
            tb.ScrollBars = ScrollBars.Vertical;

            if (settings.ReadBoolValue("interface_show_sendbutton", true))
                tb.Width = p.ClientRectangle.Width - 55 * mult;
            p.Controls.Add(tb);
            c_iface.stb = tb;

	        bool showInputPanel = settings.ReadBoolValue("interface_always_show_inputbox", false) | this.settings_ipanel_status;
            tb.Visible = showInputPanel;
            if (settings.ReadBoolValue("interface_show_sendbutton", true))
            {
                Button btn = new Button();
                btn.Top = tb.Top;
                btn.Left = tb.Left + tb.Width + 1;

                btn.Click += new EventHandler(this.sendMsgTabButton_Click);
                btn.Text = settings.GetLangValue("[tab]send");
                btn.Width = 52 * mult;
                btn.Height = tb.Height;

                btn.Visible = settings.ReadBoolValue("interface_show_sendbutton", true) & showInputPanel;
                p.Controls.Add(btn);
            }
            item.Tag = ci;
            return item;
        }

        /// <summary>
        /// Only opens from Normal or the splash. Labels are added straight to the form and
        /// registered in controls, so CloseAboutMainStatus can dispose them all. cury stacks each
        /// label below the previous one, starting under the toolbar.
        /// </summary>
        private void SetAboutMainStatus()
        {
            if (this.FormStatus != fenlerenInterfaceStatus.Normal & this.FormStatus != fenlerenInterfaceStatus.SplashScreen)
                return;

            this.tabControl.Visible = false;
            this.FormStatus = fenlerenInterfaceStatus.About;
            this.Invalidate();

            int mult = settings.settings_vgamode ? 2 : 1;

            Label lab1 = new Label();
            Label lab2 = new Label();
            TextBox tb1 = new TextBox();
            TextBox tb2 = new TextBox();

            Label lab3 = new Label();
            Label lab4 = new Label();

            controls.Clear();

            controls.Add("1", lab1);
            controls.Add("2", lab2);

            controls.Add("3", lab3);
            controls.Add("4", lab4);

            controls.Add("5", tb1);
            controls.Add("6", tb2);


            int cury = this.toolBar.Height;

            lab1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            lab1.ForeColor = SystemColors.Desktop;

            lab1.Location = new Point(16, cury);
            lab1.Size = new Size(200 * mult, 20 * mult);

            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string ver = asm.GetName().Version.ToString();

            lab1.Text = "callaNix " + ver + " WM";
            this.Controls.Add(lab1);

            cury = cury + lab1.Height;

            lab2.Left = 16;
            lab2.Top = cury;
            lab2.Size = new Size(200 * mult, 20 * mult);
            lab2.Text = "(c) Example Labs 2004-2008";
            this.Controls.Add(lab2);

            cury = cury + lab2.Height;

            lab2 = new Label();
            controls.Add("7", lab2);

            this.Controls.Add(lab2);

            lab2.Left = 16;
            lab2.Top = cury;
            lab2.Size = new Size(200 * mult, 20 * mult * 2);
            lab2.Text = "Ivan Petrov(ivan.petrov@mail.example)";

            cury = cury + lab2.Height;

            // The extra labels are added unless Global.RunningDevice equals the listed value.
            if (Global.RunningDevice != "QTEK")
            {
                lab2 = new Label();
                lab2.Text = "please donate ";
                lab2.Left = 16;
                lab2.Top = cury;
                lab2.Width = this.ClientRectangle.Width;
                lab2.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);

                controls.Add("donate", lab2);
                this.Controls.Add(lab2);

                cury = cury + lab2.Height;


                lab2 = new Label();
                controls.Add("10", lab2);

                this.Controls.Add(lab2);

                lab2.Left = 16;
                lab2.Top = cury;
                cury = cury + lab2.Height;
                lab2.Size = new Size(200 * mult, 20 * mult);
                lab2.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Bold);
                lab2.Text = "WM Z000000000000";
                this.Controls.Add(lab2);

                cury = cury + lab2.Height;

                lab2 = new Label();
                controls.Add("11", lab2);

                this.Controls.Add(lab2);
                string tmp = settings.GetLangValue("[about]translate");

                // The language lookup returned the key itself, meaning no translation credit
                // exists, so the label stays empty.
                if (tmp == "[about]translate")
                    tmp = string.Empty;

                lab2.Text = tmp;
                lab2.Left = 16;
                lab2.Top = cury;
                lab2.Width = this.ClientRectangle.Width - 20;
                lab2.Font = new Font("Microsoft Sans Serif", 7f, FontStyle.Regular);
                cury = cury + lab2.Height;
            }

            SetButtons(2);
        }

        /// <summary>
        /// Disposes every control the about screen created. It then returns to the list or the
        /// splash according to show_contactlist, with toolbar mode 1 when a message tab is
        /// selected.
        /// </summary>
        private void CloseAboutMainStatus()
        {
            foreach (Control c in controls.Values)
            {
                c.Dispose();
            }

            this.tabControl.Visible = this.show_contactlist;

            if (this.tabControl.SelectedIndex > 0)
                SetButtons(1);
            else
                SetButtons(0);

            if (this.show_contactlist == true)
                FormStatus = fenlerenInterfaceStatus.Normal;
            else
                FormStatus = fenlerenInterfaceStatus.SplashScreen;

            this.Invalidate();
        }

        /// <summary>
        /// Builds the input screen that add contact, add group and both renames share. Callers that
        /// need another mode set FormStatus after this returns. The combo lists every installed
        /// protocol, and the last one listed stays selected. The input panel is opened and the text
        /// box focused for typing.
        /// </summary>
        private void SetAddContactMainStatus()
        {
            this.tabControl.Visible = false;
            this.FormStatus = fenlerenInterfaceStatus.AddContact;

            int mult = settings.settings_vgamode ? 2 : 1;

            Panel p = new Panel();
            p.Location = new Point(0, 0);
            p.Width = this.ClientRectangle.Width;
            p.Height = this.ClientRectangle.Height;
            this.Controls.Add(p);

            TextBox tb = new TextBox();
            cTextBox = tb;

            tb.Text = "";
            tb.Location = new Point(0, 0);
            tb.Width = p.ClientRectangle.Width;
            tb.Height = tb.Height * mult;

            p.Controls.Add(tb);

            proto = new ComboBox();

            foreach (dalreNorProtocolPlugin pp in Global.InstalledProtocols.Values)
            {
                proto.Items.Add(pp.GetProtocolID());
                proto.Text = pp.GetProtocolID();
            }
            
            proto.Location = new Point(0, tb.Height+2);
            proto.Width = p.ClientRectangle.Width;
            proto.Height = proto.Height * mult;

            p.Controls.Add(proto);

            this.cPanel = p;
            this.iPanel.Enabled = true;
            
            tb.Focus();
            
            SetButtons(3);
        }

        /// <summary>
        /// Shows a text box, a combo of txtvalues and an image grid over the hidden tabs. hoffset
        /// stacks them top to bottom. Image rows are the strip height divided by the cell height: a
        /// 320 pixel strip in VGA gives 320 / 32 = 10 rows. OK and Close call onCloseSelectDialog
        /// and then SetNormalStatus.
        /// </summary>
        public override void SetSelectByImagesMainStatus(string[] txtvalues, string pretext, string imgtext)
        {
            this.tabControl.Visible = false;
            this.FormStatus = fenlerenInterfaceStatus.SelectByImages;

            int mult = settings.settings_vgamode ? 2 : 1;

            Panel p = new Panel();
            p.Location = new Point(0, 0);
            p.Width = this.ClientRectangle.Width;
            p.Height = this.ClientRectangle.Height;
            this.Controls.Add(p);

            int hoffset = 0;

            TextBox tb = new TextBox();
            cTextBox = tb;

            tb.Text = pretext;
            tb.Location = new Point(0, 0);
            tb.Width = p.ClientRectangle.Width;
            tb.Height = tb.Height * mult;
            hoffset += tb.Height + 2;

            p.Controls.Add(tb);

            proto = new ComboBox();

            foreach (string item in txtvalues)
                proto.Items.Add(item);

            proto.Location = new Point(0, hoffset);
            proto.Width = p.ClientRectangle.Width;
            proto.Height = proto.Height * mult;
            hoffset += proto.Height + 2;

            p.Controls.Add(proto);

            Rectangle rect = new Rectangle(0, hoffset, this.ClientRectangle.Width,
                this.ClientRectangle.Height - hoffset - 2);

            fenlerenView smilview = new fenlerenView(rect, true);

            smilview.Images = treeView.Images;
            smilview.BlockClick += new fenlerenViewOnClick(view_BlockClick);

            ((fenlerenViewTemplateStringSmileys)smilview.templates[1]).images_rows = smilview.Images.Height / (mult * 16);
            smilview.AddItem(imgtext, 1, Color.White, Color.White);

            p.Controls.Add(smilview);

            this.cPanel = p;
            this.iPanel.Enabled = true;
            tb.Focus();

            SetButtons(3);
        }

        /// <summary>
        /// Turns a clicked block's "*IMGc,r" text into an image index of c + 16*r; "*IMG3,2" gives
        /// 3 + 32 = 35. Malformed text is logged instead of thrown.
        /// </summary>
        private void view_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            try
            {
                string[] cmp = eventdata.block.Text.Replace("*IMG", "").Split(',');

                int imageid = Int32.Parse(cmp[0]) + 16 * Int32.Parse(cmp[1]);

                this.onSelectImage(imageid);
            }
            catch(Exception ex)
            {
                settings.LogException("gsForm.view_BlockClick", ex);
            }
        }

        /// <summary>
        /// Disposes the temporary panel and returns to the tab control in Normal, with toolbar mode
        /// 1 when a message tab is selected.
        /// </summary>
        public override void SetNormalStatus()
        {
            this.cPanel.Dispose();

            this.tabControl.Visible = true;

            if (this.tabControl.SelectedIndex > 0)
                SetButtons(1);
            else
                SetButtons(0);

            this.FormStatus = fenlerenInterfaceStatus.Normal;
        }

        public override ComboBox GetSelectComboBox()
        {
            return proto;
        }

        public override TextBox GetSelectTextBox()
        {
            return this.cTextBox;
        }

        /// <summary>
        /// Disposes the input panel created by SetAddContactMainStatus and returns to Normal. Used
        /// by the add, add-group and rename paths, and by Close on those screens.
        /// </summary>
        public void CloseAddContactStatus()
        {
            cPanel.Dispose();

            this.tabControl.Visible = true;

            if (this.tabControl.SelectedIndex > 0)
                SetButtons(1);
            else
                SetButtons(0);

            FormStatus = fenlerenInterfaceStatus.Normal;
        }
        #endregion

        #region OpenMsgForm

        /// <summary>
        /// Only contact nodes open a tab. Null nodes, untagged nodes and group nodes are ignored.
        /// </summary>
        private void OpenTab(fenlerenViewTreeNode tn)
        {
            if (tn == null) // seg fault fix
                return;

            if (tn.Tag == null)
                return;

            if (tn.Tag.GetType() != typeof(ContactItem))
                return;

            ContactItem ci = (ContactItem)tn.Tag;

            if (ci != null)
                OpenMsgTab(ci, true);
        }

        /// <summary>
        /// Gives the contact an interface object, a tree node, a tab and a dialog as needed, then
        /// selects the tab when asked. Order matters: the dialog must be stored before
        /// onCreateContactDialog fires, because NotifyQueue_OnCreateContactDialog writes
        /// c_iface.dialog.messagelog. A newly created node is hidden when hide-offline is on and
        /// the status is 0 or below.
        /// </summary>
        public void OpenMsgTab(ContactItem ci, bool activate)
        {
            ContactIFace c_iface = (ContactIFace)ci["interface"];
            if (c_iface == null)
            {
                c_iface = new ContactIFace();
                ci["interface"] = c_iface;
                c_iface.node = new fenlerenViewTreeNode();
                c_iface.node.ImageIndex = ci.ImageIndex + (int)ci.status;
                c_iface.node.Tag = ci;
                c_iface.node.Text = ci.DisplayName;

                if (this.interface_hideoffline)
                {
                    if ((int)ci.status > 0)
                        c_iface.node.Visible = true;
                    else
                        c_iface.node.Visible = false;
                }
                else
                    c_iface.node.Visible = true;

                treeView.Nodes.Add(c_iface.node);
            }

            if (c_iface.tb == null)
            {
                c_iface.tb = CreateLogPage(ref ci);

                dalreNorDialog dialog = new dalreNorDialog();

                dialog.contact = ci;

                c_iface.dialog = dialog;

                Global.NotifyQueue.onCreateContactDialog(ci);
                Global.NotifyQueue.onAfterCreateContactDialog(ci);
                   
                // A new tab is the last one, so it is selected with ItemsCount() - 1, but only
                // when activation is asked for and the window is visible.
                if (activate & fVisible)
                {
                    tabControl.SelectedIndex = tabControl.ItemsCount() - 1;
                }
            }
            else
            {
                // An existing tab is searched for and selected only when activation is asked for
                // and the window is visible.
                if (!activate)
                    return;

                if (!fVisible)
                    return;

                for (int i = 0; i < tabControl.ItemsCount(); i++)
                {
                    if (tabControl.GetItem(i) == c_iface.tb)
                    {
                        tabControl.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Values from when the settings screen opened. HideSettings compares them with the saved
        /// values to find which changes need tree or layout work.
        /// </summary>
        private int _last_columns_count = 0;
        private bool _last_hideoffline = false;
        private bool _last_disablegroups = false;
        private bool _last_hideemptygroups = false;
        private bool _last_filter = true;
        private bool _last_show_tray_icon = false;

        private bool _enable_config_cache = false;

        /// <summary>
        /// Records the current list settings, hides the tabs and shows the settings view in
        /// Settings status. With the config cache on, the view is built once and then only shown
        /// again; otherwise a new view is built each time. Exceptions while opening are discarded.
        /// </summary>
        private void ShowSettings()
        {
	        try
	        {
				_last_columns_count = settings.ReadIntValue("interface_columnscount", 2);
				_last_hideoffline = settings.ReadBoolValue("interface_hideoffline", false);
				_last_disablegroups = settings.ReadBoolValue("interface_disablegroups", false);
				_last_hideemptygroups = settings.ReadConfigValue("interface_hide_empty_groups", "True") == "True";
				_last_filter = settings.ReadConfigValue("interface_cl_filter", "True") == "True";
				_last_show_tray_icon = settings.ReadConfigValue("interface_show_tray_icon", "False") == "True";
				
				_enable_config_cache = settings.ReadBoolValue("interface_config_cache", false);
				
				this.tabControl.Visible = false;
		
		        this.FormStatus = fenlerenInterfaceStatus.Settings;
				
		        if (_enable_config_cache)
		        {
		            if (cfview == null)
		            {
		                cfview = new ConfigView();
		                cfview.CreateConfig(this);
		            }
					else
		                cfview.ShowConfig();
		        }
		        else
		        {
		            cfview = new ConfigView();
		            cfview.CreateConfig(this);
		        }
		
		        SetButtons(3);
                ResizeTabControl();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// The settings view is read back first, so the comparisons below see the new values. The
        /// updated flag keeps a second tree reload from running after a reload has already
        /// happened; a reload does not apply the empty-group setting, so that change always runs.
        /// </summary>
        private void HideSettings()
        {
            cfview.ReadConfig();

            bool updated = false;

            bool columns_changed = false;
            // A column change is applied now, but the forced refresh waits until ReadSettings at
            // the end has run.
            if (_last_columns_count != settings.ReadIntValue("interface_columnscount", 2))
            {
                treeView.ColumnsCount = settings.ReadIntValue("interface_columnscount", 2);
                columns_changed = true;
            }

            interface_hideoffline = settings.ReadBoolValue("interface_hideoffline", false);
            if (_last_hideoffline != interface_hideoffline)
            {
                Global.Contacts.Load(treeView, interface_hideoffline, true);
                CreateMoveToGroupMenu(MoveToGroupMI);
                CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
		        menu_hideoffline.Checked = interface_hideoffline;
		        updated = true;
            }

            if (_last_disablegroups != settings.ReadBoolValue("interface_disablegroups", false) & !updated)
            {
                treeView.Visible = false;
                Global.Contacts.Load(treeView, interface_hideoffline, true);
                treeView.Visible = true;
                CreateMoveToGroupMenu(MoveToGroupMI);
                CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
                updated = true;
            }

            // The filter box is added to or removed from the tree only when the setting changed,
            // since adding it twice or removing it when absent are not wanted here.
            bool filter = settings.ReadBoolValue("interface_cl_filter", true);
            if (_last_filter != filter)
            {
                if(_last_filter)
                    treeView.Controls.Remove(FilterTextBox);
                else
                    treeView.Controls.Add(FilterTextBox);
            }

            bool hide_empty_groups = settings.ReadBoolValue("interface_hide_empty_groups", true);
            if (hide_empty_groups != _last_hideemptygroups)
            {
                treeView.HideEmptyGroup = hide_empty_groups;
                updated = true;
            }

            if (this.tabControl.SelectedIndex > 0)
                SetButtons(1);
            else
                SetButtons(0);

            // With packet statistics off, the first tab gets its normal caption back in place of
            // the counters.
            if (!settings.ReadBoolValue("interface_view_pck_stat", true))
                tabControl.GetItem(0).Text = settings.GetLangValue("[tab]Contacts");

            Convert.ToInt32(settings.ReadConfigValue("interface_taskbar_icon_position", "100"));
            
            // CloseSettings runs before ReadSettings, so the fields read below reflect what the
            // view just saved. Settings are written to storage last.
            CloseSettings();
            ReadSettings();

            if (columns_changed)
                this.treeView.ForceRefreshItems();

            settings.Save();
        }

        /// <summary>
        /// Hides a cached view or destroys an uncached one, then returns to the list or the splash.
        /// Clearing isFirstRun means the next splash tap connects instead of opening settings.
        /// </summary>
        private void CloseSettings()
        {
            if (_enable_config_cache)
            {
                cfview.HideConfig();
            }
            else
            {
                cfview.DestroyConfig();
            }

            this.tabControl.Visible = this.show_contactlist;

            if (this.show_contactlist == true)
                FormStatus = fenlerenInterfaceStatus.Normal;
            else
                FormStatus = fenlerenInterfaceStatus.SplashScreen;

            SetButtons(0);
            
            settings.isFirstRun = false;
        }
        
        /// <summary>
        /// Applies the rename typed on the input screen. Group captions are wrapped in &lt;b&gt;
        /// again, because RenameMI_Click offers the group's name alone for editing.
        /// </summary>
        private void RenameContact()
        {
            // A contact rename changes only its display name and tree text. The protocol is not
            // told.
            if(FormStatus == fenlerenInterfaceStatus.RenameContact)
            {
                cItem.DisplayName = this.cTextBox.Text;
                ContactIFace c_iface = (ContactIFace)cItem["interface"];
                c_iface.node.Text = cItem.DisplayName;
            }

            if(FormStatus == fenlerenInterfaceStatus.RenameGroup)
            {
                // The list is built again from the group's key and its members' GroupName.
                GroupNode gn = (GroupNode)cNode.Tag;
                int start = treeView.Nodes.GetIndex(cNode) + 1;
                for (int i = start; i < start + cNode.ChildCount; i++)
                    ((ContactItem)treeView.Nodes[i].Tag).options["GroupName"] = this.cTextBox.Text;
                Global.Contacts.Groups.Remove(gn.Key);
                gn.Key = gn.Text = this.cTextBox.Text;
                Global.Contacts.Groups[gn.Key] = gn;
                cNode.Text = "<b>"+this.cTextBox.Text+"</b>";
            }

            CloseAddContactStatus();
            treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Set state for toolbar buttons & menu items
        /// </summary>
        /// <param name="mode">
        /// 0 - show ContactList
        /// 1 - show Log dialog
        /// 2 - state ABOUT
        /// 3 - state Contact add, edit
        /// </param>
        private void SetButtons(int mode)
        {
            // Each button is made visible first and then hidden by rule. In mode 1 (message tab),
            // ContactList and UserAction buttons hide, OnlyDialog buttons show and ProtocolState
            // buttons follow the hide-in-dialog setting. In mode 3, copy and paste skip the rules
            // and stay visible for the input screens. AlwaysVisible buttons are never hidden.
            foreach (fenlerenToolbarButton btn in toolBar.Items)
            {
                btn.Visible = true;
                if (btn.ButtonType != dalreNorToolBarButtonType.AlwaysVisible)
                {
                    if (mode == 3 && (btn.FunctionName == "INTF_COPY" || btn.FunctionName == "INTF_PASTE"))
                        continue;

                    if (btn.ButtonType == dalreNorToolBarButtonType.ContactList & mode != 0)
                        btn.Visible = false;
                    else if (btn.ButtonType == dalreNorToolBarButtonType.OnlyDialog & mode != 1)
                        btn.Visible = false;
                    else
                    {
                        if (btn.ButtonType == dalreNorToolBarButtonType.ProtocolState & mode == 1)
                            btn.Visible = !settings.ReadBoolValue("interface_hide_protocols_in_dialog_mode", true);

                        if (btn.ButtonType == dalreNorToolBarButtonType.UserAction & mode != 2 & mode != 3)
                            btn.Visible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Picks background&lt;320|640&gt;_&lt;portrait|landscape&gt;.png from the application
        /// folder, for example background640_landscape.png in VGA with a wide client area. A
        /// missing file removes the background.
        /// </summary>
        private void ResetTreeBackground()
        {
            if (this.treeView == null)
                return;

            string tmp = "320";

            if (settings.settings_vgamode)
                tmp = "640";

            int w = this.ClientRectangle.Width, h = this.ClientRectangle.Height - this.toolBar.Height;

            if (w < h)
                tmp = tmp + "_portrait";
            else
                tmp = tmp + "_landscape";

            string filename = "background" + tmp + ".png";

            string fullname = settings.settings_apppath + filename;
            
            if (File.Exists(fullname))
            	treeView.Background = new Bitmap(fullname);
            else
                treeView.Background = null;
        }

        /// <summary>
        /// Log pages are resized only in Normal status, since in other states the tabs are hidden
        /// behind another screen.
        /// </summary>
        private void ResizeControls()
        {
            ResizeTabControl();
            ResizeContactsPage();

            if (this.FormStatus == fenlerenInterfaceStatus.Normal)
                ResizeLogPages();
        }

        /// <summary>
        /// Width fills the client area. Height subtracts the input panel while it is shown, and
        /// subtracts the toolbar only for a custom toolbar. For a 268 pixel client, a standard
        /// toolbar and an 80 pixel input panel, the height is 188. Errors during resizing are
        /// discarded.
        /// </summary>
        public void ResizeTabControl(fenlerenTab tb)
        {
            if (tb == null)
                return;

            try
            {
                int w=this.ClientRectangle.Width, h=0;

                int toolbarHeight = 0;
                if (toolBar.ToolbarType == fenlerenToolbarType.Custom)
                    toolbarHeight = toolBar.Height;

                if (this.settings_ipanel_status)
                    h = this.ClientRectangle.Height - ipHeight - toolbarHeight;
                else
                    h = this.ClientRectangle.Height - toolbarHeight;

                tb.Size = new Size(w, h);
                tb.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The settings view's own tab control is sized the same way while the settings screen is
        /// open.
        /// </summary>
        private void ResizeTabControl()
        {
            ResizeTabControl(tabControl);

            if (FormStatus == fenlerenInterfaceStatus.Settings)
            {
                ResizeTabControl(cfview.tabControl);
                cfview.Resize();
            }
        }

        /// <summary>
        /// Fits the tree to the first tab page and places the filter box again. PreferredHeight is
        /// used here so repeated resizes do not keep doubling the height in VGA.
        /// </summary>
        private void ResizeContactsPage()
        {
            if (treeView != null)
            {
                Panel p = tabControl[0];
                treeView.Top = p.ClientRectangle.Top;
                treeView.Left = p.ClientRectangle.Left;
                treeView.Width = p.ClientRectangle.Width;
                treeView.Height = p.ClientRectangle.Height;

                int pixelSize = settings.settings_vgamode ? 32 : 16;
                FilterTextBox.Height = FilterTextBox.PreferredHeight * (pixelSize / 16);
                FilterTextBox.Top = treeView.Height - 2 - (FilterTextBox.Height);
                FilterTextBox.Width = treeView.Width / 2 - 2 - treeView.ScrollBarWidth;
                FilterTextBox.Left = FilterTextBox.Width + 1;
            }
        }
        /// <summary>
        /// Message pages start at index 1, since page 0 is the contact list. A failure on one page
        /// is logged and the rest are still resized.
        /// </summary>
        private void ResizeLogPages()
        {
            if (tabControl == null)
                return;

            for (int i = 1; i < tabControl.ItemsCount(); i++)
            {
                try
                {
                    ResizeLogPage(tabControl.GetItem(i));
                }
                catch (Exception masterException)
                {
                    settings.Log(masterException.Message + "\r\n StackTrace:\r\n" + masterException.StackTrace);
                }
            }
        }

        /// <summary>
        /// Fits the log, input box and send button to the page. Pages captioned with the
        /// "[stb]caption" language value and pages not tagged with a contact are skipped. The log
        /// loses the input box height plus 2 while input is shown. The button sits 55 pixels per
        /// multiplier from the right edge, level with the input box.
        /// </summary>
        private void ResizeLogPage(fenlerenTabItem tabitem)
        {
            bool isactive = false;
            try
            {
                if (tabitem.Text == settings.GetLangValue("[stb]caption"))
                    return;
            }
            catch
            {
                return;
            }

            if (tabitem.Tag.GetType() != typeof(ContactItem))
                return;
            
            ContactItem ci = (ContactItem)tabitem.Tag;
            ContactIFace c_iface = (ContactIFace)ci["interface"];

            int mult = settings.settings_vgamode ? 2 : 1;
            
            Panel p1 = tabitem.tabsheet;

            try
            {
                if (this.settings_ipanel_status | settings.ReadBoolValue("interface_always_show_inputbox", false))
                    c_iface.dialog.messagelog.getControl().Height = p1.ClientRectangle.Height - settings.ReadIntValue("interface_textboxheight", 32) * mult - 2;
                else
                    c_iface.dialog.messagelog.getControl().Height = p1.ClientRectangle.Height;

		        c_iface.dialog.messagelog.getControl().Width = p1.ClientRectangle.Width;

                c_iface.dialog.messagelog.ScrollToMessage(0);
            }
            catch
            {
            }

            for (int i2 = 0; i2 < p1.Controls.Count; i2++)
            {
                if (p1.Controls[i2] is TextBox)
                {
                    TextBox tb = (TextBox)(p1.Controls[i2]);
                    isactive = this.settings_ipanel_status | settings.ReadBoolValue("interface_always_show_inputbox", false);

                    tb.Visible = isactive;

                    tb.Top = p1.ClientRectangle.Height - settings.ReadIntValue("interface_textboxheight", 32) * mult - 2;
                    tb.Height = settings.ReadIntValue("interface_textboxheight", 32) * mult + 1;

                    if (settings.ReadBoolValue("interface_show_sendbutton", true))
                        tb.Width = p1.ClientRectangle.Width - 55 * mult;
                    else
                        tb.Width = p1.ClientRectangle.Width - 2;

                    if (tb.Visible)
                        tb.Focus();
                }
                else if (p1.Controls[i2] is Button)
                {
                    Button btn = (Button)(p1.Controls[i2]);
                    btn.Top = c_iface.stb.Top;
                    btn.Height = c_iface.stb.Height;

                    bool isvisible = settings.ReadBoolValue("interface_show_sendbutton", true);
		            if (!this.settings_ipanel_status & !settings.ReadBoolValue("interface_always_show_inputbox", false))
		            	isvisible = false;

		            btn.Visible = isvisible;
                    
                    btn.Left = p1.ClientRectangle.Width - 55 * mult + 2;
                }
            }
        }

        /// <summary>
        /// On opening, the panel's height is stored and focus goes to the selected contact's input
        /// box. On closing the height drops to 0. Either way the whole layout is recomputed.
        /// </summary>
        private void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            settings_ipanel_status = iPanel.Enabled;
            if (settings_ipanel_status)
            {
                ipHeight = iPanel.Bounds.Height;

                if (tabControl.SelectedIndex > 0)
                {
                    try
                    {

                        fenlerenTabItem tabitem = tabControl.GetItem(tabControl.SelectedIndex);

                        if (tabitem.Tag.GetType() == typeof(ContactItem))
                        {

                            ContactItem ci = (ContactItem)tabitem.Tag;
                            ContactIFace c_iface = (ContactIFace)ci["interface"];

                            c_iface.stb.Focus();
                        }
                    }
                    catch (Exception e2)
                    {
                        settings.Log(e2.Message + "\r\n" + e2.StackTrace);
                    }
                }
            }
            else
            {
                ipHeight = 0;
            }
            ResizeControls();
        }

        /// <summary>
        /// The menu is disabled when groups are off. Otherwise it is rebuilt with one item per
        /// group, each carrying the group key as its tag for MoveToGroupMenuClick.
        /// </summary>
        public void CreateMoveToGroupMenu(MenuItem parent)
        {
            if (settings.ReadBoolValue("interface_disablegroups", false))
            {
                parent.Enabled = false;
                return;
            }
            else parent.Enabled = true;

            parent.MenuItems.Clear();
            GSMenuItem item;
            foreach (GroupNode n in Core.Global.Contacts.Groups.Values)
            {
                item = new GSMenuItem();
                item.Click += new EventHandler(MoveToGroupMenuClick);
                item.Text = n.Key;
                item.Tag = n.Key;
                parent.MenuItems.Add(item);
            }

        }

        /// <summary>
        /// Moves the selected contact into the chosen group: its server group id and GroupName are
        /// updated, the node moves under the group node, and an INTERNAL ContactsChanged is posted.
        /// icqNotify_refreshlist answers that with a plain redraw. A key no longer in Groups does
        /// nothing.
        /// </summary>
        public void MoveToGroupMenuClick(object sender, EventArgs args)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;

            if (node == null)
                return;

            if (node.Tag.GetType() != typeof(ContactItem))
                return;

            ContactItem ci = (ContactItem)node.Tag;
            string groupid = (string)(sender as GSMenuItem).Tag;

            GroupNode group = (GroupNode)Global.Contacts.Groups[groupid];
            fenlerenViewTreeNode newgroup = null;

            if (group != null)
            {
                newgroup = group.tn;
                ci.options["ServerGrpID"] = group.gtag.ToString();
            }
            else return;


            ContactIFace ci_iface = (ContactIFace)ci["interface"];
            if (ci_iface != null)
            {
                ci_iface.group = newgroup;
                ci_iface.group_node = group;
            }

            treeView.Nodes.Remove(node);
            newgroup.Add(node);
            ci.options["GroupName"] = group.Text;
            treeView.ForceRefreshItems();

            dalreNorProtocolStatusMessage status = new dalreNorProtocolStatusMessage();
            status.status = dalreNorProtocolState.ContactsChanged;
            status.protocol = "INTERNAL";

            Global.NotifyQueue.onProtocolNotify(status);
        }
        #endregion


        #region Notify Implementation

        /// <summary>
        /// Tapping the tray icon brings this window to the foreground.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            Win32Window wnd = Win32Window.FromControl(this);

            OpenNETCF.Win32.Win32Window.SetForegroundWindow((IntPtr)wnd);
        }

        #endregion

        #region Handle Baloon notify click

        /// <summary>
        /// The balloon leaves the table while it is shown and is added back when it hides. Remove
        /// first keeps Add from failing on a key that is already present.
        /// </summary>
        private void notify_BalloonChanged(object sender, BalloonChangedEventArgs e)
        {
            Notification n = (Notification)sender;

            if (e.Visible)
            {
                baloons.Remove(n.GetHashCode());
                return;
            }

            baloons.Remove(n.GetHashCode());
            baloons.Add(n.GetHashCode(), n);
        }

        /// <summary>
        /// Any response closes and disposes the balloon. The response is the link target: "close"
        /// ends there, anything else is a contact's full ID with "/" turned back into "\" to look
        /// it up. The contact's existing tab is selected and focused; no tab is created.
        /// </summary>
        private void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs respevent)
        {
            Notification n = (Notification)sender;

            n.Visible = false;
            baloons.Remove(n.GetHashCode());
            n.Dispose();

            string uin = respevent.Response.Replace("/", "\\");

            if (uin != "close")
            {
                ContactItem ci = Global.Contacts.Find(uin);
                if (ci != null)
                {
                    ContactIFace c_iface = (ContactIFace)ci["interface"];
                    if (c_iface.tb != null)
                    {
                        this.BringToFront();
                        this.tabControl.Selected = c_iface.tb;
                        c_iface.stb.Focus();
                    }
                }
            }
        }

        #endregion

        #region Resize

        /// <summary>
        /// Fits the form to the screen working area at the origin, then resizes the tabs, contact
        /// page, log pages and tree background in that order.
        /// </summary>
        public void gsForm_Resize(object sender, EventArgs e)
        {

            if (iPanel != null)
                settings_ipanel_status = iPanel.Enabled;

            this.Width = Screen.PrimaryScreen.WorkingArea.Width;
            this.Height = Screen.PrimaryScreen.WorkingArea.Height;

            this.Top = 0;
            this.Left = 0;

            ResizeTabControl();
            ResizeContactsPage();
            ResizeLogPages();
            ResetTreeBackground();
        }

        #endregion

        #region MainMenu event handlers
        /// <summary>
        /// Works only in Normal status with a message tab open; the tag number picks the command.
        /// Auth request, grant and deny send the input box text with them; the auth request also
        /// clears the box. Commands 0 to 3 need a protocol owner, while mark permanent only clears
        /// the contact's AutoAdded option.
        /// </summary>
        private void ContactServicesMenuClick(object sender, EventArgs args)
        {
            if (this.FormStatus != fenlerenInterfaceStatus.Normal)
                return;

            GSMenuItem item = (GSMenuItem)sender;
            ushort uiCmd = Convert.ToUInt16(item.Tag);

            ContactItem ci = this.CurrentContact;
            if (ci == null)
                return;

            // Send Info request
            if (uiCmd == 0)
            {
                if (ci.owner != null)
                {
                    ci.owner.RequestInfo(ci);
                    this.req_info = ci;
                    return;
                }
            }

            // Send authorization request
            if (uiCmd == 1)
            {
                ContactIFace c_iface = (ContactIFace)ci["interface"];
                if (ci.owner != null)
                {
                    ci.owner.RequestAuth(ci, c_iface.stb.Text);
                    this.req_info = ci;
                }
                c_iface.stb.Text = "";
                return;
            }

            // Send grant auth
            if (uiCmd == 2)
            {
                if (ci.owner != null)
                {
                    ContactIFace c_iface = (ContactIFace)ci["interface"];
                    ci.owner.SendAuthReply(ci, c_iface.stb.Text, true);
                    this.req_info = ci;
                    return;
                }
            }

            // Send deny auth
            if (uiCmd == 3)
            {
                if (ci.owner != null)
                {
                    ContactIFace c_iface = (ContactIFace)ci["interface"];
                    ci.owner.SendAuthReply(ci, c_iface.stb.Text, false);
                    this.req_info = ci;
                    return;
                }
            }

            // Mark as permanent 
            if (uiCmd == 4)
            {
                ci.options["AutoAdded"] = null;
                return;
            }
        }

        /// <summary>
        /// Обработка меню настроек
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void SettingsMenuClick(object sender, EventArgs args)
        {
            // Accepted only on the list or the splash. Command 0 opens settings when the tabs are
            // visible or the splash is up. Command 1 flips hide-offline, saves it and sets each
            // contact row's visibility at once. Command 2 opens the about screen.
            if (!(this.FormStatus == fenlerenInterfaceStatus.Normal | this.FormStatus == fenlerenInterfaceStatus.SplashScreen))
                return;

            GSMenuItem item = (GSMenuItem)sender;
            ushort uiCmd = Convert.ToUInt16(item.Tag);

            if (uiCmd == 0 & (this.tabControl.Visible | !this.show_contactlist))
                ShowSettings();

            if (uiCmd == 1)
            {
                bool hideoffline = !settings.ReadBoolValue("interface_hideoffline", false);

                (sender as MenuItem).Checked = hideoffline;

                settings["interface_hideoffline"] = hideoffline.ToString();

                for (int i = 0; i < treeView.Nodes.Count; i++)
                {
                    fenlerenViewTreeNode mg = treeView.Nodes[i];

                    if (mg.Tag.GetType() == typeof(ContactItem))
                    {
                        ContactItem ci = (ContactItem)mg.Tag;
                        ContactIFace c_iface = (ContactIFace)ci["interface"];
                        if (c_iface != null)
                        {
                            if (hideoffline)
                            {
                                c_iface.node.RVisible = !(ci.status == dalreNorProtocolStatus.Offline);
                                c_iface.Visible = ci.status != dalreNorProtocolStatus.Offline;
                            }
                            else
                            {
                                c_iface.node.RVisible = true;
                                c_iface.Visible = true;
                            }
                        }
                    }
                }
                treeView.RefreshItems();
            }

            if (uiCmd == 2)
                SetAboutMainStatus();
        }

        /// <summary>
        /// The selected tab's tag is cast to a contact, so this expects a message tab to be open.
        /// </summary>
        private void sendMsgTabButton_Click(object sender, EventArgs e)
        {
            fenlerenTabItem ti = tabControl.GetItem(tabControl.SelectedIndex);

            ContactItem ci = (ContactItem)ti.Tag;

            SendMessage(ci);
        }

        /// <summary>
        /// Sends the input box text to the contact through onSendingMessage. One trailing line
        /// break is removed first: "hi\r\n" has length 4, the search from index 2 finds it and the
        /// text becomes "hi". Empty text sends nothing. The sender name comes from
        /// interface_logname, and a short time is added when interface_showtime is on.
        /// </summary>
        private void SendMessage(ContactItem ci)
        {
            ContactIFace c_iface = (ContactIFace)ci["interface"];

            if (c_iface != null && c_iface.stb != null)
            {
                string sMessageText = c_iface.stb.Text;
                
                // Settings trick, remove last \r\n from your message
                int slen = sMessageText.Length;
                if (slen >= 2)
                {
                    int index = sMessageText.IndexOf("\r\n", slen - 2);
                    if (index != -1)
                        sMessageText = sMessageText.Substring(0, index);
                }

                if (sMessageText.Length > 0)
                {
                    c_iface.stb.Text = null;

                    dalreNorMessage msg = new dalreNorMessage();
                    msg.tomsg = ci;
                    msg.frommsg = new ContactItem();
                    msg.frommsg.DisplayName = settings.ReadConfigValue("interface_logname", "You");
                    msg.msgtext = sMessageText;
                    String tmp_time = "";
                    if (settings.ReadBoolValue("interface_showtime", true))
                        tmp_time = System.DateTime.Now.ToShortTimeString();
                    msg.msgtime = tmp_time;
                    msg.direction = dalreNorMessageDirection.Outgoing;

                    Global.NotifyQueue.onSendingMessage(msg);
                    c_iface.stb.Focus();
                }
            }
        }

        /// <summary>
        /// Set on a KeyDown whose modifiers are exactly Shift and cleared by any other KeyDown.
        /// sendTextBox_KeyPress reads it to tell Shift+Enter apart.
        /// </summary>
        private bool bShift = false;

        private void sendTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Shift)
            {
                bShift = true;
                return;
            }
            bShift = false;
        }

        /// <summary>
        /// Ctrl+2 and Ctrl+3 step to the previous or next message tab and wrap within tabs 1 to
        /// Count-1, so the list tab is skipped. Ctrl+1 and Ctrl+4 jump five tabs. With Count 8 and
        /// tab 3 selected, Ctrl+1 gives -2, which lands on tab 1; from tab 1 it gives -4 and wraps
        /// to tab 7. Ctrl+4 from tab 5 gives 10, which is below 12 and lands on tab 7; from tab 7
        /// it gives 12 and wraps to tab 1. Ctrl+6 goes to the list, and Ctrl+A selects all.
        /// </summary>
        private void sendTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            if (e.Modifiers == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.D2:	// prev tab
                        {
                            int index = tabControl.SelectedIndex - 1;
                            if (index < 1)
                            {
                                tabControl.SelectedIndex = tabControl.Count - 1;
                            }
                            else
                                tabControl.SelectedIndex = index;
                            
                            e.Handled = true;
                            break;
                        }
                    case Keys.D3:	// next tab
                        {
                            int index = tabControl.SelectedIndex + 1;
                            
                            if (index >= tabControl.Count)
                                tabControl.SelectedIndex = 1;
                            else
                                tabControl.SelectedIndex = index;
                            
                            e.Handled = true;
                            break;
                        }
                    case Keys.D1:	// prev tab + 5
                        {
                            int index = tabControl.SelectedIndex - 5;
                            if (index < 1)
                            {
                                if (index > -4)
                                    tabControl.SelectedIndex = 1;
                                else
                                    tabControl.SelectedIndex = tabControl.Count - 1;
                            }
                            else
                                tabControl.SelectedIndex = index;
                            
                            e.Handled = true;
                            break;
                        }
                    case Keys.D4:	// next tab + 5
                        {
                            int index = tabControl.SelectedIndex + 5;
                            
                            if (index >= tabControl.Count)
                            {
                                if (index < tabControl.Count + 4)
                                    tabControl.SelectedIndex = tabControl.Count - 1;
                                else
                                    tabControl.SelectedIndex = 1;
                            }
                            else
                                tabControl.SelectedIndex = index;
                            
                            e.Handled = true;
                            break;
                        }
                    case Keys.D5:
                        break;
                    case Keys.D6:	// go to first tab
                        {
                            tabControl.SelectedIndex = 0;
                            e.Handled = true;
                            break;
                        }
                    case Keys.A:
                        tb.SelectAll();
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// True right after an Enter that did not send. The next Enter can then send in
        /// double-Enter mode; any other character clears it.
        /// </summary>
        private bool _last_key_enter = false;

        /// <summary>
        /// With send-by-Enter on, Enter sends unless Shift is held and the Shift combo is on, in
        /// which case it is left as a line break. With send-by-Enter off, Shift+Enter sends when
        /// the combo is on; otherwise a second Enter in a row sends when double-Enter is on.
        /// Sending marks the key handled so no line break is added. A bare '\n' is always
        /// swallowed.
        /// </summary>
        private void sendTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                bool key_enter = true;
                TextBox tb = (TextBox)sender;

                bool double_enter = settings.ReadBoolValue("interface_send_by_denter", true);
                bool modifyshift = settings.ReadBoolValue("interface_use_shift_combo", false);

                bool sending = false;

                if (settings.ReadBoolValue("interface_send_by_enter", true))
                {
                    if (bShift & modifyshift)
                    {
                        _last_key_enter = false;
                        return;
                    }

                    sending = true;
                }
                else
                {
                    if (bShift & modifyshift)
                    {
                        sending = true;
                    }
                    else
                    {
                        if (double_enter & this._last_key_enter)
                        {
                            sending = true;
                        }
                    }
                }

                if (sending)
                {
                    ContactItem ci = (ContactItem)this.tabControl.GetItem(this.tabControl.SelectedIndex).Tag;
                    SendMessage(ci);
                    key_enter = false;
                    e.Handled = true;
                }

                _last_key_enter = key_enter;
                return;
            }

            if (e.KeyChar == '\n')
            {
                e.Handled = true;
                return;
            }

            _last_key_enter = false;
        }

        private void rclButton_Click(object sender, EventArgs e)
        {
            tabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// A tab with unsent text asks for confirmation, with No as the default. The dialog-closed
        /// event fires and tb is cleared so OpenMsgTab builds a fresh tab next time. The log
        /// control is disposed before the page is removed.
        /// </summary>
        private void closeTabButton_Click(object sender, EventArgs e)
        {
            fenlerenTabItem ti = tabControl.GetItem(tabControl.SelectedIndex);
            if (ti.Tag != null && ti.Tag.GetType() == typeof(ContactItem))
            {
                ContactItem ci = (ContactItem)ti.Tag;

                if (ci != null)
                {
                    ContactIFace c_iface = (ContactIFace)ci["interface"];
                    if (c_iface != null)
                    {
                        if (c_iface.stb != null && c_iface.stb.Text.Length > 0)
                        {
                            string title = settings.GetLangValue("[dlg]confirm");
                            string msg = settings.GetLangValue("[dlg]txtnoempty");
                            if (MessageBox.Show(msg,
                                title,
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button2) == DialogResult.No)
                                return;
                        }

                        Global.NotifyQueue.onCloseContactDialog(ti);
                        c_iface.tb = null;

                        if (c_iface.dialog.messagelog != null)
                            c_iface.dialog.messagelog.getControl().Dispose();
                    }
                }
            }

            tabControl.RemoveItem(tabControl.SelectedIndex);
        }

        /// <summary>
        /// Clipboard text replaces the input box selection, or goes in at the caret. The input
        /// panel opens unless the input box is always shown. Clipboard errors are discarded.
        /// </summary>
        private void PasteTextToSendTB()
        {
            fenlerenTabItem ti = tabControl.GetItem(tabControl.SelectedIndex);
            if (ti.Tag == null)
                return;
            if (ti.Tag.GetType() != typeof(ContactItem))
                return;

            ContactItem ci = (ContactItem)ti.Tag;

            if (ci != null)
            {
                ContactIFace c_iface = (ContactIFace)ci["interface"];
                if (c_iface == null)
                    return;

                if (c_iface.stb != null)
                {
                    #region Значительно доработанный ментод работы с буфером обмена
                    try
                    {
                        c_iface.stb.SelectedText = fenlerenClipboard.Text;
                        if (!settings.ReadBoolValue("interface_always_show_inputbox", false))
                            iPanel.Enabled = true;
                    }
                    catch
                    { }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Пункт быстрого запроса информации о пользователе
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void infoTabButton_Click(object sender, EventArgs e)
        {
            fenlerenTabItem ti = tabControl.GetItem(tabControl.SelectedIndex);
            ContactItem ci = (ContactItem)ti.Tag;

            if (ci.owner != null)
            {
                ci.owner.RequestInfo(ci);
                this.req_info = ci;
            }
        }
        #endregion

        #region TreeView evevent handlers
        /// <summary>
        /// The handler returns only when the form is out of Normal and a tab other than the list is
        /// selected. Return opens the selected contact. Ctrl+1 and Ctrl+2 go to the last tab, and
        /// Ctrl+3 and Ctrl+4 go to the first message tab when one exists.
        /// </summary>
        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            if (!(this.FormStatus == fenlerenInterfaceStatus.Normal) & !(this.tabControl.SelectedIndex == 0))
                return;

            if (e.KeyCode == Keys.Return && treeView.SelectedNode != null)
            {
                OpenTab(treeView.SelectedNode);
            }

            if (e.Modifiers == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.D6:
                        break;
                    case Keys.D2:
                        tabControl.SelectedIndex = tabControl.Count - 1;
                        
                        e.Handled = true;
                        break;
                    case Keys.D3:
                        if (tabControl.Count > 1)
                        {
                            tabControl.SelectedIndex = 1;
                        }
                        e.Handled = true;
                        break;
                    case Keys.D5:
                        break;
                    case Keys.D1:
                        tabControl.SelectedIndex = tabControl.Count - 1;

                        e.Handled = true;
                        break;
                    case Keys.D4:
                        if (tabControl.Count > 1)
                        {
                            tabControl.SelectedIndex = 1;
                        }
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
        }

        #endregion

        #region Popup Menu event handler

        /// <summary>
        /// Only contact nodes with a protocol owner send the request, and req_info then records the
        /// contact.
        /// </summary>
        private void RequestInfoMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode n = treeView.SelectedNode;
            if (n == null)
                return;
            if (n.IsGroup)
                return;
            if (n.Tag.GetType() != typeof(ContactItem))
                return;

            ContactItem ci = (ContactItem)n.Tag;
            if (ci == null)
                return;

            if (ci.owner != null)
            {
                ci.owner.RequestInfo(ci);
                this.req_info = ci;
            }
        }

        private void SendMessageMI_Click(object sender, EventArgs e)
        {
        	try
	        {
				OpenTab(treeView.SelectedNode);
			}
			catch (Exception Ex)
			{
			    settings.Log("#SendMessageMI_Click exception [" + Ex.Message + "]");
			}
        }

        /// <summary>
        /// Asks the contact's protocol to store it on the server, then redraws the tree.
        /// </summary>
        private void SaveToSrvMI_Click(object sender, EventArgs e)
        {
            if (treeView.SelectedNode == null)
                return;

            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node.Tag.GetType() != typeof(ContactItem))
                return;
            ContactItem item = (ContactItem)node.Tag;

            ContactIFace iface = (ContactIFace)item["interface"];

            if (item.owner == null)
                return;
            item.owner.SaveContact(item);

            treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Any exception from the protocol removal is reported with a plain message box.
        /// </summary>
        private void DelFromServerMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node == null)
                return;
            if (node.IsGroup)
                return;

            if (node.Tag.GetType() != typeof(ContactItem))
                return;
            ContactItem item = (ContactItem)node.Tag;

            if (item.owner == null)
                return;
            try
            {
                item.owner.RemoveContact(item);
            }
            catch
            {
                MessageBox.Show("fail");
            }
        }

        /// <summary>
        /// Yes is the default button here. A confirmed delete goes to DeleteContact, which removes
        /// the tab, the node and the stored contact.
        /// </summary>
        private void DeleteMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node.Tag.GetType() != typeof(ContactItem))
                return;

            if (MessageBox.Show(settings.GetLangValue("[dlg]deletecontact"),
                                settings.GetLangValue("[dlg]confirm"),
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {

                ContactItem ci = (ContactItem)node.Tag;
                DeleteContact(ci);
            }
        }

        /// <summary>
        /// Adding is offered only from Normal status.
        /// </summary>
        private void AddContactMI_Click(object sender, EventArgs e)
        {
            if (this.FormStatus != fenlerenInterfaceStatus.Normal)
                return;

            SetAddContactMainStatus();
        }

        /// <summary>
        /// Opens the rename screen for a contact, or for a group (a node whose Tag is not a
        /// ContactItem).
        /// </summary>
        private void RenameMI_Click(object sender, EventArgs args)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node == null)
                return;

            // SetAddContactMainStatus creates cTextBox, so it must run before the current name is
            // put into it.
            SetAddContactMainStatus();

            if (node.Tag.GetType() != typeof(ContactItem))
            {
                this.FormStatus = fenlerenInterfaceStatus.RenameGroup;
                this.cTextBox.Text = ((GroupNode)node.Tag).Text;
                this.cNode = node;
                return;
            }

            this.cItem = (ContactItem)node.Tag;

            this.FormStatus = fenlerenInterfaceStatus.RenameContact;
            this.cTextBox.Text = cItem.DisplayName;
        }

        /// <summary>
        /// Reuses the add screen; FormStatus AddGroup makes OK call CreateGroup.
        /// </summary>
        private void CreateGroupMI_Click(object sender, EventArgs e)
        {
            SetAddContactMainStatus();
            FormStatus = fenlerenInterfaceStatus.AddGroup;
        }

        /// <summary>
        /// Flips the check mark and stores "True" or "False" as the contact's InvList value.
        /// clMenu_Popup sets the mark from the selected contact before each popup, so it stays per
        /// contact.
        /// </summary>
        private void ViewInInvisMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node == null)
                return;

            if (node.Tag.GetType() != typeof(ContactItem))
                return;

            ViewInInvisMI.Checked = !ViewInInvisMI.Checked;

            this.cItem = (ContactItem)node.Tag;
            cItem.nsave["InvList"] = ViewInInvisMI.Checked.ToString();
        }

        private void clMenu_Popup(object sender, EventArgs e)
        {
            fenlerenViewTreeNode node = treeView.SelectedNode;
            if (node == null)
                return;

            if (node.Tag.GetType() != typeof(ContactItem))
                return;

            ViewInInvisMI.Checked = (((ContactItem)node.Tag).nsave["InvList"] == bool.TrueString);
        }

        #endregion

        #region TabControl event handlers
        /// <summary>
        /// Stops the new tab flashing and closes the input panel when the list is selected. In
        /// Normal status it sets the toolbar mode, clears the contact's Unread and ShowUnread
        /// flags, focuses its input box and resets its tab image to the status image.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            tabControl.Selected.FlashEnable = false;
            if (this.settings_ipanel_status == true & tabControl.SelectedIndex == 0)
                iPanel.Enabled = false;

            if (FormStatus == fenlerenInterfaceStatus.Normal)
            {
                if (tabControl.SelectedIndex == 0)
                {
                    treeView.Focus();
                    SetButtons(0);
                }
                else
                    SetButtons(1);

                object tag = tabControl.Selected.Tag;

                if (tag != null && tag.GetType() == typeof(ContactItem))
                {
                	ContactItem ci = (ContactItem)tag;
		            ContactIFace c_iface = (ContactIFace)ci["interface"];
		            ci.nsave["Unread"] = bool.FalseString;
		            ci.nsave["ShowUnread"] = bool.FalseString;
                    
                    if (c_iface == null)
                        return;

		            if (c_iface.stb != null)
		                c_iface.stb.Focus();

                    if (settings.settings_useimagesintabcaption)
                    {
                    	tabControl.Selected.ImageIndex = (int)ci.status + ci.ImageIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Only when captions have no images: the tab being left loses its image and, for a
        /// contact, takes the back color from status_colors at the contact's status image index.
        /// </summary>
        private void tabControl_BeforeSelectedIndexChanged(object sender, EventArgs e)
        {
            if (!settings.settings_useimagesintabcaption)
            {
                if (tabControl.SelectedIndex == 0)
                    return;

                tabControl.Selected.ImageIndex = -1;

                // Set color with BACK status color
                if (tabControl.Selected.Tag != null && tabControl.Selected.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem ci = (ContactItem)tabControl.Selected.Tag;

                    tabControl.Selected.BackColor =
                        settings.status_colors[Core.Global.GetStatusImageIndex(ci.ID, "ICQ", ci.status)];
                }
            }
        }
        #endregion

        #region Form Handlers

        /// <summary>
        /// Activation marks the window visible, refocuses the tree on the list page and runs a full
        /// resize for any change made while inactive.
        /// </summary>
        private void gsForm_Activated(object sender, EventArgs e)
        {
            this.fVisible = true;
            if (this.FormStatus == fenlerenInterfaceStatus.Normal & this.tabControl.SelectedIndex == 0)
                this.treeView.Focus();
            gsForm_Resize(this, new EventArgs());
        }

        private void gsForm_Deactivate(object sender, EventArgs e)
        {
            this.fVisible = false;
        }

        private bool _cancel_form_close = true;

        /// <summary>
        /// Every close is cancelled until CloseForm clears the flag after the user confirms exit.
        /// </summary>
        private void gsForm_Closing(object sender, CancelEventArgs e)
        {
            if (_cancel_form_close)
            {
                e.Cancel = true;
                return;
            }

            // The contact file and the settings are saved only on a real close, not on a cancelled one.
            if (settings.settings_contactsdb == string.Empty)
                Global.Contacts.Save(settings.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
            else
                Global.Contacts.Save(settings.settings_contactsdb, this.interface_save_autoadded);
            settings.Save();
        }

        /// <summary>
        /// Dispatches on FunctionName and then on FormStatus, so one button acts differently per
        /// screen.
        /// </summary>
        private void toolBar_ButtonClick(object sender, fenlerenToolbarButton btn)
        {
            // Button "Contacts"
            if (btn.FunctionName == "INTF_CONTACTLIST")
            {
                if (this.FormStatus == fenlerenInterfaceStatus.Normal)
                    tabControl.SelectedIndex = 0;
            }

            // Button "Info services"
            if (btn.FunctionName == "INTF_INFO")
            {
                infoTabButton_Click(sender, new EventArgs());
            }

            // Button "Copy"
            if (btn.FunctionName == "INTF_COPY")
            {
                // Copy on a message tab takes the input box selection if there is one. Otherwise
                // it takes the log selection and then clears it.
                if (this.FormStatus == fenlerenInterfaceStatus.Normal && this.tabControl.SelectedIndex > 0)
                {
                    try
                    {
                        if (tabControl.Selected.Tag.GetType() != typeof(ContactItem))
                            return;

                        ContactItem ci = (ContactItem)tabControl.GetItem(tabControl.SelectedIndex).Tag;
                        ContactIFace c_iface = (ContactIFace)ci["interface"];
                        if (c_iface == null)
                            return;

                        if (c_iface.stb.SelectionLength > 0)
                        {
                            fenlerenClipboard.Text = c_iface.stb.SelectedText;
                        }
                        else
                        {
                            string tmps = c_iface.dialog.messagelog.SelectedText;
                            if (tmps != null)
                                fenlerenClipboard.Text = tmps;

                            c_iface.dialog.messagelog.SelectedText = string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }

                // On the input screens, Copy takes the selection or, with none, the whole text.
                if (this.FormStatus == fenlerenInterfaceStatus.AddContact |
                    this.FormStatus == fenlerenInterfaceStatus.AddGroup |
                    this.FormStatus == fenlerenInterfaceStatus.RenameContact |
                    this.FormStatus == fenlerenInterfaceStatus.RenameGroup)
                {
                    if (cTextBox.SelectionLength > 0)
                        fenlerenClipboard.Text = cTextBox.SelectedText;
                    else
                        fenlerenClipboard.Text = cTextBox.Text;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.Settings)
                {
                    fenlerenClipboard.Text = cfview.treeSettings.Text;
                }
            }

            // Button "Paste"
            if (btn.FunctionName == "INTF_PASTE")
            {
                switch (FormStatus)
                {
                    case fenlerenInterfaceStatus.Normal:
                        PasteTextToSendTB();
                        break;
                    case fenlerenInterfaceStatus.Settings:
                        cfview.treeSettings.Text += fenlerenClipboard.Text;
                        break;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.AddContact |
                    this.FormStatus == fenlerenInterfaceStatus.AddGroup |
                    this.FormStatus == fenlerenInterfaceStatus.RenameContact |
                    this.FormStatus == fenlerenInterfaceStatus.RenameGroup)
                {
                    this.cTextBox.Text += fenlerenClipboard.Text;
                }
            }

            // Button "OK" 
            if (btn.FunctionName == "INTF_OK" && this.FormStatus != fenlerenInterfaceStatus.Normal)
            {
                if (this.FormStatus == fenlerenInterfaceStatus.Settings)
                    HideSettings();

                if (this.FormStatus == fenlerenInterfaceStatus.AddContact)
                    addcontact_button_Click(null, null);

                if (this.FormStatus == fenlerenInterfaceStatus.RenameContact | this.FormStatus == fenlerenInterfaceStatus.RenameGroup)
                    RenameContact();

                if (this.FormStatus == fenlerenInterfaceStatus.AddGroup)
                    CreateGroup();

                if (this.FormStatus == fenlerenInterfaceStatus.About)
                    CloseAboutMainStatus();

                if (this.FormStatus == fenlerenInterfaceStatus.SelectByImages)
                {
                    this.onCloseSelectDialog(true);
                    this.SetNormalStatus();
                }
            }

            // Button "Close Window"
            if (btn.FunctionName == "INTF_CLOSEWIN")
            {
                if (this.FormStatus == fenlerenInterfaceStatus.SplashScreen)
                {
                    this.CloseForm();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.Normal)
                {
                    if (this.tabControl.SelectedIndex == 0)
                    {
                        this.CloseForm();
                        return;
                    }
                    else
                    {
                        closeTabButton_Click(sender, new EventArgs());
                        return;
                    }
                }

                if (this.FormStatus == fenlerenInterfaceStatus.Settings)
                {
                    CloseSettings();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.AddContact)
                {
                    CloseAddContactStatus();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.AddGroup)
                {
                    CloseAddContactStatus();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.RenameContact)
                {
                    CloseAddContactStatus();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.RenameGroup)
                {
                    CloseAddContactStatus();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.About)
                {
                    CloseAboutMainStatus();
                    return;
                }

                if (this.FormStatus == fenlerenInterfaceStatus.SelectByImages)
                {
                    this.onCloseSelectDialog(false);
                    this.SetNormalStatus();
                    return;
                }
            }
        }

        /// <summary>
        /// Cleanup before exit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gsForm_Closed(object sender, EventArgs e)
        {
            // Disposes the balloons still recorded, each message log control and the tree as the
            // form closes.
            foreach (Notification notification in baloons.Values)
            {
                notification.Dispose();
            }

            for (int i = 0; i < tabControl.ItemsCount(); i++)
            {
                fenlerenTabItem ti = tabControl.GetItem(i);
                if (ti.Tag != null && ti.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem ci = (ContactItem)ti.Tag;
                    ContactIFace c_iface = (ContactIFace)ci["interface"];
                    if (c_iface != null && c_iface.dialog != null)
                        c_iface.dialog.messagelog.getControl().Dispose();
                }

            }
            treeView.Dispose();
        }
        #endregion

        #region Additional functions
        /// <summary>
        /// Start Close Form Sequence
        /// </summary>
        private void CloseForm()
        {
            // No is the default answer. On Yes, _dalrenor_stopping stops further list reloads,
            // plugins are stopped and closing is allowed before Close runs.
            DialogResult res = MessageBox.Show(settings.GetLangValue("shutdown"), settings.GetLangValue("exit"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (res == DialogResult.Yes)
            {
                _dalrenor_stopping = true;
                Global.Plugins.StopPlugins();
                _cancel_form_close = false;
                this.Close();
            }
        }

        /// <summary>
        /// Dialog add contact click here
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void addcontact_button_Click(object sender, EventArgs e)
        {
            // Creates a contact from the input screen. The ID is lowercased, and for ICQ it must
            // parse as a number: "12345" passes, "abc" shows the bad-UIN message. An empty ID does
            // nothing and keeps the screen open. Any exception from Contacts.Add is reported as
            // "exist". On success the contact gets an interface object and a tree node showing its
            // ID, onAddContact fires and the screen closes.
            TextBox tb = this.cTextBox;
            ContactItem item = new ContactItem();

            item.ID = tb.Text.ToLower();
            item.options["Proto"] = proto.Text;
            item.owner = (dalreNorProtocolPlugin)Global.InstalledProtocols[proto.Text];

            if (item.ID != string.Empty)
            {
                if (proto.Text == "ICQ")
                {
                    try
                    {
                        Convert.ToInt64(item.ID);
                    }
                    catch
                    {
                        MessageBox.Show(settings.GetLangValue("[sys]baduin"));
                        return;
                    }
                }

                try
                {
                    Global.Contacts.Add(item);
                }
                catch
                {
                    MessageBox.Show("exist");
                    return;
                }

                ContactIFace c_iface = new ContactIFace();
                item["interface"] = c_iface;
                c_iface.Visible = true;

                item.DisplayName = item.ID;

                fenlerenViewTreeNode node = new fenlerenViewTreeNode();
                treeView.Nodes.Add(node);
                node.ImageIndex = (int)item.status + item.ImageIndex;
                node.Tag = item;
                node.Text = item.DisplayName;

                c_iface.node = node;

                Global.NotifyQueue.onAddContact(item);
                CloseAddContactStatus();

                treeView.RefreshItems();
            }
        }
        #endregion

        #region Create Group

        private void CreateGroup()
        {
            // A name already in Groups is refused with "exist" and the screen stays open.
            // Otherwise a collapsed group node is added and the move-to-group menu rebuilt to
            // include it.
            string name = cTextBox.Text;
            object obj = Global.Contacts.Groups[name];
            if (obj != null)
            {
                MessageBox.Show("exist");
                return;
            }

            settings.settings_max_contact_id++;
            ulong id = 0x7FFFFFFF;
            GroupNode gn = cl.AddNewGroup(cTextBox.Text, id);

            Global.Contacts.Groups.Add(name, gn);

            treeView.Nodes.Add(gn.tn);
            gn.tn.Collapsed = true;
            MoveToGroupMI.MenuItems.Clear();
            CreateMoveToGroupMenu(MoveToGroupMI);
            CloseAddContactStatus();
            treeView.ForceRefreshItems();
        }

        private void DeleteContact(ContactItem ci)
        {
            // Contacts without an interface object or node are left in the store. Otherwise the
            // tab is removed, then the node, and finally the contact.
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface == null)
                return;

            if (iface.tb != null)
                tabControl.RemoveItem(iface.tb);

            fenlerenViewTreeNode mod = iface.node;
            if (mod == null)
                return;
            treeView.Nodes.Remove(mod);
            treeView.RefreshItems();
            Global.Contacts.Remove(ci);
        }

        #endregion

        #region notify create

        private void CreateNotification(dalreNorMessage msg)
        {
            // Builds an HTML balloon with the sender's name, up to 100 characters of the text, a
            // reply link whose target is the sender's full ID and a close link. Names and text are
            // HTML-encoded, and the balloon is kept in baloons by its hash code until it is
            // answered or the form closes.
            if (disable_notify)
                return;

            Notification notify = new Notification();
            string notifyText = "<b><u>{0}</u></b><br>{1}<hr><a href=\"{2}\">{3}</a>&nbsp&nbsp&nbsp<a href=close>{4}</a>";

            string sMessage = msg.msgtext;

            if (sMessage.Length > 100)
                sMessage = sMessage.Substring(0, 100);

            notifyText = string.Format(notifyText, EncodeHtmlText(msg.frommsg.DisplayName), EncodeHtmlText(sMessage), msg.frommsg.FullID,
                settings.GetLangValue("[nt]reply"), settings.GetLangValue("[nt]close"));

            notify.InitialDuration = 10;
            notify.Text = notifyText;
            notify.Icon = (Icon)baloon_icon.Clone();
            notify.ResponseSubmitted += new ResponseSubmittedEventHandler(this.notify_ResponseSubmitted);
            notify.BalloonChanged += new BalloonChangedEventHandler(this.notify_BalloonChanged);
            notify.Visible = true;

            baloons.Add(notify.GetHashCode(), notify);
        }

        /// <summary>
        /// "&amp;" is replaced first so the entities added afterwards are not encoded again:
        /// "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
        /// </summary>
        private static string EncodeHtmlText(string text)
        {
            if (text == null)
                return string.Empty;

            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
        #endregion

        /// <summary>
        /// Processing transform status -> string
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private string GetStatusString(dalreNorProtocolStatus status)
        {
            // The status number indexes Global.StatusString, and the result is looked up as a
            // language key with the "[ST]" prefix.
            return settings.GetLangValue("[ST]" + Global.StatusString[(int)status]);
        }

        #region Properties

        /// <summary>
        /// Null unless the form is in Normal status with a message tab selected whose tag is a
        /// contact.
        /// </summary>
        public override ContactItem CurrentContact
        {
            get
            {
                if (this.FormStatus != fenlerenInterfaceStatus.Normal)
                    return null;

                if (tabControl.SelectedIndex > 0)
                {
                    fenlerenTabItem ti = tabControl.GetItem(tabControl.SelectedIndex);
                    if (ti.Tag == null)
                        return null;
                    if (ti.Tag.GetType() != typeof(ContactItem))
                        return null;

                    return (ContactItem)ti.Tag;
                }
                return null;
            }
        }

        /// <summary>
        /// The new tab page itself is the area returned to the caller.
        /// </summary>
        public override Control CreateUserArea(string areaname)
        {
            return tabControl.AddItem(areaname, System.Drawing.Color.Silver);
        }

        public override void CloseUserArea(Control area)
        {
            base.CloseUserArea(area);
        }
        #endregion

        #region Отключение протоколов

        /// <summary>
        /// Notifications are switched off while the protocol's contacts are marked offline and the
        /// list reloads, then restored to their earlier state. Afterwards each message tab takes
        /// its node's new image.
        /// </summary>
        private void SetOfflineStatusInList(string protocol)
        {
            bool ni = disable_notify;
            disable_notify = true;
            Global.Contacts.SetStatus(protocol, dalreNorProtocolStatus.Offline);
            icqNotify_refreshlist(protocol);

            for (int i = 1; i < this.tabControl.ItemsCount(); i++)
            {
                fenlerenTabItem ti = tabControl.GetItem(i);
                if (ti.Tag != null && ti.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem ci = (ContactItem)ti.Tag;
                    object obj = ci["interface"];
                    if (obj != null)
                    {
                        ContactIFace c_iface = (ContactIFace)obj;
                        if (c_iface.node != null)
                           ti.ImageIndex = c_iface.node.ImageIndex;
                    }
                }
            }
            disable_notify = ni;
        }
        #endregion

        #region Tray Icon
        /// <summary>
        /// Set by CreateSettingsMenu; HideSettings updates its check mark when hide-offline changes
        /// on the settings screen.
        /// </summary>
        private MenuItem menu_hideoffline;
        #endregion

        /// <summary>
        /// Set by CloseForm once exit is confirmed; icqNotify_refreshlist returns early while it is
        /// set.
        /// </summary>
        private bool _dalrenor_stopping = false;

        /// <summary>
        /// Resyncs the input panel state on focus and resizes only when it changed while the window
        /// did not have focus.
        /// </summary>
        private void gsForm_GotFocus(object sender, EventArgs e)
        {
        try
        {
        if (iPanel.Enabled != settings_ipanel_status)
        {
        settings_ipanel_status = iPanel.Enabled;
        ResizeControls();
        }
        }
        catch{}
        }

        /// <summary>
        /// A tap inside the drawn status text (right and bottom edges included) opens settings on
        /// first run and connects every installed protocol otherwise. For a text rectangle at
        /// (70,220) of 100x18, taps at x 70 to 170 and y 220 to 238 count.
        /// </summary>
        private void gsForm_MouseDown(object sender, MouseEventArgs e)
        {
            int y = text_rect.Top + text_rect.Height;
            int x = text_rect.Left + text_rect.Width;

            if (e.X >= text_rect.Left & e.X <= x & e.Y >= text_rect.Top & e.Y <= y)
            {
                if (settings.isFirstRun)
                {
                    this.FormStatus = fenlerenInterfaceStatus.Settings;
                    ShowSettings();
                }
                else
                {
                    System.Collections.IDictionaryEnumerator ide = Global.InstalledProtocols.GetEnumerator();
                    while (ide.MoveNext())
                    {
                        dalreNorProtocolPlugin pp = (dalreNorProtocolPlugin)ide.Value;
                        pp.Connect();
                    }
                }
            }
        }

        /// <summary>
        /// Screens the form can show. SplashScreen and Normal are the two resting states, and the
        /// others are entered from them and return to one of them.
        /// </summary>
        public enum fenlerenInterfaceStatus : int
        {
            SplashScreen = 0,
            Normal = 1,
            AddContact = 2,
            RenameContact = 3,
            AddGroup = 4,
            RenameGroup = 5,
            About = 6,
            Settings = 7,
            SelectByImages = 8,
        }
    }
}
