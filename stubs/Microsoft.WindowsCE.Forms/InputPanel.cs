// Stand-in for Microsoft.WindowsCE.Forms.InputPanel (the Windows Mobile soft keyboard). There is
// no soft keyboard here: setting Enabled shows or hides an imagined one of KeyboardHeight pixels
// at the bottom of the screen and raises EnabledChanged, as the device does when the user taps
// the keyboard button.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel : System.ComponentModel.Component
    {
        public const int KeyboardHeight = 80;

        private bool enabled = false;

        public event EventHandler EnabledChanged;

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                    return;
                enabled = value;
                if (EnabledChanged != null)
                    EnabledChanged(this, EventArgs.Empty);
            }
        }

        public Rectangle Bounds
        {
            get
            {
                if (!enabled)
                    return Rectangle.Empty;
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                return new Rectangle(0, screen.Height - KeyboardHeight, screen.Width, KeyboardHeight);
            }
        }
    }
}
