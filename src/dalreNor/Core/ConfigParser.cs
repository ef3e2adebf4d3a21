using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Core
{
    /// <summary>
    /// The settings store ("key=value" lines of callaNix.cfg beside dalreNor.dll) and the language
    /// table, loaded on first touch. A read of an absent key stores the given default.
    /// </summary>
    public class ConfigParser
    {
        private static ConfigParser _instance = new ConfigParser();
        public static ConfigParser Instance { get { return _instance; } }

        private Hashtable _values = new Hashtable();
        private Hashtable _lang = new Hashtable();
        private string _logpath;
        private object _loglock = new object();
        private Bitmap _smileys;
        private string _settings_smileys;

        public string settings_apppath;
        public bool isFirstRun;
        public int settings_codepage;
        public bool settings_vgamode;
        public bool settings_useimagesintabcaption = true;
        public string settings_HistoryPath = "history";
        public string settings_ImagesPath = "images";
        public string settings_contactsdb = string.Empty;
        public int settings_max_contact_id;
        /// <summary>
        /// Tab colours by status icon index (the Custom offset 16 plus the status).
        /// </summary>
        public Color[] status_colors = new Color[29];
        public fenlerenAnimatedSmiles animated_smileys = new fenlerenAnimatedSmiles();
        public bool splash_manual_layout;
        public string splash_mode_vga_portrait = string.Empty;
        public string splash_mode_vga_landscape = string.Empty;
        public string splash_mode_qvga_portrait = string.Empty;
        public string splash_mode_qvga_landscape = string.Empty;
        public int splash_images_count;
        public string splash_images_format = "png";

        private ConfigParser()
        {
            settings_apppath = Path.GetDirectoryName(typeof(ConfigParser).Assembly.Location) + Path.DirectorySeparatorChar;
            settings_LogPath = settings_apppath + "debug\\";
            ReadPairs(ConfigFile, _values);
            // The shipped callaNix.cfg marks the first run; the first save after it drops the mark.
            isFirstRun = !File.Exists(ConfigFile) || this["firstrun"] == "True";
            ReadPairs(settings_apppath + ReadConfigValue("interface_langfile", "english.lang"), _lang);
            settings_codepage = ReadIntValue("interface_codepage", 1251);
            // VGA devices report 192 dpi against 96 on QVGA ones.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                settings_vgamode = g.DpiX >= 192;
            }
            for (int i = 16; i < status_colors.Length; i++)
            {
                status_colors[i] = i == 16 ? Color.Silver : Color.PaleGreen;
            }
        }

        private string ConfigFile { get { return settings_apppath + "callaNix.cfg"; } }

        /// <summary>
        /// Adds the "key=value" lines of a UTF-8 file to the table; lines without '=' are skipped
        /// and an absent file adds nothing.
        /// </summary>
        private static void ReadPairs(string path, Hashtable table)
        {
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    table[line.Substring(0, eq)] = Utils.Unescape(line.Substring(eq + 1));
            }
        }

        /// <summary>
        /// Null for an absent key.
        /// </summary>
        public string this[string key]
        {
            get { lock (_values) return (string)_values[key]; }
            set { lock (_values) _values[key] = value; }
        }

        public string ReadConfigValue(string key, string def)
        {
            lock (_values)
            {
                string s = (string)_values[key];
                if (s == null)
                    _values[key] = s = def;
                return s;
            }
        }

        public int ReadIntValue(string key, int def)
        {
            int res;
            return int.TryParse(ReadConfigValue(key, def.ToString()), out res) ? res : def;
        }

        public bool ReadBoolValue(string key, bool def)
        {
            bool res;
            return bool.TryParse(ReadConfigValue(key, def.ToString()), out res) ? res : def;
        }

        public Color ReadColorValue(string key, Color def)
        {
            return Utils.ColorFromString(ReadConfigValue(key, def.R + "," + def.G + "," + def.B));
        }

        public void Save()
        {
            ArrayList keys;
            if (!isFirstRun)
                this["firstrun"] = null;
            lock (_values) keys = new ArrayList(_values.Keys);
            keys.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (string key in keys)
            {
                string value = this[key];
                if (value != null)
                    sb.Append(key + "=" + Utils.Escape(value) + "\r\n");
            }
            File.WriteAllText(ConfigFile, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// A missing entry comes back as its key.
        /// </summary>
        public string GetLangValue(string key)
        {
            string s = (string)_lang[key];
            return s == null ? key : s;
        }

        public void LoadLangDataFile(string path)
        {
            ReadPairs(path, _lang);
        }

        /// <summary>
        /// A folder; backslashes become the platform separator.
        /// </summary>
        public string settings_LogPath
        {
            get { return _logpath; }
            set { _logpath = value.Replace('\\', Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// Appends a time-stamped line to callaNix.log in settings_LogPath; never throws.
        /// </summary>
        public void Log(string text)
        {
            try
            {
                lock (_loglock)
                {
                    Directory.CreateDirectory(_logpath);
                    File.AppendAllText(Path.Combine(_logpath, "callaNix.log"), DateTime.Now.ToString() + " " + text + "\r\n", new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        public void ALog(string text)
        {
            Log(text);
        }

        public void LogException(string where, Exception e)
        {
            Log(where + ": " + e.Message + "\r\n" + e.StackTrace);
        }

        /// <summary>
        /// A relative path is taken under settings_apppath; the result ends with a separator.
        /// </summary>
        public string GetAbsolutePath(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (!Path.IsPathRooted(path))
                path = settings_apppath + path;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path += Path.DirectorySeparatorChar;
            return path;
        }

        /// <summary>
        /// One settings row: "section|key|captionKey|percent|typeCode|value[|choices]".
        /// </summary>
        public string ConstructCItem(string section, string key, string captionKey, int percent, fenlerenViewControlTypes type, string value)
        {
            return section + "|" + key + "|" + captionKey + "|" + percent + "|" + (int)type + "|" + value;
        }

        public string settings_disabledplugins
        {
            get { return ReadConfigValue("interface_disabledplugins", string.Empty); }
        }

        /// <summary>
        /// One row of square cells, read once from smileys.png in the application folder.
        /// </summary>
        public Bitmap smileys
        {
            get
            {
                if (_smileys == null)
                    _smileys = new Bitmap(Path.Combine(settings_apppath, "smileys.png"));
                return _smileys;
            }
        }

        /// <summary>
        /// "code cell code cell ..." from smileys.txt, single-spaced; "" when the file is absent.
        /// </summary>
        public string settings_smileys
        {
            get
            {
                if (_settings_smileys == null)
                {
                    string path = Path.Combine(settings_apppath, "smileys.txt");
                    string text = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
                    _settings_smileys = string.Join(" ", text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                }
                return _settings_smileys;
            }
        }
    }
}
