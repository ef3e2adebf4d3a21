using System.Windows.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// The chat input box.
    /// </summary>
    public class GSTextBox : TextBox
    {
    }
}
