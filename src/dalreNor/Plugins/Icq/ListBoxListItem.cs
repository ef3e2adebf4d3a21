/*
 * Pairs a display name with an SSI_Item so a list box shows Name for each entry through ToString.
 */
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Windows.Forms;

namespace dalreNor.Plugins.Icq
{
    public class ListBoxListItem
    {
        public string Name = string.Empty;
        public SSI_Item item;

        public override string ToString()
        {
            return Name;
        }
    }  
}
