/*
 * Plugin that keeps a KeepAlive object while the plug_keepalive_enable setting is true and
 * disposes it otherwise. Start and the settings screen's ReadConfig both apply the setting, and
 * StartConfig offers one check box for it.
 */
using dalreNor.Core;
using dalreNor.Controls;

namespace dalreNor.Plugins.KeepAlive
{
    public class KeepAlivePlugin: dalreNorPlugin, dalreNorConfigControlPlugin
    {
        public void Start()
        {
            // Creates KeepAlive when enabled.
            ReadConfig();
        }

        public string Name()
        {
            return "Keep device alive (c) Sam Example";
        }

        public void Stop()
        {
            if (ka!=null)
                ka.Dispose();
        }

        /// <summary>
        /// The check box starts at the last applied value. A non-empty section name is what makes
        /// ConfigView show the page.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section res = new fenlerenViewTreeSettings_Section();

            res.name = ConfigParser.Instance.GetLangValue("[plug.keepalive]keepalive");
			

            res.value = new string[] {
                ConfigParser.Instance.ConstructCItem(res.name,"plug_keepalive_enable","[plug.keepalive]enabled",10,dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox,_enable_ka.ToString()),
            };

            return res;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
			// The current flag is the default, so a missing key keeps the last state. Repeated
			// calls create or dispose the object at most once.
			_enable_ka = ConfigParser.Instance.ReadBoolValue("plug_keepalive_enable", _enable_ka);
            if (_enable_ka)
            {
                if (ka==null)
                    ka=new KeepAlive();
            }
            else
            {
                if (ka != null)
                {
                    ka.Dispose();
                    ka = null;
                }
            }
		}

        public void CloseConfig()
        {            
        }

		bool _enable_ka;
		KeepAlive ka;
	}
}
