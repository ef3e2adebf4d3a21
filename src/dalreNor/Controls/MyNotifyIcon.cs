using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// The program's icon in the Windows Mobile tray. The shell reports a tap on it by sending
    /// WM_TRAYNOTIFY to the icon's message window, which raises Click.
    /// </summary>
    public class MyNotifyIcon
    {
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_TRAYNOTIFY = 0x0400 + 2001;
        private const int NIM_ADD = 0;
        private const int NIM_DELETE = 2;
        private const int NIF_MESSAGE = 1;
        private const int NIF_ICON = 2;
        private const int IconID = 1;

        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
        }

        [DllImport("coredll.dll")]
        private static extern int Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA pnid);

        private TrayWindow wnd;

        public event EventHandler Click;

        public MyNotifyIcon()
        {
            wnd = new TrayWindow(this);
        }

        public void Add(IntPtr hIcon)
        {
            Notify(NIM_ADD, hIcon);
        }

        public void Remove()
        {
            Notify(NIM_DELETE, IntPtr.Zero);
        }

        private void Notify(int message, IntPtr hIcon)
        {
            NOTIFYICONDATA nid = new NOTIFYICONDATA();
            nid.cbSize = Marshal.SizeOf(nid);
            nid.hWnd = wnd.Hwnd;
            nid.uID = IconID;
            nid.uFlags = NIF_MESSAGE | NIF_ICON;
            nid.uCallbackMessage = WM_TRAYNOTIFY;
            nid.hIcon = hIcon;
            Shell_NotifyIcon(message, ref nid);
        }

        private class TrayWindow : MessageWindow
        {
            private MyNotifyIcon owner;

            public TrayWindow(MyNotifyIcon owner)
            {
                this.owner = owner;
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_TRAYNOTIFY && (int)m.LParam == WM_LBUTTONDOWN && owner.Click != null)
                    owner.Click(owner, EventArgs.Empty);
                base.WndProc(ref m);
            }
        }
    }
}
