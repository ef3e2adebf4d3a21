// Stand-in for Microsoft.WindowsCE.Forms.MessageWindow and Message (a hidden window of the
// .NET Compact Framework that receives Windows messages). There are no native windows here:
// each MessageWindow gets a handle of its own, and SendMessage hands a message to the
// MessageWindow whose handle it names, as the device does for a message sent to that window.
using System;
using System.Collections;

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        public IntPtr HWnd;
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;

        public static Message Create(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = new Message();
            m.HWnd = hWnd;
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;
            return m;
        }
    }

    public class MessageWindow
    {
        private static Hashtable windows = Hashtable.Synchronized(new Hashtable());
        private static int lastHandle = 0x20000;
        private IntPtr hwnd;

        public MessageWindow()
        {
            hwnd = new IntPtr(System.Threading.Interlocked.Increment(ref lastHandle));
            windows[hwnd] = this;
        }

        public IntPtr Hwnd
        {
            get { return hwnd; }
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public static void SendMessage(ref Message m)
        {
            MessageWindow w = (MessageWindow)windows[m.HWnd];
            if (w != null)
                w.WndProc(ref m);
        }
    }
}
