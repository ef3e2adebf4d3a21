/*
 * A Windows Forms base whose virtual members return null or do nothing until a derived form
 * overrides them; the two lowercase on-methods raise the image-select and close-dialog events with
 * the given data.
 */
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    public class fenlerenMainForm : Form
    {
        /// <summary>
        /// Null here, so callers must cope with having no contact.
        /// </summary>
        public virtual ContactItem CurrentContact 
        {
            get 
            {
                return null;
            }
        }

        public virtual void SetSelectByImagesMainStatus(string[] txtvalues, string pretext, string imgtext)
        {
        }

        public virtual void SetNormalStatus()
        {
        }

        public virtual ComboBox GetSelectComboBox()
        {
            return null;
        }

        public virtual TextBox GetSelectTextBox()
        {
            return null;
        }

        public virtual event dalreNorEvent OnSelectImage;

        public virtual event dalreNorEvent OnCloseSelectDialog;

        /// <summary>
        /// Checks for subscribers first; with none attached, calling it does nothing.
        /// </summary>
        public void onSelectImage(object eventdata)
        {
            if (OnSelectImage != null)
                OnSelectImage(eventdata);
        }

        public void onCloseSelectDialog(object eventdata)
        {
            if (OnCloseSelectDialog != null)
                OnCloseSelectDialog(eventdata);
        }

        /// <summary>
        /// Returns null, so callers receive no area unless a derived form overrides this.
        /// </summary>
        public virtual Control CreateUserArea(string areaname)
        {
            return null;
        }

        public virtual void CloseUserArea(Control area)
        {
        }
    }
}
