using System;
using System.Text;
using System.Drawing;
using System.Collections;

namespace dalreNor.Core
{
    /// <summary>
    /// Finds the smiley codes of ConfigParser.settings_smileys ("code cell ...", '_' for a space
    /// inside a code) in message text.
    /// </summary>
    public class ImageResolver
    {
        private string[] _codes;
        private string[] _texts;
        private int[] _cells;

        private void Parse()
        {
            if (_codes != null)
                return;
            string[] def = ConfigParser.Instance.settings_smileys.Split(' ');
            int n = def.Length / 2;
            _codes = new string[n];
            _texts = new string[n];
            _cells = new int[n];
            for (int i = 0; i < n; i++)
            {
                _codes[i] = def[2 * i];
                _texts[i] = _codes[i].Replace('_', ' ');
                _cells[i] = Convert.ToInt32(def[2 * i + 1]);
            }
        }

        /// <summary>
        /// Puts spaces around each smiley code (the longest one at each place) and writes it with
        /// '_' for its spaces, so it stays one space-separated word: "hi:)" gives "hi :) ".
        /// </summary>
        public string ReplaceSmileys(string txt)
        {
            Parse();
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < txt.Length)
            {
                int best = -1;
                for (int k = 0; k < _texts.Length; k++)
                {
                    if (string.CompareOrdinal(txt, i, _texts[k], 0, _texts[k].Length) == 0 && (best == -1 || _texts[k].Length > _texts[best].Length))
                        best = k;
                }
                if (best == -1)
                {
                    sb.Append(txt[i]);
                    i++;
                    continue;
                }
                sb.Append(" " + _codes[best] + " ");
                i += _codes[best].Length;
            }
            return sb.ToString();
        }

        /// <summary>
        /// The strip cell of a smiley code, or -1.
        /// </summary>
        public int CheckWord(string word)
        {
            Parse();
            int i = Array.IndexOf(_codes, word);
            return i == -1 ? -1 : _cells[i];
        }
    }

    /// <summary>
    /// An animation: FramesCount frames of Width x Height side by side in smiley, each shown for
    /// its FramesTiming entry.
    /// </summary>
    public class fenlerenAnimatedSmile
    {
        public int FramesCount;
        public int MaxWorkCycles;
        public int Width;
        public int Height;
        public Bitmap smiley;
        public ArrayList FramesTiming = new ArrayList();
    }

    /// <summary>
    /// Animated smileys by strip cell; null for a static one. No animated smileys ship, so every
    /// cell is static.
    /// </summary>
    public class fenlerenAnimatedSmiles
    {
        public fenlerenAnimatedSmile this[int cell]
        {
            get { return null; }
        }
    }
}
