using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace dalreNor.Core
{
    public class Utils
    {
        /// <summary>
        /// "r,g,b", e.g. "222,222,222".
        /// </summary>
        public static Color ColorFromString(string rgb)
        {
            string[] c = rgb.Split(',');
            return Color.FromArgb(Convert.ToInt32(c[0].Trim()), Convert.ToInt32(c[1].Trim()), Convert.ToInt32(c[2].Trim()));
        }

        /// <summary>
        /// Keeps a value on one line of a text file: backslash, tab, CR and LF become \\, \t, \r,
        /// \n.
        /// </summary>
        internal static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Undoes Escape; a backslash before any other character is kept as it is.
        /// </summary>
        internal static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int k = i + 1 < s.Length && s[i] == '\\' ? "\\trn".IndexOf(s[i + 1]) : -1;
                if (k == -1)
                {
                    sb.Append(s[i]);
                    continue;
                }
                sb.Append("\\\t\r\n"[k]);
                i++;
            }
            return sb.ToString();
        }
    }

    public class Sound
    {
        /// <summary>
        /// Plays a .wav file; a missing file, an empty path or a folder plays nothing. Never
        /// throws.
        /// </summary>
        public static void Play(string path)
        {
            try
            {
                if (File.Exists(path))
                    new System.Media.SoundPlayer(path).Play();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The system clipboard as text: "" when empty; never throws.
    /// </summary>
    public class fenlerenClipboard
    {
        public static string Text
        {
            get
            {
                string s = string.Empty;
                Run(delegate() { s = Clipboard.GetText(); });
                return s;
            }
            set
            {
                Run(delegate()
                {
                    if (string.IsNullOrEmpty(value))
                        Clipboard.Clear();
                    else
                        Clipboard.SetText(value);
                });
            }
        }

        /// <summary>
        /// Windows Forms wants an STA thread for the clipboard and Main is MTA: where the runtime
        /// refuses, the work moves to an STA thread.
        /// </summary>
        private static void Run(ThreadStart work)
        {
            ThreadStart safe = delegate()
            {
                try
                {
                    work();
                }
                catch
                {
                }
            };
            try
            {
                work();
            }
            catch (ThreadStateException)
            {
                Thread t = new Thread(safe);
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                t.Join();
            }
            catch
            {
            }
        }
    }
}
