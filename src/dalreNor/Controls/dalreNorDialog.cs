using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Core
{
    /// <summary>
    /// A chat tab's message log.
    /// </summary>
    public interface ImgsChatDialogControl
    {
        void InitControl(Rectangle rect);
        Control getControl();
        void AddMessage(dalreNorMessage message);
        void AddMessage(string text, dalreNorMessageType type);
        /// <summary>
        /// Shows message number index counted from the newest (0 = the newest).
        /// </summary>
        void ScrollToMessage(int index);
        /// <summary>
        /// The selected message's text, null when none; setting it empty clears the selection.
        /// </summary>
        string SelectedText { get; set; }
        void Clear();
    }

    public class dalreNorDialog
    {
        public ContactItem contact;
        public ImgsChatDialogControl messagelog;
    }

    public delegate ImgsChatDialogControl dalreNorCreateDialog(ContactItem contact);

    /// <summary>
    /// A registered view style; Hidden styles are not offered in the settings.
    /// </summary>
    public class dalreNorDialogInfo
    {
        public bool Hidden = false;
        public dalreNorCreateDialog Create;
    }

    /// <summary>
    /// View styles by name.
    /// </summary>
    public class dalreNorRegisteredDialogCollection
    {
        public Hashtable Values = new Hashtable();

        /// <summary>
        /// A style not registered gets the "default" one.
        /// </summary>
        public ImgsChatDialogControl CreateDialog(string style, ContactItem contact)
        {
            dalreNorDialogInfo info = Values[style] as dalreNorDialogInfo;
            if (info == null)
                info = (dalreNorDialogInfo)Values["default"];
            return info.Create(contact);
        }
    }
}
