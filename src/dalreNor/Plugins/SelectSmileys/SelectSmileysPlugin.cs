using System;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;

namespace dalreNor.Plugins.SelectSmileys
{
    /// <summary>
    /// Adds a smileys entry to the chat's info menu; it opens SmilesForm for the current chat, and
    /// a tapped smiley's code goes into that chat's input box.
    /// </summary>
    public class SelectSmileysPlugin : dalreNorPlugin
    {
        private bool _firstrun = true;

        public void Start()
        {
            // As History and Icq: the menu is built once, and not on "MSP", which has no toolbar.
            if (!_firstrun || Global.RunningDevice == "MSP")
                return;

            foreach (fenlerenToolbarButton ti in Global.MainToolBar.Items)
            {
                if (ti.FunctionName == "INTF_INFO")
                {
                    GSMenuItem mi = new GSMenuItem();
                    mi.Text = ConfigParser.Instance.GetLangValue("Smileys");
                    mi.Click += new EventHandler(smileys_click);
                    ti.DropDownMenu.MenuItems.Add(mi);
                }
            }
            _firstrun = false;
        }

        private void smileys_click(object sender, EventArgs e)
        {
            ContactItem ci = Global.MainForm.CurrentContact;
            if (ci == null)
                return;

            SmilesForm sf = new SmilesForm();
            sf.ci = ci;
            // Laid over the main form's client area, whose width SmilesForm lays its grid out in.
            sf.StartPosition = FormStartPosition.Manual;
            sf.Bounds = Global.MainForm.RectangleToScreen(Global.MainForm.ClientRectangle);
            sf.Show(Global.MainForm);
        }

        public void Stop()
        {
        }

        public string Name()
        {
            return "Select smileys";
        }
    }
}
