/*
 * Vibrates the device on each received message. Start subscribes to OnReceiveMessage and reads the
 * pattern and device type, and Stop unsubscribes. Each message first checks the vibration_enabled
 * setting and the message's notification type, then passes the pattern string to Vibration
 * together with a device chosen by the type name.
 */
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.Vibrate
{
    public class VibratePlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        TextBox tbox;

        #region dalreNorPlugin Members
        Vibration vbr = new Vibration();

        /// <summary>
        /// These defaults stand until Start or ReadConfig replaces them.
        /// </summary>
        private string _vibratestring = @"v200 p200 v200 p200 v200";
        private string _vibratetype = @"HTC";

        public VibratePlugin()
        {
            
        }

        public void Start()
        {
            Global.NotifyQueue.OnReceiveMessage += NotifyQueue_OnReceiveMessage;
            // Only the pattern has a fallback here. The type is read through the indexer with no
            // fallback, so whatever that returns for a missing key replaces "HTC".
            _vibratestring = ConfigParser.Instance.ReadConfigValue("vibration_config", _vibratestring);
            _vibratetype = ConfigParser.Instance["vibration_type"];
        }

        void NotifyQueue_OnReceiveMessage(object eventdata)
        {
            // The switch is read again on every message and defaults to true, so changing it takes
            // effect without a restart.
            if (!ConfigParser.Instance.ReadBoolValue("vibration_enabled", true))
                return;

            dalreNorMessage mg = (dalreNorMessage)eventdata;

            // Silent messages never vibrate.
            if (mg.InterfaceNotification == dalreNorMessageNotificationType.Silent)
                return;

            // Any name other than the two listed, including "HTC" or a null value, uses the HTC
            // device.
            switch (_vibratetype)
            {
                case "Toshiba G900":
                    vbr.Vibrate(_vibratestring, VibrationDevice.ToshibaDefault);
                    break;
                case "Samsung":
                    vbr.Vibrate(_vibratestring, VibrationDevice.Samsung);
                    break;
                default:
                    vbr.Vibrate(_vibratestring, VibrationDevice.HTC);
                    break;
            }

        }

        public string Name()
        {
            return "Vibrate on inc. msg";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnReceiveMessage -= NotifyQueue_OnReceiveMessage;
        }

        #endregion

        #region dalreNorConfigControlPlugin Members

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section secs = new fenlerenViewTreeSettings_Section();

            secs.name = ConfigParser.Instance.GetLangValue("[plug.vibrate]Vibrate");

            secs.value = new string[] {
                ConfigParser.Instance.ConstructCItem(secs.name, "vibration_config", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, _vibratestring),
                ConfigParser.Instance.ConstructCItem(secs.name, "", "[plug.vibrate]paramstring", 1, fenlerenView.fenlerenViewControlTypes.None, ""),

                ConfigParser.Instance.ConstructCItem(secs.name, "vibration_type", "[plug.vibrate]vtype", 40, fenlerenView.fenlerenViewControlTypes.Combobox, _vibratetype + "|HTC|Toshiba G900|Samsung"),
            };

            return secs;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        /// <summary>
        /// Unlike Start, both values here are read through the indexer with no fallback.
        /// </summary>
        public void ReadConfig()
        {
            _vibratestring = ConfigParser.Instance["vibration_config"];
            _vibratetype = ConfigParser.Instance["vibration_type"];
        }

        public void CloseConfig()
        {
            if (tbox != null)
                tbox.Dispose();
        }

        #endregion

    }


}
