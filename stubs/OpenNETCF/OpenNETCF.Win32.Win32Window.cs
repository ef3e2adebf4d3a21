// Stand-in for OpenNETCF.Win32.Win32Window of the OpenNETCF Smart Device Framework: a window
// handle wrapper; SetForegroundWindow brings the form that owns the handle to the front.
using System;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
    public class Win32Window
    {
        private IntPtr hwnd;

        private Win32Window(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }

        public static Win32Window FromControl(Control c)
        {
            return new Win32Window(c.Handle);
        }

        public static explicit operator IntPtr(Win32Window window)
        {
            return window.hwnd;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Form f = Control.FromHandle(hWnd) as Form;
            if (f == null)
                return false;
            f.Show();
            f.BringToFront();
            f.Activate();
            return true;
        }
    }
}
