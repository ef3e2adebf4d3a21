// Stand-in for the OpenNETCF Smart Device Framework (Windows.Forms part), which has no desktop
// build: ApplicationEx runs the message loop and ColorDialog is the desktop colour dialog.
using System;
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
    public class ApplicationEx
    {
        public static void Run(Form mainForm)
        {
            // An exception in a handler is logged and the window stays up, as on the device.
            Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
            {
                dalreNor.Core.ConfigParser.Instance.LogException("ApplicationEx", e.Exception);
            };
            Application.Run(mainForm);
        }
    }

    public class ColorDialog : System.Windows.Forms.ColorDialog
    {
    }
}

