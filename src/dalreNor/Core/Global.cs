/*
 * Holds application-wide state and the image and plugin machinery it uses. fenlerenBitmap cuts one
 * bitmap into square tiles addressed by index, and ImageStore pairs a WinForms ImageList with a
 * name table so images can be found by name. Global exposes shared static instances, including the
 * image store that GetStatusImageIndex searches for status icons. dalreNorPluginLoader scans the
 * Plugins folder and loads each assembly not named in the disabled list, along with its language
 * file. It then creates and starts plugin objects, and raises onAfterInitPlugins after the scan
 * except when the folder holds no matching DLL; StopPlugins later stops every registered plugin.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Collections;
using System.Windows.Forms;
using dalreNor.Controls;

namespace dalreNor.Core
{
    /// <summary>
    /// Treats ImageData as a grid of ImageSize by ImageSize tiles, numbered left to right and then
    /// top to bottom.
    /// </summary>
    public class fenlerenBitmap
    {
        /// <summary>
        /// Tiles per row. It is computed only in the ImageSize setter, and only when ImageData is
        /// already set, so ImageData must be assigned before ImageSize for GetRectByIndex and Count
        /// to use the real width.
        /// </summary>
        int _image_line_count;
        System.Drawing.Imaging.ImageAttributes trans_attr;
        public Bitmap ImageData = null;
        int _ImageSize = 16;
        public int ImageSize
        {
            get { return _ImageSize; }
            set
            {
                _ImageSize = value;
                if (ImageData == null)
                {
                    return;
                }
                _image_line_count = ImageData.Width / _ImageSize;
            }
        }
        public Rectangle GetRectByIndex(int index)
        {
            // Example: with 16-pixel tiles in a 64-pixel-wide strip there are 4 per row, so index
            // 6 gives row 1, column 2 and the rectangle (32, 16, 16, 16).
            int row = (index / _image_line_count);
            int col = index - row * _image_line_count;
            return new Rectangle(_ImageSize * col, _ImageSize * row, _ImageSize, _ImageSize);
        }
        public int Count
        {
            get
            {
                if (ImageData == null)
                {
                    return 0;
                }
                // Only whole rows count, so a 64 by 40 image with 16-pixel tiles gives 2 rows of
                // 4, for a Count of 8.
                int t = ImageData.Height / _ImageSize;
                return t * _image_line_count;
            }
        }
        public System.Drawing.Imaging.ImageAttributes TransparentAttributes
        {
            get
            {
                if (ImageData == null)
                {
                    // Without image data a new ImageAttributes with no color key is returned, and
                    // nothing is cached.
                    return new System.Drawing.Imaging.ImageAttributes();
                }
                // One ImageAttributes is kept and reused. Its color key is set again on every read
                // from the top-left pixel, so that pixel's color is drawn as transparent.
                if (trans_attr == null)
                {
                    trans_attr = new System.Drawing.Imaging.ImageAttributes();
                }
                Color tc = ImageData.GetPixel(0, 0);
                trans_attr.SetColorKey(tc, tc);
                return trans_attr;
            }
        }
    }
    public class ImageStore
    {
        
        private ImageList _imagelist = new ImageList();
        private Hashtable _imagenames = new Hashtable();

        public ImageList ImageList { get { return _imagelist; } }

        /// <summary>
        /// Returns the ImageList index stored for name, or -1 when the name was never added.
        /// </summary>
        public int this[string name]
        {
            get { Object o = _imagenames[name];if (o != null) return (int)o; else return -1; }
            
        }
        public int AddIcon(string filename, string name)
        {
            // The file stream is closed as soon as the Icon has been built from it and added.
            using (System.IO.Stream s = System.IO.File.Open(filename, System.IO.FileMode.Open))
            {
                System.Drawing.Icon ico = new Icon(s);
                return AddIcon(ico, name);
            }
        }
        public int AddIcon(System.Drawing.Icon ico, string name)
        {
            _imagelist.Images.Add(ico);
            return AddName(name);
        }
        public int AddImage(string filename, string name)
        {
            System.Drawing.Bitmap bmp = new Bitmap(filename);
            return AddImage(bmp, name);
        }
        public int AddImage(Bitmap bmp, string name)
        {
            _imagelist.Images.Add(bmp);
            return AddName(name);

        }
        /// <summary>
        /// The image just appended is last in the list, so its index is Count - 1. Hashtable.Add
        /// throws ArgumentException for a name already present, so each name can be registered only
        /// once.
        /// </summary>
        private int AddName(string name)
        {
            int i = _imagelist.Images.Count - 1;
            _imagenames.Add(name, i);
            return i;
        }
    }
    /// <summary>
    /// Holds static state shared across the application; MainForm, MainToolBar, HistoryManager and
    /// CurrentResources start as null and are assigned elsewhere.
    /// </summary>
    public class Global
    {
        public static dalreNorNotifyQueue NotifyQueue = new dalreNorNotifyQueue();
        public static dalreNorPluginLoader Plugins = new dalreNorPluginLoader();
        public static ImageStore Images = new ImageStore();
        public static fenlerenMainForm MainForm = null;
        public static fenlerenToolbar MainToolBar = null;
        public static Hashtable ConnectMenu = new Hashtable();
        public static Hashtable InstalledProtocols = new Hashtable();
        public static dalreNorHistoryPlugin HistoryManager = null;
        /// <summary>
        /// GetStatusImageIndex indexes this array by a status cast to int and uses the entry to
        /// build image names, so its order must follow the status values.
        /// </summary>
        public static string[] StatusString = { "OFFLINE", "ONLINE", "AWAY", "DND", "NA", "OCCUPIED", "FREEFORCHAT", "INVISIBLE", "EATING", "EVIL", "DEPRESSION", "HOME", "WORKING" };
        public static string RunningDevice = "PPC";
        public static ContactList2 Contacts = new ContactList2();
        public static dalreNorModuleInfo CurrentResources = null;
        public static dalreNorRegisteredDialogCollection RegisteredDialogs = new dalreNorRegisteredDialogCollection();

        /// <summary>
        /// Returns an image index for a protocol status, chosen by the main toolbar type. Without a
        /// toolbar the Standart rule is used, and any other toolbar type returns 0.
        /// </summary>
        static public int GetStatusImageIndex(string protocol, string defprotocol, dalreNorProtocolStatus status)
        {
            fenlerenToolbarType tBtype = fenlerenToolbarType.Standart;
            if (MainToolBar != null)
            {
                tBtype = MainToolBar.ToolbarType;
            }
            int result = 0;

            string statusname;
            switch (tBtype)
            {
                case fenlerenToolbarType.Custom:
                    // Custom toolbars use a per-protocol offset from config (16 if unset) plus the
                    // status number; for example, offset 16 and status 2 give 18.
                    result = ConfigParser.Instance.ReadIntValue("interface_status_" + defprotocol + "_offset", 16) + (int)status;
                    break;
                case fenlerenToolbarType.Standart:

                    {
                        statusname = Global.StatusString[(int)status];
                        // For protocol ICQ and status 1 this looks up ST_ICQ_ONLINE, then falls
                        // back to the default protocol's name; if both are missing the result
                        // stays -1.
                        result = Global.Images["ST_" + protocol + "_" + statusname];
                        if (result == -1)
                            result = Global.Images["ST_" + defprotocol + "_" + statusname];
                        break;
                    }
                default:
                    break;

            }
            return result;
        }
        public static void InitCore()
        {

        }

        
    }
    /// <summary>
    /// Loaded plugins are kept in _plugins, keyed by type name; both load methods fill it and
    /// StopPlugins walks through it.
    /// </summary>
    public class dalreNorPluginLoader
    {
        #region Fields (1)

        public Hashtable _plugins = new Hashtable();

        #endregion Fields

        #region Constructors (1)

        public dalreNorPluginLoader()
        {
        }

        #endregion Constructors

        #region Methods (3)

        // Public Methods (3)

        public void LoadPlugins2()
        {

            // Scans every DLL in the Plugins folder and times the whole load, logging the start
            // and end times.
            DateTime begin = System.DateTime.Now;
            // Disabled plugins come as a space-separated list. Empty entries from repeated spaces
            // are skipped, and each entry matches any path containing it, ignoring case.
            string[] disabledplugins = ConfigParser.Instance.settings_disabledplugins.Split(new char[] { ' ' });
            Hashtable asslist = new Hashtable();


            bool isdisabled = false;
            try
            {


                string[] plugins = Directory.GetFiles(ConfigParser.Instance.settings_apppath + @"Plugins\", "*.dll");
                if (plugins.Length == 0)
                {
                    // Returning here skips the timing log and the onAfterInitPlugins notification.
                    return;
                }
                Assembly newasm;
                foreach (string plugin in plugins)
                {
                    isdisabled = false;
                    foreach (string disabledplugin in disabledplugins)
                    {
                        if (disabledplugin != string.Empty)
                        {
                            if (plugin.ToLower().IndexOf(disabledplugin.ToLower()) != -1)
                            {
                                isdisabled = true;
                                break;
                            }
                        }
                    }
                    if (!isdisabled)
                    {
                        try
                        {
                            newasm = Assembly.LoadFrom(plugin);
                            ConfigParser.Instance.Log("[plugin] " + plugin + " load ok");
                            asslist.Add(plugin, newasm);
                            // The language file sits beside the DLL: Plugins\Foo.dll with
                            // english.lang gives Plugins\Foo.english.lang. An exception here is
                            // logged and the loop moves on to the next file.
                            ConfigParser.Instance.LoadLangDataFile(plugin.Replace(".dll", "." + ConfigParser.Instance.ReadConfigValue("interface_langfile", "english.lang")));
                        }
                        catch (Exception e)
                        {
                            ConfigParser.Instance.ALog("[plugin] " + plugin + " load fail :" + e.Message);
                        }
                    }
                }
                // Assemblies are all loaded before any is started. Every type implementing
                // dalreNorPlugin is created and started, keyed by full type name; a duplicate name
                // throws and ends that assembly's remaining types.
                foreach (Assembly plugin in asslist.Values)
                {
                    try
                    {
                        Type[] types = plugin.GetTypes();
                        foreach (Type type in types)
                        {
                            Type[] intfs = type.GetInterfaces();
                            foreach (Type intf in intfs)
                            {
                                // Only types that list dalreNorPlugin among their interfaces are
                                // created, and each is started right after it is registered.
                                if (intf == typeof(dalreNorPlugin))
                                {
                                    dalreNorPlugin protocol = (dalreNorPlugin)plugin.CreateInstance(type.FullName);
                                    _plugins.Add(type.FullName, protocol);
                                    protocol.Start();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ConfigParser.Instance.Log("[plugin] init plugin " + plugin.FullName + " : " + e.Message);
                    }
                }
            }

            catch (Exception e)
            {
                ConfigParser.Instance.Log("[plugin load Exception] " + e.Message);
            }
            DateTime end = System.DateTime.Now;
            ConfigParser.Instance.ALog("begin: " + begin.ToString());
            ConfigParser.Instance.ALog("end: " + end.ToString());
            // This call comes after the outer try block, so it also runs after a failure caught by
            // the outer handler.
            Global.NotifyQueue.onAfterInitPlugins(null);
            
        }
        /// <summary>
        /// Follows the same load steps as LoadPlugins2 without timing, but creates a single entry
        /// type per assembly, named by convention, instead of scanning all types.
        /// </summary>
        public void LoadPlugins()
        {
            string[] disabledplugins = ConfigParser.Instance.settings_disabledplugins.Split(new char[] { ' ' });
            Hashtable asslist = new Hashtable();
            
            
            bool isdisabled = false;
            try
            {
                
                
                // Only files named dalreNor.Plugins.*.dll are taken here.
                string[] plugins = Directory.GetFiles(ConfigParser.Instance.settings_apppath + @"Plugins\", "dalreNor.Plugins.*.dll");
                if (plugins.Length == 0)
                {
                    return;
                }
                Assembly newasm;
                foreach (string plugin in plugins)
                {
                    isdisabled = false;
                    foreach (string disabledplugin in disabledplugins)
                    {
                        if (disabledplugin != string.Empty)
                        {
                            if (plugin.ToLower().IndexOf(disabledplugin.ToLower()) != -1)
                            {
                                isdisabled = true;
                                break;
                            }
                        }
                    }
                    if (!isdisabled)
                    {
                        try
                        {
                            newasm = Assembly.LoadFrom(plugin);
                            ConfigParser.Instance.Log("[plugin] " + plugin + " load ok");
                            asslist.Add(plugin, newasm);
                            ConfigParser.Instance.LoadLangDataFile(plugin.Replace(".dll", "." + ConfigParser.Instance.ReadConfigValue("interface_langfile", "english.lang")));
                        }
                        catch (Exception e)
                        {
                            ConfigParser.Instance.ALog("[plugin] " + plugin + " load fail :" + e.Message);
                        }
                    }
                }
                string plugintype ;
                string[] tp;
                dalreNorPlugin protocol;
                foreach (Assembly plugin in asslist.Values)
                {
                    // The entry type is found by convention: for dalreNor.Plugins.Icq.dll it is
                    // dalreNor.Plugins.Icq.IcqPlugin. An assembly without that type yields null and
                    // is only logged.
                    plugintype=plugin.ManifestModule.Name.Replace(".dll","");
                    tp=plugintype.Split(new char[]{'.'});
                    plugintype = plugintype + "." + tp[tp.Length - 1]+"Plugin";
                    try
                    {
                        // CreateInstance returns null when the assembly has no type of that name;
                        // a type that does not implement dalreNorPlugin makes the cast throw,
                        // which is caught and logged.
                        protocol = (dalreNorPlugin)plugin.CreateInstance(plugintype);
                        if (protocol != null)
                        {
                            // A second assembly with the same entry type name makes Add throw
                            // before Start, so that plugin is logged and not started.
                            _plugins.Add(plugintype, protocol);
                            protocol.Start();
                        }
                        else
                        {
                            ConfigParser.Instance.ALog("unknown plugin " + plugintype);
                        }
                    }
                    catch (Exception e)
                    {
                        ConfigParser.Instance.Log("[plugin] init plugin " + plugin.FullName + " : " + e.Message);
                    }
                }
            }

            catch (Exception e)
            {
                ConfigParser.Instance.Log("[plugin load Exception] " + e.Message);
            }
            Global.NotifyQueue.onAfterInitPlugins(null);
        }
        public void StopPlugins()
        {
            // Every registered plugin is asked to stop, and an exception from one is swallowed so
            // the rest still stop. The entries stay in _plugins afterwards.
            IDictionaryEnumerator plugins = _plugins.GetEnumerator();
            while (plugins.MoveNext())
            {
                try
                {
                    ((dalreNorPlugin)plugins.Value).Stop();
                }
                catch { }
            }
            // A full garbage collection is forced once all plugins have been asked to stop.
            GC.Collect();

        }

        #endregion Methods
    }
}
