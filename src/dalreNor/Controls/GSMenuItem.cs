using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// A menu item carrying a command code, or the protocol status it sets.
    /// </summary>
    public class GSMenuItem : MenuItem
    {
        public int Code;
        public dalreNorProtocolStatus SCode;
    }
}
