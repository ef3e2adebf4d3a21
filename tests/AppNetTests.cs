using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Plugins.Icq;
using IcqServer;
using Microsoft.WindowsCE.Forms;
using Xunit;
using Status = dalreNor.Core.dalreNorProtocolStatus;

namespace callaNix.Tests
{
    /// <summary>
    /// The network jobs through gsForm and IcqPlugin as the program joins them; the server list of
    /// 100001 holds group "Friends" with 100002, and a second user is a Peer.
    /// </summary>
    public abstract class AppNetBase
    {
        protected const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        protected App app;
        protected IcqPlugin icq;

        protected AppNetBase(App app)
        {
            this.app = app;
            // The ICQ plugin the program loaded at start; tests ask it for Connected and make it
            // reread changed settings with ReadConfig.
            icq = (IcqPlugin)Global.InstalledProtocols["ICQ"];
            // Each test gets a new instance but the fixture and its server outlive it, so the
            // Count check seeds 100001's server list only once: group "Friends" as type 1 with gid
            // 1, and 100002 as an item of the default type in gid 1 with iid 1.
            lock (app.Server.sync)
                if (app.Server.accounts["100001"].items.Count == 0)
                {
                    app.Server.accounts["100001"].items.Add(new SsiItem { name = Encoding.UTF8.GetBytes("Friends"), gid = 1, type = 1, tlvs = new byte[0] });
                    app.Server.accounts["100001"].items.Add(new SsiItem { name = Encoding.UTF8.GetBytes("100002"), gid = 1, iid = 1, tlvs = new byte[0] });
                }
        }

        /// <summary>
        /// Finds an item of 100001's server list by name and type (1 for a group, 0 for a contact,
        /// as seeded above), or null; it runs on the test thread, so callers poll it with App.Until
        /// rather than app.WaitFor.
        /// </summary>
        protected SsiItem OnServer(string name, int type)
        {
            lock (app.Server.sync)
                return app.Server.accounts["100001"].items.Find(x => x.type == type && x.Name == name);
        }

        /// <summary>
        /// Contacts are keyed as protocol, backslash, UIN, e.g. ICQ\100002.
        /// </summary>
        protected static ContactItem Contact(string uin)
        {
            return Global.Contacts.Find("ICQ\\" + uin);
        }

        protected static ContactIFace Face(ContactItem ci)
        {
            // The program's per-contact interface object, stored under "interface"; it is null
            // until the program builds one, so waits test for it before touching its node, group
            // or tab.
            return ci == null ? null : (ContactIFace)ci["interface"];
        }

        /// <summary>A pick in the drop-down menu of a toolbar button (the tree's menu when null).</summary>
        protected void Pick(string button, string text)
        {
            // App.Item also searches submenus, so the first item with that text anywhere in the
            // menu is clicked; a missing item ends in a NullReferenceException.
            app.Ui(delegate { App.Item(button == null ? app.Form.clMenu : app.Button(button).DropDownMenu, text).PerformClick(); });
        }

        /// <summary>The texts in the contact's message log, one a line.</summary>
        protected string Log(ContactItem ci)
        {
            string s = "";
            app.Ui(delegate
            {
                // Reads the chat log view's private items list rather than what is drawn; a stored
                // message gives its msgtext and any other item its Text, so a log holding m2 and
                // m3 reads "m2\nm3\n".
                fenlerenView v = (fenlerenView)Face(ci).dialog.messagelog.getControl();
                fenlerenViewItemCollection items = (fenlerenViewItemCollection)typeof(fenlerenView).GetField("items", Hidden).GetValue(v);
                for (int i = 0; i < items.Count; i++)
                    s += (items[i].Value is dalreNorMessage ? ((dalreNorMessage)items[i].Value).msgtext : items[i].Text) + "\n";
            });
            return s;
        }

        protected void Online()
        {
            // Picks Online only when disconnected, so any test can call this whatever state the
            // previous one left.
            if (!icq.Connected())
                Pick("ICQ", "Online");
            // Being connected is not enough; the wait also needs 100002's node placed under a
            // group node in the tree.
            Assert.True(app.WaitFor(() => icq.Connected() && Face(Contact("100002")) != null && Face(Contact("100002")).group != null));
        }

        /// <summary>A tap on the node of ci in the contact list.</summary>
        protected void Select(ContactItem ci)
        {
            app.Ui(delegate
            {
                // Tab 0 holds the contact tree; the clMenu picks that follow act on the node
                // selected here.
                Tabs.SelectedIndex = 0;
                app.Form.treeView.SelectedNode = Face(ci).node;
            });
        }

        /// <summary>The chat of ci through "Send message" on its node.</summary>
        protected ContactIFace Chat(ContactItem ci)
        {
            Select(ci);
            Pick(null, "Send message");
            return Face(ci);
        }

        protected void CloseChat(ContactItem ci)
        {
            // Nothing to close when the contact has no interface or no open tab.
            if (Face(ci) == null || Face(ci).tb == null)
                return;
            app.Ui(delegate
            {
                // The chat tab is selected first so that INTF_CLOSEWIN, which Press requires to be
                // visible, closes this chat.
                Tabs.Selected = Face(ci).tb;
                Face(ci).stb.Text = "";
            });
            app.Press("INTF_CLOSEWIN");
        }

        protected void Enter(ContactIFace f, string text)
        {
            app.Ui(delegate { f.stb.Text = text; });
            // The program's own KeyPress handler, given a carriage return as the Enter key sends
            // it.
            app.Call("sendTextBox_KeyPress", f.stb, new KeyPressEventArgs('\r'));
        }

        /// <summary>The window system raises the form's event (OnActivated, OnDeactivate).</summary>
        protected void Raise(string on)
        {
            // OnActivated and OnDeactivate are protected members of Form, hence reflection; the
            // program reacts as if the window gained or lost focus.
            app.Ui(delegate { typeof(Form).GetMethod(on, Hidden).Invoke(app.Form, new object[] { EventArgs.Empty }); });
        }

        /// <summary>The texts of the row the tree draws for the node.</summary>
        protected static string Drawn(fenlerenViewTreeNode node)
        {
            string s = string.Empty;
            // A row is a list of blocks, and icons appear as "*IMG" text with two numbers, so
            // joining the texts lets tests look for labels and icons alike.
            for (int i = 0; i < node.blocks.Count; i++)
                s += node.blocks[i].Text;
            return s;
        }

        protected fenlerenTab Tabs
        {
            get { return app.Form.tabControl; }
        }

        protected static int Icon(Status status)
        {
            // The toolbar image index for an ICQ status, compared with the ICQ button's
            // ImageIndex.
            return Global.GetStatusImageIndex("ICQ", "ICQ", status);
        }
    }

    public class AppNetTests : AppNetBase, IClassFixture<App>
    {
        public AppNetTests(App app) : base(app)
        {
        }

        [Fact]
        public void StatusMenuLogsIn_ServerListBecomesTheTree_ContactsGoOnlineAndOffline()
        {
            fenlerenToolbarButton btn = app.Button("ICQ");
            // Going Offline first means the login below starts from a known state even when an
            // earlier test left the program online.
            Pick("ICQ", "Offline");
            Assert.True(app.WaitFor(() => !icq.Connected() && btn.ImageIndex == Icon(Status.Offline)));
            Online();
            ContactItem bob = Contact("100002");
            app.Ui(delegate
            {
                Assert.Equal(Icon(Status.Online), btn.ImageIndex);
                Assert.Matches(@"^[1-9]\d*/\d\d+$", Tabs.GetItem(0).Text);
                // With only bob, who is offline, in the group, the count reads 0 of 1.
                Assert.Equal("<b>Friends</b> (0/1)", Face(bob).group.Text);
                Assert.Equal(bob.ImageIndex, Face(bob).node.ImageIndex);
            });
            app.Ui(delegate { Tabs.SelectedIndex = 0; });
            // An icon block names its image as index % 16 and index / 16, and the online icon is
            // expected one index after bob's offline one: an offline index of 20 gives "*IMG4,1"
            // and an online one of 21 gives "*IMG5,1".
            string online = "*IMG" + (bob.ImageIndex + 1) % 16 + "," + (bob.ImageIndex + 1) / 16, offline = "*IMG" + bob.ImageIndex % 16 + "," + bob.ImageIndex / 16;
            // Disposing the peer logs 100002 off, which must bring the row back to the offline
            // icon and the count back to 0/1.
            using (new Peer(app, "100002", "secret2"))
                Assert.True(app.WaitFor(() => Drawn(Face(bob).node).Contains(online) && Drawn(Face(bob).group).Contains("(1/1)")));
            Assert.True(app.WaitFor(() => Drawn(Face(bob).node).Contains(offline) && Drawn(Face(bob).group).Contains("(0/1)")));
        }

        [Fact]
        public void DoubleClickEnterOrSendMessageOpenTheChatWithTheLastMessagesOfHistory()
        {
            Online();
            ContactItem bob = Contact("100002");
            CloseChat(bob);
            // The history plugin replays the last history_loadlastmsgcount messages into a newly
            // opened chat, so with 2 only m2 and m3 of the three sent below come back.
            dalreNorConfigControlPlugin history = (dalreNorConfigControlPlugin)Global.Plugins._plugins["dalreNor.Plugins.History.HistoryPlugin"];
            ConfigParser.Instance["history_loadlastmsgcount"] = "2";
            history.ReadConfig();
            try
            {
                app.Ui(delegate
                {
                    Tabs.SelectedIndex = 0;
                    // A double tap on the node opens the chat and selects its tab, which holds the
                    // text box, the log and a Send button.
                    App.Tap(app.Form.treeView, Face(bob).node, 2);
                    Assert.Same(Face(bob).tb, Tabs.Selected);
                    Control.ControlCollection page = Face(bob).tb.tabsheet.Controls;
                    Assert.True(page.Contains(Face(bob).stb) && page.Contains(Face(bob).dialog.messagelog.getControl()));
                    Assert.Contains(page.Cast<Control>(), c => c is Button && c.Text == "Send");
                });
                // No one is logged in as 100002 here; the check below needs these texts only in
                // history.
                foreach (string m in new[] { "m1", "m2", "m3" })
                    Enter(Face(bob), m);
                CloseChat(bob);

                app.Ui(delegate { Tabs.SelectedIndex = 0; });
                // Enter on the tree reopens the closed chat, and its fresh log is filled from
                // history alone.
                app.Call("treeView_KeyUp", app.Form.treeView, new KeyEventArgs(Keys.Return));
                Assert.Equal("m2\nm3\n", Log(bob));
                // Counting the tabs before "Send message" shows that an open chat is reused: same
                // interface, no extra tab, its tab selected.
                int tabs = 0;
                app.Ui(delegate { tabs = Tabs.ItemsCount(); });
                Assert.Same(Face(bob), Chat(bob));
                app.Ui(delegate
                {
                    Assert.Equal(tabs, Tabs.ItemsCount());
                    Assert.Same(Face(bob).tb, Tabs.Selected);
                });
            }
            finally
            {
                // Sets the count to 10 and reloads the plugin, so later chats replay up to ten
                // messages.
                ConfigParser.Instance["history_loadlastmsgcount"] = "10";
                history.ReadConfig();
            }
        }

        [Fact]
        public void EnterOrTheSendButtonSendsThroughTheServer_EmptyTextIsNotSent()
        {
            Online();
            ContactItem bob = Contact("100002");
            using (Peer peer = new Peer(app, "100002", "secret2"))
            {
                ContactIFace f = Chat(bob);
                app.Ui(delegate { app.Form.iPanel.Enabled = true; });
                string before = Log(bob);
                // Message("") matches whatever bob receives first, so getting "hello Bob" first
                // proves the text made only of a line break was not sent.
                Enter(f, "\r\n");
                Enter(f, "hello Bob");
                Assert.Equal("hello Bob", peer.Message("").msgtext);
                // The Send button clears the box in both cases, but bob's next message being
                // "second" proves the empty text was not sent.
                foreach (string text in new[] { "", "second" })
                    app.Ui(delegate
                    {
                        f.stb.Text = text;
                        f.stb.Parent.Controls.OfType<Button>().First().PerformClick();
                        Assert.Equal("", f.stb.Text);
                    });
                Assert.Equal("second", peer.Message("").msgtext);
                // The log gains exactly the two sent texts, one line each, after whatever history
                // had put there.
                Assert.Equal(before + "hello Bob\nsecond\n", Log(bob));
            }
        }

        [Fact]
        public void ReceivedTextOpensAFlashingTab_ABalloonWhileInactiveAndItsReplyOpensTheChat()
        {
            Online();
            ContactItem bob = Contact("100002");
            CloseChat(bob);
            // With the contact tree shown and the window active, an incoming message must open a
            // tab without switching to it and without a balloon.
            app.Ui(delegate { Tabs.SelectedIndex = 0; });
            int balloons = Notification.Shown.Count;
            using (Peer peer = new Peer(app, "100002", "secret2"))
            {
                peer.ic.SendMessage("100001", "hi Alice", false);
                Assert.True(app.WaitFor(() => Face(bob).tb != null && Log(bob).Contains("hi Alice")));
                app.Ui(delegate
                {
                    Assert.NotSame(Face(bob).tb, Tabs.Selected);
                    Assert.True(Face(bob).tb.Flashed);
                    // The program marks the contact Unread in nsave; it flips to False once the
                    // chat is brought forward below.
                    Assert.Equal("True", bob.nsave["Unread"]);
                });
                Assert.Equal(balloons, Notification.Shown.Count);
                // Bob's status change shows on his chat tab's icon; the test expects index 46
                // after Away.
                peer.ic.SendStatus(Status.Away);
                Assert.True(app.WaitFor(() => Face(bob).tb.ImageIndex == 46));

                Raise("OnDeactivate");
                try
                {
                    peer.ic.SendMessage("100001", "are you there?", false);
                    Assert.True(app.WaitFor(() => Notification.Shown.Count > balloons));
                    Notification n = (Notification)Notification.Shown[Notification.Shown.Count - 1];
                    Assert.Contains("are you there?", n.Text);
                    app.Ui(delegate
                    {
                        // Respond with the href taken from the balloon's HTML does what a tap on
                        // that link does: the chat tab comes forward, Unread clears and the
                        // balloon leaves Shown.
                        n.Respond(Regex.Match(n.Text, "href=\"([^\"]*)\"").Groups[1].Value);
                        Assert.Same(Face(bob).tb, Tabs.Selected);
                        Assert.Equal("False", bob.nsave["Unread"]);
                    });
                    Assert.DoesNotContain(n, Notification.Shown.Cast<Notification>());
                }
                finally
                {
                    // Makes the form active again so that later tests in this fixture get no
                    // balloons.
                    Raise("OnActivated");
                }
            }
        }

        [Fact]
        public void RequestInfoShowsTheDetailsInTheLog_ANumericNameTakesTheNickname()
        {
            Online();
            ContactItem bob = Contact("100002");
            CloseChat(bob);
            // A purely numeric display name is what lets the info reply replace it with the
            // nickname.
            bob.DisplayName = "100002";
            Select(bob);
            Pick(null, "Request info");
            // The details arrive in bob's chat log as one field per \r\n-separated line, opening
            // his tab if needed.
            Assert.True(app.WaitFor(() => Face(bob).tb != null && Log(bob).Contains("uin=100002\r\nnick:Bob\r\nfirst:Bob\r\ncellular:555-0102")));
            Assert.Equal("Bob", bob.DisplayName);
            Assert.Equal("Bob", Face(bob).node.Text);

            app.Ui(delegate
            {
                // With a non-numeric name, a second request through the chat tab's INTF_INFO
                // button leaves the name as it is.
                bob.DisplayName = "Bobby";
                Tabs.Selected = Face(bob).tb;
            });
            app.Press("INTF_INFO");
            Assert.True(app.WaitFor(() => Regex.Matches(Log(bob), "nick:Bob").Count == 2));
            Assert.Equal("Bobby", bob.DisplayName);
        }

        [Fact]
        public void InfoMenuGrantsDeniesAndRequestsAuthorization_AndMarksPermanent()
        {
            Online();
            // 100003 is the account with auth_required; the Peer constructor lists alice locally
            // and logs carol in.
            using (Peer carol = new Peer(app, "100003", "secret3"))
            {
                carol.ic.SendAuthRequest(carol.alice, "may I?");
                // Alice's program adds the unknown sender by itself, marking it AutoAdded, and
                // opens its chat showing the request text.
                Assert.True(app.WaitFor(() => Face(Contact("100003")) != null && Face(Contact("100003")).tb != null));
                ContactItem ci = Contact("100003");
                Assert.Contains("Authorization request: may I?", Log(ci));
                Assert.Equal("True", ci.options["AutoAdded"]);
                app.Ui(delegate { Tabs.Selected = Face(ci).tb; });
                // Each pick sends the chat box's text as its reason, and carol receives it as
                // "Authorization", the word, a colon and the reason, e.g. "Authorization granted:
                // welcome".
                foreach (string[] step in new[] { new[] { "Grant authorization", "welcome", "granted" },
                    new[] { "Deny authorization", "not now", "denied" }, new[] { "Request authorization", "add me", "request" } })
                {
                    app.Ui(delegate { Face(ci).stb.Text = step[1]; });
                    Pick("INTF_INFO", step[0]);
                    Assert.Equal("Authorization " + step[2] + ": " + step[1], carol.Message(step[1]).msgtext);
                }
                // The box is empty once the picks have taken its text.
                app.Ui(delegate { Assert.Equal("", Face(ci).stb.Text); });
                Pick("INTF_INFO", "Add permanently");
                // Add permanently clears the AutoAdded mark to an empty string.
                Assert.Equal("", ci.options["AutoAdded"]);
            }
        }

        [Fact]
        public void SaveToServerAndDeleteFromServerReachTheServerList()
        {
            Online();
            ContactItem bob = Contact("100002");
            Select(bob);
            // Deleting removes 100002's contact item from the server list and clears the group id
            // the program keeps in ServerGrpID.
            Pick(null, "Delete from server");
            Assert.True(App.Until(() => OnServer("100002", 0) == null));
            Assert.True(app.WaitFor(() => bob.options["ServerGrpID"] == ""));
            // Saving puts the contact back under the existing Friends group, whose gid the program
            // then keeps as text in ServerGrpID.
            Pick(null, "Save to server");
            Assert.True(App.Until(() => OnServer("100002", 0) != null));
            Assert.Equal(OnServer("Friends", 1).gid, OnServer("100002", 0).gid);
            Assert.True(app.WaitFor(() => bob.options["ServerGrpID"] == OnServer("Friends", 1).gid.ToString()));
        }

        [Fact]
        public void OwnStatus_FivePrivacyLevels_ExtendedStatusWithItsMessage_AndAContactsText()
        {
            Online();
            string[] keys = { "icq_xstatus_title", "icq_xstatus_message", "icq_xstatus_value" };
            // The three extended status settings are saved here and put back in finally, because
            // the fixture's settings outlive the test.
            string[] old = Array.ConvertAll(keys, k => ConfigParser.Instance[k]);
            ConfigParser.Instance["icq_xstatus_title"] = "Cheers";
            try
            {
                using (Peer bob = new Peer(app, "100002", "secret2"))
                {
                    Pick("ICQ", "At work");
                    // Bob seeing 100001 as Working shows that the pick reached the server; the
                    // menu then checks the new status instead of Online.
                    bob.Status("100001", Status.Working);
                    app.Ui(delegate
                    {
                        Assert.True(App.Item(app.Button("ICQ").DropDownMenu, "At work").Checked);
                        Assert.False(App.Item(app.Button("ICQ").DropDownMenu, "Online").Checked);
                    });
                    Pick("ICQ", "Online");

                    MenuItem privacy = App.Item(app.Button("ICQ").DropDownMenu, "Privacy");
                    // Clicking privacy item i must set the account's Mode() on the server to i + 1
                    // and leave only item i checked, e.g. i = 4 gives mode 5; each check runs
                    // before i changes.
                    for (int i = 4; i >= 0; i--)
                    {
                        app.Ui(delegate { privacy.MenuItems[i].PerformClick(); });
                        Assert.True(App.Until(() => { lock (app.Server.sync) return app.Server.accounts["100001"].Mode() == i + 1; }));
                        Assert.Equal(new[] { i }, Enumerable.Range(0, 5).Where(k => privacy.MenuItems[k].Checked));
                    }

                    Pick("ICQ", "Extended status");
                    app.Ui(delegate
                    {
                        // Taps the picker block drawn as "*IMG4,4"; the combo box then names that
                        // choice, and the text box takes the message, brackets and all.
                        App.Tap(app.Form.cPanel.Controls.OfType<fenlerenView>().First(), "*IMG4,4");
                        Assert.Equal("Drinking beer", app.Form.GetSelectComboBox().Text);
                        app.Form.GetSelectTextBox().Text = "At <the> pub";
                    });
                    app.Press("INTF_OK");
                    // Bob's client keeps alice's new extended status in nsave under XStatus; the
                    // test expects "5" for this choice.
                    bob.Wait<ContactItem>(c => c == bob.alice && c.nsave["XStatus"] == "5");
                    // bob answers with the title and message alice's picker stored.
                    Chat(Contact("100002"));
                    Pick("INTF_INFO", "Request extended status text");
                    // The reply lands in 100002's log as the title and the message on separate
                    // lines, with the brackets as typed.
                    Assert.True(app.WaitFor(() => Log(Contact("100002")).Contains("Cheers\r\nAt <the> pub")));
                }
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                    ConfigParser.Instance[keys[i]] = old[i];
            }
        }

        [Fact]
        public void PrivacyListsTabShowsEachListAndAddsAndDeletesEntries()
        {
            Online();
            // The new tab is appended, so the tab count before opening it is its index.
            int tab = 0;
            app.Ui(delegate { tab = Tabs.ItemsCount(); });
            Pick("ICQ", "Privacy lists");
            Control page = null;
            app.Ui(delegate
            {
                Tabs.SelectedIndex = tab;
                page = Tabs.Selected.tabsheet;
            });
            ComboBox lists = page.Controls.OfType<ComboBox>().First();
            ListBox entries = page.Controls.OfType<ListBox>().First();
            // The server item type that combo box entries 0, 1 and 2 store, in that order.
            int[] types = { 2, 3, 0x0E };
            for (int i = 0; i < 3; i++)
            {
                app.Ui(delegate
                {
                    lists.SelectedIndex = i;
                    page.Controls.OfType<TextBox>().First().Text = "100003";
                    // The first button on the page adds the text box's UIN to the list chosen in
                    // the combo box.
                    page.Controls.OfType<Button>().First().PerformClick();
                });
                Assert.True(App.Until(() => OnServer("100003", types[i]) != null));
                // The predicate runs on the UI thread, so it may switch to another list and back,
                // which makes the page reload the chosen list until the server's entry shows.
                Assert.True(app.WaitFor(delegate
                {
                    lists.SelectedIndex = (i + 1) % 3;
                    lists.SelectedIndex = i;
                    return entries.Items.Count == 1 && entries.Items[0].ToString().StartsWith("100003");
                }));
                app.Ui(delegate
                {
                    entries.SelectedIndex = 0;
                    // The first context menu item deletes the selected entry; the list box empties
                    // at once and the server item goes afterwards.
                    entries.ContextMenu.MenuItems[0].PerformClick();
                    Assert.Empty(entries.Items);
                });
                Assert.True(App.Until(() => OnServer("100003", types[i]) == null));
            }
            // Closes the privacy lists tab, which is still the selected one.
            app.Press("INTF_CLOSEWIN");
        }

        /// <summary>The server drops the program's connection.</summary>
        void Drop()
        {
            // The server closing the session is what the program sees as a network error.
            lock (app.Server.sync)
                app.Server.online["100001"].Close();
        }

        [Fact]
        public void NetworkErrorShowsTheSplashOrKeepsTheList_TheDialerReconnects_AProtocolErrorIsShown()
        {
            Online();
            ConfigParser s = ConfigParser.Instance;
            // Auto reconnect is off, so the reconnect expected with the welcome screen on comes
            // from that screen and not from the plugin.
            s["icq_autoreconnect"] = "False";
            icq.ReadConfig();
            bool hidden = false;
            // Records whether the tabs were ever hidden, because the splash can come and go
            // between two polls.
            EventHandler seen = delegate { hidden |= !Tabs.Visible; };
            app.Ui(delegate { Tabs.VisibleChanged += seen; });
            try
            {
                s["interface_disablewelcomescreen"] = "False";
                Drop();
                // With the welcome screen enabled, the drop hides the tabs behind the splash, and
                // the program ends up connected again with the tabs back.
                Assert.True(app.WaitFor(() => hidden && icq.Connected() && Tabs.Visible));
                s["interface_disablewelcomescreen"] = "True";
                hidden = false;
                Drop();
                // With it disabled, the drop only turns the button Offline, and the tabs never
                // hide.
                Assert.True(app.WaitFor(() => app.Button("ICQ").ImageIndex == Icon(Status.Offline) && Tabs.Visible && !hidden));

                Pick("ICQ", "Offline");
                s["icq_password"] = "wrong";
                icq.ReadConfig();
                System.Windows.Forms.Timer ok = null;
                // The timer is made on the UI thread so that it ticks there; it clicks OK on the
                // error box and keeps that box's text in App.Shown.
                app.Ui(delegate { ok = App.Answer("OK"); });
                Pick("ICQ", "Online");
                Assert.True(app.WaitFor(() => App.Shown != null));
                app.Ui(delegate { ok.Dispose(); });
                // The server's rejection of the password is shown as this text, and the plugin
                // stays disconnected.
                Assert.Equal("Wrong password", App.Shown);
                Assert.False(icq.Connected());
            }
            finally
            {
                // Sets the values later tests rely on, then reloads them into the plugin.
                s["icq_password"] = "secret";
                s["icq_autoreconnect"] = "True";
                s["interface_disablewelcomescreen"] = "True";
                icq.ReadConfig();
                app.Ui(delegate { Tabs.VisibleChanged -= seen; });
            }
        }
    }

    /// <summary>The program started with icq_short_menu False.</summary>
    public class FullMenuApp : App, IDisposable
    {
        protected override void Prepare(ConfigParser s)
        {
            // Runs before gsForm is created, so the ICQ menu is built in its full form.
            s["icq_short_menu"] = "False";
        }

        /// <summary>
        /// Naming IDisposable again sends xUnit's Dispose call here; the inner Dispose() is App's
        /// public one, not a recursion, and icq_short_menu is set to True after App.Dispose has
        /// reloaded the shipped settings.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose();
            ConfigParser.Instance["icq_short_menu"] = "True";
        }
    }

    public class AppNetFullMenuTests : AppNetBase, IClassFixture<FullMenuApp>
    {
        public AppNetFullMenuTests(FullMenuApp app) : base(app)
        {
        }

        [Fact]
        public void TheFullMenuHoldsEveryStatusUnderStatus()
        {
            Menu menu = app.Button("ICQ").DropDownMenu;
            // The full menu has no "More statuses" entry; all 13 status items sit directly under
            // "Status".
            Assert.Null(App.Item(menu, "More statuses"));
            Assert.Equal(13, App.Item(menu, "Status").MenuItems.Count);
            Online();
            using (Peer bob = new Peer(app, "100002", "secret2"))
            {
                Pick("ICQ", "Eating");
                // A status picked from that submenu reaches the server, as bob sees it, and the
                // check moves from Online to it.
                bob.Status("100001", Status.Eating);
                app.Ui(delegate
                {
                    Assert.True(App.Item(menu, "Eating").Checked);
                    Assert.False(App.Item(menu, "Online").Checked);
                });
            }
        }
    }
}
