/*
 * Exercises the messenger's plugins the way the main form joins them: each test creates a plugin,
 * calls Start, raises events through Global.NotifyQueue and checks what follows on disk, in the
 * contact list, on the vibrator LED, in a native idle-timer counter, on a test protocol or in a
 * chat input box. The constructor swaps Global.MainToolBar for a fresh toolbar with one
 * "INTF_INFO" button whose drop-down menu the plugins fill, and tests click entries there by their
 * language text. Dispose puts back the toolbar and main form. Each test saves the config keys it
 * changes and restores them, and stops its plugins, in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Plugins.AntiSpam;
using dalreNor.Plugins.Dialer;
using dalreNor.Plugins.History;
using dalreNor.Plugins.KeepAlive;
using dalreNor.Plugins.SelectSmileys;
using dalreNor.Plugins.Vibrate;
using Xunit;

namespace callaNix.Tests
{
    /// <summary>
    /// The plugins joined as gsForm joins them (new, Start), driven through Global.NotifyQueue.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Used by Vibrating to read back the vibrator LED's state.
        /// </summary>
        [DllImport("coredll.dll")]
        static extern bool NLedGetDeviceInfo(uint id, int[] info);

        /// <summary>
        /// Used by the keep-alive test to reach the counter "idle_timer_resets", which
        /// libcoredll.so in the application folder exports, and read it directly.
        /// </summary>
        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")]
        static extern IntPtr dlsym(IntPtr handle, string name);

        /// <summary>
        /// Main form whose current contact is a plain field, so the smiley test can pick the chat
        /// the picker serves.
        /// </summary>
        class ChatForm : fenlerenMainForm
        {
            public ContactItem ci;
            public override ContactItem CurrentContact { get { return ci; } }
        }

        /// <summary>
        /// Protocol that always reports itself not connected; Connect only signals the event, so
        /// the dialer test can wait for the reconnect. Its ID "TESTP" must match the key in
        /// InstalledProtocols and the protocol named in the network error.
        /// </summary>
        class TestProtocol : dalreNorProtocolPlugin
        {
            public ManualResetEvent connected = new ManualResetEvent(false);
            public void Connect() { connected.Set(); }
            public bool Connected() { return false; }
            public string GetProtocolID() { return "TESTP"; }
            public void RequestInfo(ContactItem ci) { }
            public void RequestAuth(ContactItem ci, string reason) { }
            public void SendAuthReply(ContactItem ci, string reason, bool grant) { }
            public void SaveContact(ContactItem ci) { }
            public void RemoveContact(ContactItem ci) { }
        }

        /// <summary>
        /// Field initializers run before the constructor body replaces the toolbar, so these hold
        /// the globals as they were, for Dispose to restore.
        /// </summary>
        fenlerenToolbar oldbar = Global.MainToolBar;
        fenlerenMainForm oldform = Global.MainForm;
        /// <summary>
        /// Plugins add their entries to this button's drop-down menu; the tests find them there by
        /// text.
        /// </summary>
        fenlerenToolbarButton info = new fenlerenToolbarButton();

        public PluginTests()
        {
            // xUnit builds a new instance for every test, so each test starts with its own toolbar
            // holding only the info button.
            Global.MainToolBar = new fenlerenToolbar(fenlerenToolbarType.Standart, new Form(), new ImageList(), null);
            info.FunctionName = "INTF_INFO";
            info.DropDownMenu = new ContextMenu();
            Global.MainToolBar.Add(info, 0);
        }

        public void Dispose()
        {
            Global.MainToolBar = oldbar;
            Global.MainForm = oldform;
        }

        static ContactItem Contact(string id)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            return ci;
        }

        /// <summary>
        /// Sender and recipient are both the contact, so plugins that look at either side see the
        /// same contact.
        /// </summary>
        static dalreNorMessage Incoming(ContactItem from, string text)
        {
            dalreNorMessage m = new dalreNorMessage();
            m.direction = dalreNorMessageDirection.Incoming;
            m.frommsg = m.tomsg = from;
            m.msgtext = text;
            return m;
        }

        /// <summary>
        /// The vibrator (LED 1) is on: its NLED settings read back.
        /// </summary>
        static bool Vibrating()
        {
            // Element 0 names the LED to ask about (1 for the vibrator); after the call, element 1
            // reads 1 while it is on.
            int[] led = new int[7];
            led[0] = 1;
            NLedGetDeviceInfo(2, led);
            return led[1] == 1;
        }

        /// <summary>
        /// In both encodings: messages both ways are logged and read back; delete all.
        /// </summary>
        [Theory]
        [InlineData("False")]
        [InlineData("True")]
        public void HistoryLogsReadsBackAndDeletesAll(string utf8)
        {
            // Kept to restore in finally; the theory runs once with the plain and once with the
            // UTF-8 history format.
            string old = ConfigParser.Instance["history_utf8history"];
            ConfigParser.Instance["history_utf8history"] = utf8;
            string dir = ConfigParser.Instance.GetAbsolutePath(ConfigParser.Instance.settings_HistoryPath);
            // Removing both the log and its index first means the counts below start from zero.
            File.Delete(dir + "h1.txt");
            File.Delete(dir + "h1.idx");
            HistoryPlugin hp = new HistoryPlugin();
            try
            {
                hp.Start();
                ContactItem ci = Contact("h1");
                Global.NotifyQueue.onIncomingMessage(Incoming(ci, "привет"));
                dalreNorMessage m = new dalreNorMessage();
                m.direction = dalreNorMessageDirection.Outgoing;
                m.tomsg = ci;
                m.msgtext = "hi back";
                Global.NotifyQueue.onSendingMessage(m);

                // Reads the log apart from the plugin: each entry ends with '<' plus the text for
                // incoming and '>' plus the text for outgoing, and the Cyrillic text shows the
                // encoding round-trips.
                History h = new History("h1");
                Assert.Equal(2, h.Count);
                Assert.EndsWith("<привет", h[0]);
                Assert.EndsWith(">hi back", h[1]);
                // Closed so that delete-all can remove the files this reader has open.
                h.CloseHistory();

                // Clicked from the info menu inside an App.Answer("Yes") scope; afterwards neither
                // file may remain and a new History must be empty.
                using (App.Answer("Yes"))
                    App.Item(info.DropDownMenu, ConfigParser.Instance.GetLangValue("[plug.hist]delete_all")).PerformClick();
                Assert.False(File.Exists(dir + "h1.txt") || File.Exists(dir + "h1.idx"));
                Assert.Equal(0, new History("h1").Count);

                // A device that gets no history menu still applies the settings.
                Global.RunningDevice = "MSP";
                HistoryPlugin msp = new HistoryPlugin();
                msp.Start();
                using (App.Answer("OK"))
                    msp.ReadConfig();
                msp.Stop();
            }
            finally
            {
                // Runs even if an assertion failed, so the next test meets the "PPC" device and
                // the old setting.
                hp.Stop();
                Global.RunningDevice = "PPC";
                ConfigParser.Instance["history_utf8history"] = old;
            }
        }

        /// <summary>
        /// The exit rule too: a contact that never answered is removed by Stop.
        /// </summary>
        [Fact]
        public void AntiSpamHoldsTheFirstMessageUntilAnswered()
        {
            string old = ConfigParser.Instance["plug_antispam_enable"];
            ConfigParser.Instance["plug_antispam_enable"] = "True";
            // Three auto-added contacts: one answers correctly, one answers wrong, one never
            // answers.
            ContactItem good = Contact("as1"), bad = Contact("as2"), mute = Contact("as3");
            int asked = 0;
            string shown = null;
            // Kept in variables so the same delegates can be unsubscribed in finally.
            dalreNorEvent onSent = delegate(object e) { asked++; };
            dalreNorEvent onShown = delegate(object e) { shown = ((dalreNorMessage)e).msgtext; };
            Global.NotifyQueue.OnOutgoingMessage += onSent;
            Global.NotifyQueue.OnReceiveMessage += onShown;
            AntiSpamPlugin asp = new AntiSpamPlugin();
            try
            {
                asp.Start();
                foreach (ContactItem ci in new ContactItem[] { good, bad, mute })
                {
                    ci.options["AutoAdded"] = "True";
                    Global.Contacts.Add(ci);
                    dalreNorMessage first = Incoming(ci, "buy now");
                    Global.NotifyQueue.onIncomingMessage(first);
                    // The first message from each contact is dropped, and exactly one outgoing
                    // message goes to each of the three.
                    Assert.True(first.DropMessage);
                }
                Assert.Null(shown);
                Assert.Equal(3, asked);

                // The right answer releases the held "buy now" to OnReceiveMessage; a wrong answer
                // removes the contact at once.
                Global.NotifyQueue.onIncomingMessage(Incoming(good, "ok, antispam"));
                Assert.Equal("buy now", shown);
                Global.NotifyQueue.onIncomingMessage(Incoming(bad, "no"));
                Assert.False(Global.Contacts.Items.Contains(bad));
            }
            finally
            {
                asp.Stop();
                Global.NotifyQueue.OnOutgoingMessage -= onSent;
                Global.NotifyQueue.OnReceiveMessage -= onShown;
                ConfigParser.Instance["plug_antispam_enable"] = old;
            }
            // Checked after Stop: the silent contact is gone, the answering one stays and is
            // removed here by hand.
            Assert.False(Global.Contacts.Items.Contains(mute));
            Assert.True(Global.Contacts.Items.Contains(good));
            Global.Contacts.Remove(good);
        }

        /// <summary>
        /// An incoming message plays the pattern on the vibrator without holding up dispatch.
        /// </summary>
        [Fact]
        public void IncomingMessageVibratesInTheBackground()
        {
            VibratePlugin vp = new VibratePlugin();
            try
            {
                vp.Start();
                // Dispatch must return within 500 ms, then the LED must go on and later off again,
                // so the pattern plays and ends on its own.
                DateTime start = DateTime.Now;
                Global.NotifyQueue.onIncomingMessage(Incoming(Contact("v1"), "buzz"));
                Assert.True((DateTime.Now - start).TotalMilliseconds < 500);
                Assert.True(App.Until(Vibrating));
                Assert.True(App.Until(() => !Vibrating()));
            }
            finally
            {
                vp.Stop();
            }
        }

        /// <summary>
        /// While enabled the idle timer is reset.
        /// </summary>
        [Fact]
        public void KeepAliveResetsTheIdleTimerWhileEnabled()
        {
            string old = ConfigParser.Instance["plug_keepalive_enable"];
            ConfigParser.Instance["plug_keepalive_enable"] = "True";
            // The counter is read straight from native memory; before is the baseline for the
            // single reset the plugin should add.
            IntPtr resets = dlsym(dlopen(ConfigParser.Instance.settings_apppath + "libcoredll.so", 2), "idle_timer_resets");
            int before = Marshal.ReadInt32(resets);
            KeepAlivePlugin kp = new KeepAlivePlugin();
            try
            {
                kp.Start();
                Assert.True(App.Until(() => Marshal.ReadInt32(resets) > before));
                // One timer, whose first tick comes at once and the next after 10 s.
                Thread.Sleep(500);
                Assert.Equal(before + 1, Marshal.ReadInt32(resets));
            }
            finally
            {
                kp.Stop();
                ConfigParser.Instance["plug_keepalive_enable"] = old;
            }
        }

        /// <summary>
        /// A network error dials the default or the chosen connection; the protocol reconnects.
        /// </summary>
        [Fact]
        public void NetworkErrorDialsAndReconnectsTheProtocol()
        {
            string old = ConfigParser.Instance["dialer_connection"];
            string loopback = null;
            // A loopback interface's name serves as a connection known to exist; if several match,
            // the last one wins.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    loopback = ni.Name;
            // First pass with an empty setting (the default connection), second with a named one.
            foreach (string connection in new string[] { "", loopback })
            {
                ConfigParser.Instance["dialer_connection"] = connection;
                TestProtocol tp = new TestProtocol();
                Global.InstalledProtocols["TESTP"] = tp;
                DialerPlugin dp = new DialerPlugin();
                try
                {
                    dp.Start();
                    // The config row string must carry the combobox control type followed by the
                    // stored connection between '|' separators.
                    Assert.Contains("|" + (int)fenlerenViewControlTypes.Combobox + "|" + connection + "|", dp.StartConfig(null).value[0]);
                    dalreNorNetworkErrorMessage err = new dalreNorNetworkErrorMessage();
                    err.status = dalreNorNetworkStatus.NetworkError;
                    err.protocol = "TESTP";
                    Global.NotifyQueue.onNetworkError(err);
                    // Waits up to 5 s, as dialing and reconnecting may run off this thread.
                    Assert.True(tp.connected.WaitOne(5000));
                }
                finally
                {
                    dp.Stop();
                    // Removed so the next pass registers a fresh protocol with an unset event.
                    Global.InstalledProtocols.Remove("TESTP");
                    ConfigParser.Instance["dialer_connection"] = old;
                }
            }
        }

        /// <summary>
        /// The info menu entry opens the picker for the current chat; a tap puts the code in.
        /// </summary>
        [Fact]
        public void SmileyPickerPutsTheCodeIntoTheInputBox()
        {
            // The picker writes into the GSTextBox kept in the contact's "interface" entry.
            ChatForm main = new ChatForm();
            main.ci = Contact("s1");
            ContactIFace cf = new ContactIFace();
            cf.stb = new GSTextBox();
            main.ci["interface"] = cf;
            Global.MainForm = main;
            new SelectSmileysPlugin().Start();
            App.Item(info.DropDownMenu, ConfigParser.Instance.GetLangValue("Smileys")).PerformClick();
            SmilesForm sf = null;
            // The menu click opens a SmilesForm, found here among the open forms.
            foreach (Form f in Application.OpenForms)
                if (f is SmilesForm)
                    sf = (SmilesForm)f;
            try
            {
                // In the smiley setting each code sits just before its image number, with '_' for
                // a space: "a_b 0" gives code "a b" for image 0.
                string[] defs = ConfigParser.Instance.settings_smileys.Split(' ');
                string code = defs[Array.IndexOf(defs, "0") - 1].Replace('_', ' ');
                // Cells are as tall as the smiley strip, so x = 3 + cell/2, y = 1 falls inside the
                // first cell.
                int cell = ConfigParser.Instance.smileys.Height;
                App.Tap(sf, 3 + cell / 2, 1);
                // The code is put in with a space on each side.
                Assert.Equal(" " + code + " ", cf.stb.Text);

                // One row high for five columns of the ten smileys: a column gives way to the
                // scroll bar, whose last position shows the last smiley in the second column.
                sf.Close();
                main.ClientSize = new Size(105, 30);
                App.Item(info.DropDownMenu, ConfigParser.Instance.GetLangValue("Smileys")).PerformClick();
                foreach (Form f in Application.OpenForms)
                    if (f is SmilesForm)
                        sf = (SmilesForm)f;
                // The private scroll bar is moved to its end to show the last row.
                ScrollBar bar = (ScrollBar)typeof(SmilesForm).GetField("vScrollBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sf);
                bar.Value = bar.Maximum;
                cf.stb.Text = string.Empty;
                App.Tap(sf, 35, 1);
                Assert.Equal(" " + defs[Array.IndexOf(defs, "9") - 1].Replace('_', ' ') + " ", cf.stb.Text);
            }
            finally
            {
                // Closes the second picker; the main form is disposed and Dispose puts the old one
                // back.
                sf.Close();
                main.Dispose();
            }
        }

        /// <summary>
        /// LoadPlugins starts a plugin from the Plugins folder and raises OnAfterInitPlugins.
        /// </summary>
        [Fact]
        public void LoadPluginsStartsAPluginFromThePluginsFolder()
        {
            string app = ConfigParser.Instance.settings_apppath;
            string key = "dalreNor.Plugins.Vibrate.VibratePlugin";
            // Any VibratePlugin already registered is held aside and removed, so LoadPlugins must
            // load it again from the copied DLL.
            object registered = Global.Plugins._plugins[key];
            Global.Plugins._plugins.Remove(key);
            Directory.CreateDirectory(app + "Plugins");
            File.Copy(app + "dalreNor.Plugins.Vibrate.dll", app + "Plugins/dalreNor.Plugins.Vibrate.dll");
            bool inited = false;
            dalreNorEvent onInit = delegate(object e) { inited = true; };
            Global.NotifyQueue.OnAfterInitPlugins += onInit;
            try
            {
                Global.Plugins.LoadPlugins();
                // The flag is read right after LoadPlugins returns, so OnAfterInitPlugins has to
                // be raised during the call.
                Assert.True(inited);
                Global.NotifyQueue.onIncomingMessage(Incoming(Contact("p1"), "buzz"));
                Assert.True(App.Until(Vibrating));
            }
            finally
            {
                // Stops the loaded plugin, brings back the earlier registration if there was one
                // and deletes the folder with its contents.
                if (Global.Plugins._plugins[key] != null)
                    ((dalreNorPlugin)Global.Plugins._plugins[key]).Stop();
                Global.Plugins._plugins.Remove(key);
                if (registered != null)
                    Global.Plugins._plugins[key] = registered;
                Global.NotifyQueue.OnAfterInitPlugins -= onInit;
                Directory.Delete(app + "Plugins", true);
            }
        }
    }
}
