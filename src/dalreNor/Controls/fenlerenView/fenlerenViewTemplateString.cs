using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Text template base: the font tags &lt;b&gt; and &lt;/b&gt; become words of their own.
    /// </summary>
    public class fenlerenViewTemplateString : fenlerenViewTemplate
    {
        /// <summary>
        /// Puts each tag between single spaces: "a&lt;b&gt;b" gives "a &lt;b&gt; b".
        /// </summary>
        protected string TagProcess(string text)
        {
            string[] words = text.Replace("<b>", " <b> ").Replace("</b>", " </b> ").Split(' ');
            string res = string.Empty;
            foreach (string word in words)
            {
                if (word == string.Empty) continue;
                if (res != string.Empty) res += " ";
                res += word;
            }
            return res;
        }

        /// <summary>
        /// Font id for a tag word (bold or regular DefaultFont), or -1 for any other word.
        /// </summary>
        protected int CheckTag(string word, ref fenlerenViewFontCollection fonts)
        {
            if (word == "<b>")
                return fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Bold);
            if (word == "</b>")
                return fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
            return -1;
        }
    }
}
