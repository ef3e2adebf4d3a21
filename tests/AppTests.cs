/*
 * End-to-end tests drive the running program through its own controls. AppDriver supplies shared
 * helpers: it raises protected key handlers through reflection, reads private form fields, answers
 * message boxes and taps rows in the settings editor. AppTests shares one App fixture across its
 * facts, and contacts live in the static Global list, so each fact uses its own contact numbers
 * and group names. AppLifeTests starts from a FirstRun fixture that writes a contact file first,
 * then walks splash, setup, connection and shutdown in one fact. Control access goes through
 * app.Ui, and assertions read state after each call returns.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using dalreNor.CfgView;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;
using Microsoft.WindowsCE.Forms;
using Xunit;

namespace callaNix.Tests
{
    /// <summary>
    /// Drives the running program as its user does: toolbar buttons, menus, keys and taps.
    /// </summary>
    public abstract class AppDriver
    {
        /// <summary>
        /// Reaches protected or private instance members such as OnKeyUp, OnPopup and
        /// message_template, which have no public entry point.
        /// </summary>
        protected const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Each access reads ConfigParser.Instance again rather than keeping a reference.
        /// </summary>
        protected static ConfigParser cfg
        {
            get { return ConfigParser.Instance; }
        }
        /// <summary>
        /// Set by each derived constructor from the xUnit fixture, and every helper dereferences
        /// it.
        /// </summary>
        protected App app;

        /// <summary>
        /// The per-contact UI object is stored under the "interface" key of the contact. It carries
        /// the tree node, chat tab and input box.
        /// </summary>
        protected static ContactIFace Iface(ContactItem ci)
        {
            return (ContactIFace)ci["interface"];
        }

        /// <summary>
        /// Compares the string form of the private FormStatus field, such as "Normal", "Settings",
        /// "AddContact" or "About".
        /// </summary>
        protected string Status
        {
            get { return app.Field("FormStatus").ToString(); }
        }

        /// <summary>
        /// Calls OnKeyUp directly, so only key-up handlers see the key. keys may carry modifiers,
        /// as in Keys.Control | Keys.D2.
        /// </summary>
        protected void Key(Control c, Keys keys)
        {
            app.Ui(delegate { typeof(Control).GetMethod("OnKeyUp", Hidden).Invoke(c, new object[] { new KeyEventArgs(keys) }); });
        }

        /// <summary>Runs the action on the UI thread, answering each message box with button.</summary>
        protected void Answered(string button, MethodInvoker action)
        {
            // The using block disposes the timer when action returns, so it cannot answer a box
            // shown by a later step.
            app.Ui(delegate
            {
                using (Timer t = App.Answer(button))
                    action();
            });
        }

        /// <summary>
        /// The private cfview field, the editor on screen while Status is "Settings".
        /// </summary>
        protected ConfigView Settings
        {
            get { return (ConfigView)app.Field("cfview"); }
        }

        /// <summary>
        /// A tap on the settings row of the key, on the shown page, and the value typed or picked
        /// in the editor that opens.
        /// </summary>
        protected void Edit(string key, string value = null)
        {
            // The loop does not stop at the first match, so every row on the shown page whose
            // value[1] equals key gets a tap. With value null only the tap happens, which flips
            // the boolean rows these tests use. Otherwise the value goes to whichever text box or
            // combo box is visible after the tap.
            app.Ui(delegate
            {
                fenlerenViewTreeSettings tree = Settings.treeSettings;
                for (int i = 0; i < tree.Nodes.Count; i++)
                {
                    fenlerenViewTreeSettingsData data = tree.Nodes[i].Tag as fenlerenViewTreeSettingsData;
                    if (data != null && data.value[1] == key)
                        App.Tap(tree, data.control_block);
                }
                foreach (Control c in tree.Controls)
                    if (value != null && c.Visible && c is TextBox)
                        c.Text = value;
                    else if (value != null && c.Visible && c is ComboBox)
                        ((ComboBox)c).SelectedItem = value;
            });
        }
    }

    /// <summary>
    /// xUnit creates the App once for the class, so facts here see the contacts and settings
    /// earlier facts left behind.
    /// </summary>
    public class AppTests : AppDriver, IClassFixture<App>
    {
        public AppTests(App app)
        {
            this.app = app;
        }

        /// <summary>Contacts arrive and the plugin announces the changed list.</summary>
        static void Arrive(params ContactItem[] list)
        {
            // Each contact is owned by the installed ICQ plugin before it joins the global list.
            foreach (ContactItem ci in list)
            {
                ci.owner = (dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
                Global.Contacts.Add(ci);
            }
            // The notice is sent even when list is empty, so Arrive() alone makes the program
            // rebuild the tree from Global.Contacts.
            dalreNorProtocolStatusMessage m = new dalreNorProtocolStatusMessage();
            m.status = dalreNorProtocolState.ContactsChanged;
            m.protocol = "ICQ";
            Global.NotifyQueue.onProtocolNotify(m);
        }

        /// <summary>
        /// The tree node kept in the GroupNode under name in Global.Contacts.Groups.
        /// </summary>
        static fenlerenViewTreeNode GroupOf(string name)
        {
            return ((GroupNode)Global.Contacts.Groups[name]).tn;
        }

        void Tap(fenlerenViewTreeNode node, MouseButtons button = MouseButtons.Left)
        {
            // Passes the right button for taps that select without toggling a group.
            app.Ui(delegate { App.Tap(app.Form.treeView, node, 1, button); });
        }

        /// <summary>Enter on the contact opens its chat.</summary>
        ContactItem OpenChat(ContactItem ci)
        {
            // Arrive first, so the contact has a node to tap. Return on the selected node opens
            // the chat, and the assert makes sure its tab is in front before callers go on.
            Arrive(ci);
            Tap(Iface(ci).node);
            Key(app.Form.treeView, Keys.Return);
            Assert.Same(Iface(ci).tb, app.Form.tabControl.Selected);
            return ci;
        }

        void Click(MenuItem item)
        {
            // PerformClick runs the item's Click handlers as a real tap would.
            app.Ui(delegate { item.PerformClick(); });
        }

        /// <summary>The tree's context menu as it pops up.</summary>
        Menu.MenuItemCollection Popup()
        {
            ContextMenu menu = app.Form.clMenu;
            // Raising OnPopup lets the menu rebuild its items for the current selection before
            // they are read.
            app.Ui(delegate { typeof(ContextMenu).GetMethod("OnPopup", Hidden).Invoke(menu, new object[] { EventArgs.Empty }); });
            return menu.MenuItems;
        }

        static string Texts(Menu.MenuItemCollection items)
        {
            // Every item is followed by "|", separators show as "-". For example, a group menu
            // gives "Rename|-|Add contact|Create group|".
            string s = string.Empty;
            foreach (MenuItem m in items)
                s += m.Text + "|";
            return s;
        }

        MenuItem Item(string text)
        {
            // The popup runs first, so the lookup sees the items for what is selected now.
            Popup();
            return App.Item(app.Form.clMenu, text);
        }

        MenuItem SettingsMenu(int i)
        {
            // The tests use index 0 for the settings page, 1 for the hide-offline toggle and 2 for
            // About.
            return app.Button("INTF_SETTINGS").DropDownMenu.MenuItems[i];
        }

        /// <summary>The text box of the input screen.</summary>
        TextBox Input
        {
            // The private cTextBox of the form.
            get { return (TextBox)app.Field("cTextBox"); }
        }

        void Type(TextBox box, string text)
        {
            app.Ui(delegate { box.Text = text; });
        }

        [Fact]
        public void PopupMenuAddsRenamesMovesAndDeletesContactsAndGroups()
        {
            // "abc" is refused with a message box answered OK, and the status stays "AddContact".
            // "200001" is accepted, and its node shows the number.
            Click(Item("Add contact"));
            Type(Input, "abc");
            Answered("OK", delegate { app.Press("INTF_OK"); });
            Assert.Equal("AddContact", Status);
            Type(Input, "200001");
            app.Press("INTF_OK");
            ContactItem carol = Global.Contacts.Find("ICQ\\200001");
            Assert.Equal("200001", Iface(carol).node.Text);
            // The same number a second time is refused the same way, and the screen is then closed
            // by hand.
            Click(Item("Add contact"));
            Type(Input, "200001");
            Answered("OK", delegate { app.Press("INTF_OK"); });
            Assert.Equal("AddContact", Status);
            app.Press("INTF_CLOSEWIN");

            Click(Item("Create group"));
            Type(Input, "Friends");
            app.Press("INTF_OK");
            fenlerenViewTreeNode friends = GroupOf("Friends");

            // Rename changes both the node text and DisplayName.
            Tap(Iface(carol).node);
            Click(Item("Rename"));
            Type(Input, "Carol");
            app.Press("INTF_OK");
            Assert.Equal("Carol", Iface(carol).node.Text);
            Assert.Equal("Carol", carol.DisplayName);

            // The move places carol's node right after the group header and writes GroupName into
            // the contact's options.
            Click(App.Item(Item("Move to group"), "Friends"));
            Assert.Equal(app.Form.treeView.Nodes.GetIndex(friends) + 1, app.Form.treeView.Nodes.GetIndex(Iface(carol).node));
            Assert.Equal("Friends", carol.options["GroupName"]);

            // A new group starts collapsed; the tap opens it. The rename outlives a reload.
            Arrive();
            Tap(GroupOf("Friends"));
            Click(Item("Rename"));
            Assert.Equal("Friends", Input.Text);
            Type(Input, "Best friends");
            app.Press("INTF_OK");
            Arrive();
            Assert.Equal("<b>Best friends</b> (0/1)", GroupOf("Best friends").Text);
            // The group lines start with "G\t" and the contact keeps a GroupName option. Both must
            // carry the new name, and the old group line must be gone.
            string cdb = File.ReadAllText(cfg.settings_apppath + "contacts.cdb");
            Assert.Contains("G\tBest friends\t", cdb);
            Assert.DoesNotContain("G\tFriends\t", cdb);
            Assert.Contains("GroupName=Best friends", cdb);

            Tap(Iface(carol).node);
            Click(Item("Sees me when invisible"));
            // The flag is kept in nsave as the string "True", and the menu item then shows
            // checked.
            Assert.Equal("True", carol.nsave["InvList"]);
            Assert.True(Item("Sees me when invisible").Checked);

            // No leaves the contact in place. Yes removes it from the list, and GetIndex of its
            // node becomes -1.
            Answered("No", delegate { Item("Delete").PerformClick(); });
            Assert.Same(carol, Global.Contacts.Find("ICQ\\200001"));
            Answered("Yes", delegate { Item("Delete").PerformClick(); });
            Assert.Null(Global.Contacts.Find("ICQ\\200001"));
            Assert.Equal(-1, app.Form.treeView.Nodes.GetIndex(Iface(carol).node));
        }

        [Fact]
        public void ListHidesOfflineFiltersOnEnterCollapsesGroupsAndOffersAMenuPerSelection()
        {
            // Ann is online, and Ben and Cid are offline. Lonely holds only Cid, so hiding offline
            // contacts leaves it empty.
            ContactItem ann = App.Contact("310001", "Ann", "Work", dalreNorProtocolStatus.Online);
            ContactItem ben = App.Contact("310002", "Ben", "Work", dalreNorProtocolStatus.Offline);
            ContactItem cid = App.Contact("310003", "Cid", "Lonely", dalreNorProtocolStatus.Offline);
            Arrive(ann, ben, cid);
            fenlerenViewTreeNode work = GroupOf("Work"), lonely = GroupOf("Lonely");

            // Hiding offline contacts also hides the group they leave empty.
            Click(SettingsMenu(1));
            Assert.True(SettingsMenu(1).Checked);
            Assert.False(Iface(ben).node.Visible);
            Assert.True(Iface(ann).node.Visible);
            Assert.Equal(0, lonely.blocks.Count);
            Click(SettingsMenu(1));
            Assert.True(Iface(ben).node.Visible);
            Assert.NotEqual(0, lonely.blocks.Count);

            // Typing alone does not filter: after "an" and an N key, Ben is still shown. Return
            // applies the filter, hiding Ben and keeping Ann. Return on an empty box shows
            // everyone again.
            TextBox filter = (TextBox)app.Field("FilterTextBox");
            Type(filter, "an");
            Key(filter, Keys.N);
            Assert.True(Iface(ben).node.Visible);
            Key(filter, Keys.Return);
            Assert.False(Iface(ben).node.Visible);
            Assert.True(Iface(ann).node.Visible);
            Type(filter, "");
            Key(filter, Keys.Return);
            Assert.True(Iface(ben).node.Visible);

            // A left tap on a group collapses or expands it, and a right tap leaves it as it is. A
            // group's menu offers only Rename, Add contact and Create group.
            Tap(work);
            Assert.False(Iface(ann).node.Visible);
            Assert.Equal("Rename|-|Add contact|Create group|", Texts(Popup()));
            Tap(work, MouseButtons.Right);
            Assert.False(Iface(ann).node.Visible);
            Tap(work);
            Assert.True(Iface(ann).node.Visible);

            // A right tap on a contact selects it without hiding it. Its menu starts with the
            // contact number as a disabled item.
            Tap(Iface(ann).node, MouseButtons.Right);
            Assert.Same(Iface(ann).node, app.Form.treeView.SelectedNode);
            Assert.True(Iface(ann).node.Visible);
            Menu.MenuItemCollection items = Popup();
            Assert.False(items[0].Enabled);
            Assert.Equal("310001|Send message|Request info|Sees me when invisible|Rename|Delete|-|Save to server|Delete from server|-|Add contact|Create group|Move to group|",
                Texts(items));
        }

        [Fact]
        public void SettingsListEveryPage_OkStoresAndAppliesInPlaceEdits_CloseDiscards()
        {
            ContactItem dan = App.Contact("330001", "Dan", "Night", dalreNorProtocolStatus.Offline);
            Arrive(dan);
            Click(SettingsMenu(0));
            Assert.Equal("Settings", Status);
            // Sorted, so the assert does not depend on the combo box order.
            ArrayList pages = new ArrayList(Settings.cbSettings.Items);
            pages.Sort();
            Assert.Equal("AntiSpam Dialer History ICQ KeepAlive Main settings Vibrate", string.Join(" ", (string[])pages.ToArray(typeof(string))));

            // Null values flip the two boolean rows. Nothing applies until OK, which stores the
            // values and re-lays the tree with one column. With the empty-groups row also flipped,
            // Night keeps its blocks though Dan is hidden. The menu check follows the stored
            // setting.
            Edit("interface_hideoffline");
            Edit("interface_hide_empty_groups");
            Edit("interface_logname", "Me");
            Edit("interface_columnscount", "1");
            app.Press("INTF_OK");
            Assert.Equal("Normal", Status);
            Assert.Equal("Me", cfg["interface_logname"]);
            Assert.Equal(1, app.Form.treeView.ColumnsCount);
            Assert.Equal("True", cfg["interface_hideoffline"]);
            Assert.False(Iface(dan).node.Visible);
            Assert.NotEqual(0, GroupOf("Night").blocks.Count);
            Assert.True(SettingsMenu(1).Checked);

            // Close drops the flipped row, so the stored value stays "True" and the contact list
            // comes back.
            Click(SettingsMenu(0));
            Edit("interface_hideoffline");
            app.Press("INTF_CLOSEWIN");
            Assert.Equal("True", cfg["interface_hideoffline"]);
            Assert.True(app.Form.tabControl.Visible);

            // Flipping both rows again and pressing OK shows Dan and lays the tree out in two
            // columns.
            Click(SettingsMenu(0));
            Edit("interface_hideoffline");
            Edit("interface_hide_empty_groups");
            Edit("interface_logname", "You");
            Edit("interface_columnscount", "2");
            app.Press("INTF_OK");
            Assert.Equal(2, app.Form.treeView.ColumnsCount);
            Assert.True(Iface(dan).node.Visible);
            Assert.Equal("You", cfg["interface_logname"]);
        }

        Label AboutTitle()
        {
            // Returns the first label on the form whose text starts with "callaNix ", or null when
            // About is not shown.
            foreach (Control c in app.Form.Controls)
                if (c is Label && c.Text.StartsWith("callaNix "))
                    return (Label)c;
            return null;
        }

        [Fact]
        public void AboutOpensFromTheSettingsMenuAndClosesWithOkOrClose()
        {
            // Both buttons must leave About the same way: status "Normal", the title gone and the
            // tabs shown again.
            foreach (string button in new string[] { "INTF_OK", "INTF_CLOSEWIN" })
            {
                Click(SettingsMenu(2));
                Assert.Equal("About", Status);
                Assert.False(app.Form.tabControl.Visible);
                Assert.NotNull(AboutTitle());
                app.Press(button);
                Assert.Equal("Normal", Status);
                Assert.Null(AboutTitle());
                Assert.True(app.Form.tabControl.Visible);
            }
        }

        [Fact]
        public void CopyAndPasteInTheChatTheInputScreenAndTheSettings()
        {
            GSTextBox say = Iface(OpenChat(App.Contact("340001", "Eva", "Clip", dalreNorProtocolStatus.Online))).stb;
            // Copy takes the selected text. Paste goes in at the caret placed after "say ", giving
            // "say hello".
            app.Ui(delegate { say.Text = "hello"; say.SelectAll(); });
            app.Press("INTF_COPY");
            Assert.Equal("hello", Clip());
            app.Ui(delegate { say.Text = "say "; say.SelectionStart = 4; });
            app.Press("INTF_PASTE");
            Assert.Equal("say hello", say.Text);
            // The input box is emptied so closing the chat does not stop to ask about a draft.
            Type(say, "");
            app.Press("INTF_CLOSEWIN");

            // On the input screen, copy takes "12345" with no selection made. Paste appends it,
            // giving "1234512345".
            Click(Item("Add contact"));
            Type(Input, "12345");
            app.Press("INTF_COPY");
            Assert.Equal("12345", Clip());
            app.Press("INTF_PASTE");
            Assert.Equal("1234512345", Input.Text);
            app.Press("INTF_CLOSEWIN");

            string stored = cfg["interface_logname"];
            Click(SettingsMenu(0));
            // The tap on the logname row opens its editor. treeSettings.Text is read as the text
            // being edited, and Close leaves the stored name as it was.
            Edit("interface_logname");
            string name = Settings.treeSettings.Text;
            app.Press("INTF_COPY");
            Assert.Equal(name, Clip());
            app.Press("INTF_PASTE");
            Assert.Equal(name + name, Settings.treeSettings.Text);
            app.Press("INTF_CLOSEWIN");
            Assert.Equal(stored, cfg["interface_logname"]);
        }

        /// <summary>The clipboard as the program reads it, on its UI thread.</summary>
        string Clip()
        {
            // The value is captured inside the delegate and returned after app.Ui comes back.
            string text = null;
            app.Ui(delegate { text = fenlerenClipboard.Text; });
            return text;
        }

        int Ctrl(Control c, Keys key)
        {
            // Sends Ctrl with key, then reports the tab index that is selected afterward.
            Key(c, Keys.Control | key);
            return app.Form.tabControl.SelectedIndex;
        }

        GSTextBox Say
        {
            // The Tag of the selected tab is its ContactItem, so this only works while a chat tab
            // is in front.
            get { return Iface((ContactItem)app.Form.tabControl.Selected.Tag).stb; }
        }

        [Fact]
        public void TabsFollowCtrlKeysAndTheContactsButton_ADraftAsksBeforeClosing_ViewStyles()
        {
            ContactItem fay = App.Contact("350001", "Fay", "Tabs", dalreNorProtocolStatus.Online);
            ContactItem gus = App.Contact("350002", "Gus", "Tabs", dalreNorProtocolStatus.Online);
            // Gus has his own view style. Fay has none, so she takes the current one, "skype", at
            // the time her chat opens. Changing the current style later leaves her template as it
            // was.
            gus.options["viewstyle"] = "default";
            cfg["interface_viewstyle_current"] = "skype";
            OpenChat(fay);
            app.Press("INTF_CONTACTLIST");
            Assert.Equal(0, app.Form.tabControl.SelectedIndex);
            OpenChat(gus);
            cfg["interface_viewstyle_current"] = "default";
            FieldInfo template = typeof(fenlerenViewChatLog).GetField("message_template", Hidden);
            Assert.Equal(2, template.GetValue(Iface(fay).dialog.messagelog));
            Assert.Equal(1, template.GetValue(Iface(gus).dialog.messagelog));

            // Tab 0 is the contact list, 1 is Fay and 2 is Gus, starting on Gus. Traced: Ctrl+2
            // gives 1 then 2, Ctrl+3 gives 1, Ctrl+4 gives 2, Ctrl+1 gives 1 and Ctrl+6 gives 0.
            // From the tree, Ctrl+2 gives 2 and Ctrl+3 gives 1.
            Assert.Equal(1, Ctrl(Say, Keys.D2));
            Assert.Equal(2, Ctrl(Say, Keys.D2));
            Assert.Equal(1, Ctrl(Say, Keys.D3));
            Assert.Equal(2, Ctrl(Say, Keys.D4));
            Assert.Equal(1, Ctrl(Say, Keys.D1));
            Assert.Equal(0, Ctrl(Say, Keys.D6));
            Assert.Equal(2, Ctrl(app.Form.treeView, Keys.D2));
            Assert.Equal(0, Ctrl(Say, Keys.D6));
            Assert.Equal(1, Ctrl(app.Form.treeView, Keys.D3));

            // With text in the input box, Close asks first. No keeps Fay's tab, and Yes closes it
            // and clears her tb. Gus then sits at index 1, and closing him leaves only the contact
            // list.
            Type(Say, "draft");
            Answered("No", delegate { app.Press("INTF_CLOSEWIN"); });
            Assert.Same(Iface(fay).tb, app.Form.tabControl.Selected);
            Answered("Yes", delegate { app.Press("INTF_CLOSEWIN"); });
            Assert.Null(Iface(fay).tb);
            Assert.Equal(1, Ctrl(app.Form.treeView, Keys.D3));
            app.Press("INTF_CLOSEWIN");
            Assert.Equal(1, app.Form.tabControl.Count);
        }

        [Fact]
        public void TheSoftKeyboardAndAResizeLayTheChatOutAgain()
        {
            // With the input box not always shown, it appears only while the soft keyboard is up.
            cfg["interface_always_show_inputbox"] = "False";
            ContactIFace chat = Iface(OpenChat(App.Contact("360001", "Hal", "Keys", dalreNorProtocolStatus.Online)));
            Control log = chat.dialog.messagelog.getControl();
            int full = app.Form.tabControl.Height;
            app.Ui(delegate { app.Form.iPanel.Enabled = true; });
            // The keyboard takes its height off the tabs. The input box sits right under the log
            // and inside the tab sheet.
            Assert.Equal(app.Form.ClientSize.Height - InputPanel.KeyboardHeight, app.Form.tabControl.Height);
            Assert.True(chat.stb.Visible);
            Assert.Equal(log.Bottom, chat.stb.Top);
            Assert.True(chat.stb.Bottom <= chat.tb.tabsheet.ClientSize.Height);

            // With the keyboard down, the tabs get their old height back, the input box hides and
            // the log fills the sheet.
            app.Ui(delegate { app.Form.iPanel.Enabled = false; });
            Assert.Equal(full, app.Form.tabControl.Height);
            Assert.False(chat.stb.Visible);
            Assert.Equal(chat.tb.tabsheet.ClientSize.Height, log.Height);

            // A resize lays the chat out again, with the input box height stored meanwhile.
            cfg["interface_textboxheight"] = "40";
            app.Ui(delegate { app.Form.Size = new Size(200, 200); });
            cfg["interface_textboxheight"] = "32";
            cfg["interface_always_show_inputbox"] = "True";
            Assert.Equal(Screen.PrimaryScreen.WorkingArea.Size, app.Form.Size);
            Assert.Equal(41, chat.stb.Height);
            Assert.Equal(chat.tb.tabsheet.ClientSize, log.Size);
            app.Press("INTF_CLOSEWIN");
        }

        /// <summary>
        /// A struct has sequential layout by default, so the field order here is the order used
        /// when the import fills it.
        /// </summary>
        struct TrayIcon
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
        }

        /// <summary>
        /// The loop below treats a return of 1 as a filled slot i.
        /// </summary>
        [DllImport("coredll.dll")]
        static extern int StandIn_GetTrayIcon(int i, out TrayIcon icon);

        [Fact]
        public void ATapOnTheTrayIconBringsTheWindowBack()
        {
            TrayIcon icon = new TrayIcon();
            // Scans at most eight slots and stops at the first icon handle equal to 32512. If none
            // matches, icon holds the last slot read and the assert fails.
            for (int i = 0; i < 8; i++)
                if (StandIn_GetTrayIcon(i, out icon) == 1 && icon.hIcon == new IntPtr(32512))
                    break;
            Assert.Equal(new IntPtr(32512), icon.hIcon);
            app.Ui(delegate { app.Form.Hide(); });
            // The form is hidden first. The icon's own callback message then goes to its window
            // with its uID, and the form must be visible again.
            Microsoft.WindowsCE.Forms.Message m = Microsoft.WindowsCE.Forms.Message.Create(icon.hWnd, icon.uCallbackMessage,
                new IntPtr(icon.uID), new IntPtr(0x0201));
            app.Ui(delegate { MessageWindow.SendMessage(ref m); });
            Assert.True(app.Form.Visible);
        }
    }

    /// <summary>
    /// The FirstRun fixture prepares its files before the program starts, so this fact sees a first
    /// start.
    /// </summary>
    public class AppLifeTests : AppDriver, IClassFixture<AppLifeTests.FirstRun>
    {
        /// <summary>The first start from the shipped callaNix.cfg, with a contacts.cdb.</summary>
        public class FirstRun : App
        {
            protected override void Prepare(ConfigParser s)
            {
                // Three offline contacts in two groups are written to contacts.cdb before the
                // program loads it.
                ContactList2 list = new ContactList2();
                list.Add(App.Contact("300002", "Bob", "Friends", dalreNorProtocolStatus.Offline));
                list.Add(App.Contact("300003", "Dave", "Friends", dalreNorProtocolStatus.Offline));
                list.Add(App.Contact("300004", "Carol", "Work", dalreNorProtocolStatus.Offline));
                list.Save(s.settings_apppath + "contacts.cdb", true);
                // s now refers to the parser returned by Started, and the server settings go
                // there, with the port taken from the fixture's Port.
                s = Started();
                s["icq_server"] = "127.0.0.1";
                s["icq_serverport"] = Port.ToString();
            }
        }

        public AppLifeTests(FirstRun app)
        {
            this.app = app;
        }

        void TapSplashText()
        {
            // A paint first, so text_rect is set before it is read. The tap lands at its centre: a
            // rectangle at 10,100 sized 80 by 20 gets a tap at 50,110.
            app.Ui(delegate { app.Form.Refresh(); });
            Rectangle r = (Rectangle)app.Field("text_rect");
            Assert.False(r.IsEmpty);
            app.Ui(delegate { App.Tap(app.Form, r.X + r.Width / 2, r.Y + r.Height / 2); });
        }

        [Fact]
        public void StartsOnTheSplashWithTheSavedList_TapSetsUpThenConnectsToTheListWithItsFilter_CloseAsksThenSavesListAndSettings()
        {
            // Before setup the toolbar shows only the ICQ, settings and close buttons.
            gsForm f = app.Form;
            string shown = string.Empty;
            foreach (fenlerenToolbarButton b in f.toolBar.Items)
                if (b.Visible)
                    shown += b.FunctionName + " ";
            Assert.Equal("ICQ INTF_SETTINGS INTF_CLOSEWIN ", shown);
            Assert.Equal("Contacts", f.tabControl.GetItem(0).Text);
            string tree = string.Empty;
            // Group rows use Text and contact rows FullText, so the saved groups and all three
            // contacts show in file order.
            for (int i = 0; i < f.treeView.Nodes.Count; i++)
                tree += (f.treeView.Nodes[i].IsGroup ? f.treeView.Nodes[i].Text : f.treeView.Nodes[i].FullText) + "|";
            Assert.Equal("<b>Friends</b> (0/2)|*IMG0,1 Bob|*IMG0,1 Dave|<b>Work</b> (0/1)|*IMG0,1 Carol|", tree);

            Assert.False(f.tabControl.Visible);
            Assert.Equal("Tap here to set up", app.Field("status_string"));
            TapSplashText();
            Assert.Equal("Settings", Status);
            // The ICQ page is picked before its rows are edited. OK returns to the splash.
            app.Ui(delegate { Settings.cbSettings.Text = "ICQ"; });
            Edit("icq_uin", "100001");
            Edit("icq_password", "secret");
            app.Press("INTF_OK");
            Assert.Equal("SplashScreen", Status);
            // A fresh parser made through its non-public constructor reads what OK stored, so the
            // next start is no longer a first run.
            ConfigParser next = (ConfigParser)Activator.CreateInstance(typeof(ConfigParser), true);
            Assert.False(next.isFirstRun);
            Assert.Equal("100001", next["icq_uin"]);

            string cdb = cfg.settings_apppath + "contacts.cdb";
            // The file is deleted first, so its return within the 20000 ms wait shows the list was
            // saved after the connection.
            File.Delete(cdb);
            TapSplashText();
            Assert.True(app.WaitFor(() => f.tabControl.Visible && File.Exists(cdb), 20000));
            Assert.Equal("Normal", Status);
            TextBox filter = (TextBox)app.Field("FilterTextBox");
            // The filter box sits over the tree's upper right area. "bo" with Return hides Dave
            // and leaves Bob.
            app.Ui(delegate
            {
                Assert.Equal(f.tabControl[0].ClientSize, f.treeView.Size);
                Assert.True(filter.Visible && filter.Bottom < f.treeView.Height && filter.Left > f.treeView.Width / 3);
                filter.Text = "bo";
            });
            Key(filter, Keys.Return);
            Assert.False(Iface(Global.Contacts.Find("ICQ\\300003")).node.Visible);

            // Deleted again, so the later read proves the list is written on exit.
            File.Delete(cdb);
            dalreNorProtocolPlugin icq = (dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
            // No keeps the window open and ICQ connected. After picking Invisible to all, Yes
            // disposes the form, disconnects and stores the privacy status, read back by a fresh
            // parser.
            Answered("No", delegate { app.Press("INTF_CLOSEWIN"); });
            Assert.True(f.Visible);
            Assert.True(icq.Connected());
            app.Ui(delegate { App.Item(app.Button("ICQ").DropDownMenu, "Invisible to all").PerformClick(); });
            Answered("Yes", delegate { app.Press("INTF_CLOSEWIN"); });
            Assert.True(f.IsDisposed);
            Assert.False(icq.Connected());
            Assert.Contains("C\t300003\tDave", File.ReadAllText(cdb));
            Assert.Equal("2", ((ConfigParser)Activator.CreateInstance(typeof(ConfigParser), true))["icq_privacy_status"]);
        }
    }
}
