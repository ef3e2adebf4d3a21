using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Interface;
using IcqServer;

namespace callaNix.Tests
{
    /// <summary>
    /// The program as Program.Main runs it: a gsForm on its own UI thread, with the ICQ server
    /// stand-in on 127.0.0.1 and an ephemeral port that the settings point icq_server at. One per
    /// test class (IClassFixture); the process-wide statics are fresh for each.
    /// </summary>
    public class App : IDisposable
    {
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
            ConfigParser s = ConfigParser.Instance;
            s["icq_server"] = "127.0.0.1";
            s["icq_serverport"] = Port.ToString();
            s["icq_uin"] = "100001";
            s["icq_password"] = "secret";
            s["icq_autoconnect"] = "False";
            s["interface_disablewelcomescreen"] = "True";
            s["interface_hideoffline"] = "False";
            s["interface_columnscount"] = "2";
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

        /// <summary>A field of gsForm.</summary>
        public object Field(string name)
        {
            return typeof(gsForm).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>Waits until cond, checked on the UI thread, holds.</summary>
        public bool WaitFor(Func<bool> cond, int ms = 10000)
        {
            for (int waited = 0; ; waited += 100)
            {
                bool ok = false;
                Ui(delegate { ok = cond(); });
                if (ok)
                    return true;
                if (waited >= ms)
                    return false;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// While the returned timer runs (create it on the UI thread, dispose it after), each
        /// message box is answered with the button whose text is given, as a user would.
        /// </summary>
        public static System.Windows.Forms.Timer Answer(string button)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 200;
            t.Tick += delegate
            {
                foreach (System.Windows.Forms.Form f in Application.OpenForms)
                    foreach (Control c in f.Controls)
                        if (c is Button && c.Text.Replace("&", "") == button)
                        {
                            ((Button)c).PerformClick();
                            return;
                        }
            };
            t.Start();
            return t;
        }
    }
}
