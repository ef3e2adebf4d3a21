using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.Interface;
using dalreNor.Plugins.Icq;
using IcqServer;
using Xunit;

namespace callaNix.Tests
{
    /// <summary>
    /// The program as Program.Main runs it: a gsForm on its own UI thread, with the ICQ server
    /// stand-in on 127.0.0.1 and an ephemeral port that the settings point icq_server at. One per
    /// test class (IClassFixture); the process-wide statics are fresh for each.
    /// </summary>
    public class App : IDisposable
    {
        const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        public gsForm Form;
        public OscarServer Server;
        public int Port;
        public string Dir = Path.Combine(Path.GetTempPath(), "apptests" + Guid.NewGuid().ToString("N"));
        Thread ui;

        public App()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "accounts.txt"), "[100001]\npassword=secret\nnickname=Alice\n"
                + "[100002]\npassword=secret2\nnickname=Bob\nfirst=Bob\ncellular=555-0102\n[100003]\npassword=secret3\nauth_required=True\n");
            Server = new OscarServer(Path.Combine(Dir, "accounts.txt"));
            Port = Server.Start(0);

            Reset();
            ConfigParser s = Started();
            s["icq_server"] = "127.0.0.1";
            s["icq_serverport"] = Port.ToString();
            s["icq_uin"] = "100001";
            s["icq_password"] = "secret";
            s["icq_autoconnect"] = "False";
            s["interface_disablewelcomescreen"] = "True";
            s["interface_hideoffline"] = "False";
            s["interface_columnscount"] = "2";
            s.isFirstRun = false;
            File.Delete(s.settings_apppath + "contacts.cdb");
            Prepare(s);

            Exception failed = null;
            ManualResetEvent loaded = new ManualResetEvent(false);
            ui = new Thread(delegate()
            {
                Application.ThreadException += delegate(object o, ThreadExceptionEventArgs e) { failed = e.Exception; loaded.Set(); };
                Form = new gsForm();
                Form.Load += delegate { loaded.Set(); };
                Application.Run(Form);
            });
            ui.IsBackground = true;
            ui.Start();
            if (!loaded.WaitOne(30000) || failed != null)
                throw new Exception("gsForm did not load", failed);
        }

        /// <summary>Settings and files a fixture wants before the program starts.</summary>
        protected virtual void Prepare(ConfigParser s)
        {
        }

        /// <summary>The settings as a new start of the program reads them from the shipped callaNix.cfg.</summary>
        public static ConfigParser Started()
        {
            string dir = ConfigParser.Instance.settings_apppath;
            File.Copy(Path.Combine(dir, "..", "..", "..", "src", "callaNix", "app", "callaNix.cfg"), dir + "callaNix.cfg", true);
            typeof(ConfigParser).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, Activator.CreateInstance(typeof(ConfigParser), true));
            return ConfigParser.Instance;
        }

        /// <summary>Fresh process-wide state, as at the start of the program.</summary>
        static void Reset()
        {
            Global.NotifyQueue = new dalreNorNotifyQueue();
            Global.Plugins = new dalreNorPluginLoader();
            Global.InstalledProtocols.Clear();
            Global.ConnectMenu.Clear();
            Global.Contacts = new ContactList2();
            Global.MainForm = null;
            Global.MainToolBar = null;
        }

        public void Dispose()
        {
            Global.Plugins.StopPlugins();
            if (!Form.IsDisposed)
                Ui(delegate { Form.Dispose(); Application.ExitThread(); });
            ui.Join(10000);
            Server.Stop();
            Reset();
            Started();
            Directory.Delete(Dir, true);
        }

        /// <summary>Runs on the UI thread, as the program's own handlers run.</summary>
        public void Ui(MethodInvoker action)
        {
            Form.Invoke(action);
        }

        /// <summary>Calls a method of gsForm (most handlers are private) on the UI thread.</summary>
        public object Call(string method, params object[] args)
        {
            object result = null;
            Ui(delegate
            {
                MethodInfo m = typeof(gsForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try
                {
                    result = m.Invoke(Form, args);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            });
            return result;
        }

        /// <summary>The toolbar button of the function.</summary>
        public fenlerenToolbarButton Button(string function)
        {
            foreach (fenlerenToolbarButton b in Form.toolBar.Items)
                if (b.FunctionName == function)
                    return b;
            return null;
        }

        /// <summary>A tap on the shown toolbar button raises this click.</summary>
        public void Press(string function)
        {
            Assert.True(Button(function).Visible, function);
            Call("toolBar_ButtonClick", Form.toolBar, Button(function));
        }

        /// <summary>A field of gsForm.</summary>
        public object Field(string name)
        {
            return typeof(gsForm).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>Waits until cond, checked on the UI thread, holds.</summary>
        public bool WaitFor(Func<bool> cond, int ms = 10000)
        {
            return Until(delegate
            {
                bool ok = false;
                Ui(delegate { ok = cond(); });
                return ok;
            }, ms);
        }

        /// <summary>A contact as the ICQ plugin puts it into the list.</summary>
        public static ContactItem Contact(string id, string name, string group, dalreNorProtocolStatus status)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            ci.DisplayName = name;
            ci.options["Proto"] = "ICQ";
            ci.options["GroupName"] = group;
            ci.status = status;
            return ci;
        }

        /// <summary>Waits until cond, checked on the calling thread, holds.</summary>
        public static bool Until(Func<bool> cond, int ms = 10000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(ms); !cond(); Thread.Sleep(10))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        /// <summary>A finger down and up at (x, y) on the control; clicks 2 is a double tap.</summary>
        public static void Tap(Control c, int x, int y, int clicks = 1, MouseButtons button = MouseButtons.Left)
        {
            MouseEventArgs e = new MouseEventArgs(button, clicks, x, y, 0);
            typeof(Control).GetMethod("OnMouseDown", Hidden).Invoke(c, new object[] { e });
            typeof(Control).GetMethod("OnMouseUp", Hidden).Invoke(c, new object[] { e });
        }

        /// <summary>A tap where the view shows its last block that is, belongs to or reads what.</summary>
        public static void Tap(fenlerenView v, object what, int clicks = 1, MouseButtons button = MouseButtons.Left)
        {
            v.Refresh();
            ImgsViewBlockCollection blocks = (ImgsViewBlockCollection)typeof(fenlerenView).GetField("blocks", Hidden).GetValue(v);
            int[] tops = (int[])typeof(fenlerenView).GetField("tops", Hidden).GetValue(v);
            int scroll = (int)typeof(fenlerenView).GetField("scroll_pos", Hidden).GetValue(v);
            for (int i = tops.Length - 1; i >= 0; i--)
                if (blocks[i] == what || blocks[i].owner == what || Equals(blocks[i].Text, what))
                {
                    Tap(v, blocks[i].ClientRectangle.X + blocks[i].OffsetLeft + 2, tops[i] - scroll + 2, clicks, button);
                    return;
                }
            throw new InvalidOperationException("not shown: " + what);
        }

        /// <summary>The item of the menu, or of its submenus, with the text.</summary>
        public static MenuItem Item(Menu menu, string text)
        {
            foreach (MenuItem mi in menu.MenuItems)
            {
                MenuItem found = mi.Text == text ? mi : Item(mi, text);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>The text of the last message box Answer answered.</summary>
        public static string Shown;

        /// <summary>
        /// While the returned timer runs (create it on the UI thread, dispose it after), each
        /// message box is answered with the button whose text is given, as a user would.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(string button)
        {
            Shown = null;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 200;
            t.Tick += delegate
            {
                foreach (System.Windows.Forms.Form f in Application.OpenForms)
                    foreach (Control c in f.Controls)
                        if (c is Button && c.Text.Replace("&", "") == button)
                        {
                            Shown = f.GetType().GetField("msgbox_text", Hidden)?.GetValue(f) as string;
                            ((Button)c).PerformClick();
                            return;
                        }
            };
            t.Start();
            return t;
        }
    }

    /// <summary>Another user on an icqClient of its own, and every event it raises.</summary>
    public class Peer : IDisposable
    {
        public IcqPlugin plugin = new IcqPlugin();
        public icqClient ic;
        /// <summary>The program's user (100001) on this peer's list, when it is a peer of an App.</summary>
        public ContactItem alice;
        App app;
        BlockingCollection<object> ev = new BlockingCollection<object>();

        public Peer(int port, string uin, string pass, bool md5 = true)
        {
            ic = plugin.ic;
            ic.parent = plugin;
            ic.loginServer = "127.0.0.1";
            ic.loginPort = port.ToString();
            ic.loginUIN = uin;
            ic.loginPass = pass;
            ic.use_md5_login = md5;
            ic.settings_autoreconnect = false;
            ic.OnProtocolNotify += ev.Add;
            ic.OnNetworkError += ev.Add;
            ic.OnContactChangeStatus += ev.Add;
            ic.OnIncomingMessage += ev.Add;
        }

        /// <summary>A peer of the running program, listing alice, logged in.</summary>
        public Peer(App app, string uin, string pass) : this(app.Port, uin, pass)
        {
            this.app = app;
            alice = Add("100001");
            Login();
        }

        public T Wait<T>(Func<T, bool> match) where T : class
        {
            object o;
            while (ev.TryTake(out o, 10000))
                if (o is T && match((T)o))
                    return (T)o;
            throw new TimeoutException("no " + typeof(T).Name);
        }

        /// <summary>Forgets the events raised so far.</summary>
        public void Drain()
        {
            object o;
            while (ev.TryTake(out o))
            {
            }
        }

        public void Login()
        {
            ic.Connect();
            Wait<dalreNorProtocolStatusMessage>(m => m.status == dalreNorProtocolState.ChangeProtocolState && m.data == dalreNorProtocolStatus.Online);
        }

        public void ListsChanged()
        {
            Wait<dalreNorProtocolStatusMessage>(m => m.status == dalreNorProtocolState.ContactsChanged);
        }

        public ContactItem Status(string uin, dalreNorProtocolStatus s)
        {
            return Wait<ContactItem>(c => c.ID == uin && c.status == s);
        }

        public dalreNorMessage Message(string text)
        {
            return Wait<dalreNorMessage>(m => m.msgtext.Contains(text));
        }

        /// <summary>A local contact of this client (kept off the server list).</summary>
        public ContactItem Add(string uin)
        {
            ContactItem ci = new ContactItem();
            ci.ID = ci.DisplayName = uin;
            ci.owner = plugin;
            ci.options["Proto"] = "ICQ";
            if (app != null)
                app.Ui(delegate { Global.Contacts.Add(ci); });
            else
                Global.Contacts.Add(ci);
            return ci;
        }

        public void Dispose()
        {
            ic.SrvDisconnect(true);
            if (app != null)
                app.Ui(delegate { Global.Contacts.Remove(alice); });
        }
    }
}
