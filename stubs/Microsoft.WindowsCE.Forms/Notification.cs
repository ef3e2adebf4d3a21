// Stand-in for Microsoft.WindowsCE.Forms.Notification (the Windows Mobile notification balloon).
// No balloon is drawn here; a shown balloon is listed in Shown, and Respond makes the call the
// device makes when the user taps a link in the balloon's HTML text.
using System;
using System.Collections;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
    public class BalloonChangedEventArgs : EventArgs
    {
        private bool visible;

        public BalloonChangedEventArgs(bool visible)
        {
            this.visible = visible;
        }

        public bool Visible
        {
            get { return visible; }
        }
    }

    public class ResponseSubmittedEventArgs : EventArgs
    {
        private string response;

        public ResponseSubmittedEventArgs(string response)
        {
            this.response = response;
        }

        public string Response
        {
            get { return response; }
        }
    }

    public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs e);

    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);

    public class Notification : System.ComponentModel.Component
    {
        /// <summary>The balloons on the screen now.</summary>
        public static readonly ArrayList Shown = ArrayList.Synchronized(new ArrayList());

        private bool visible = false;

        public int InitialDuration = 0;
        public string Text = string.Empty;
        public Icon Icon = null;

        public event ResponseSubmittedEventHandler ResponseSubmitted;
        public event BalloonChangedEventHandler BalloonChanged;

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                    return;
                visible = value;
                if (visible)
                {
                    Shown.Add(this);
                    return;
                }
                Shown.Remove(this);
                if (BalloonChanged != null)
                    BalloonChanged(this, new BalloonChangedEventArgs(false));
            }
        }

        /// <summary>The user taps the link whose target is response.</summary>
        public void Respond(string response)
        {
            if (ResponseSubmitted != null)
                ResponseSubmitted(this, new ResponseSubmittedEventArgs(response));
        }

        protected override void Dispose(bool disposing)
        {
            Shown.Remove(this);
            base.Dispose(disposing);
        }
    }
}
