/*
 * Reconnects the network when a protocol reports a network error. If no connection is up, the
 * ConnectionManager is asked to connect, either to its default when no destination is configured
 * or to each destination whose description matches the setting. The manager's events keep the
 * connected flag. On a connect, the protocol that last reported the error is looked up in
 * Global.InstalledProtocols and told to connect. The settings page lists the available
 * destinations as a pipe-separated combobox.
 */
using System;
using System.Windows.Forms;
using OpenNETCF.Net;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.Dialer
{
    public class DialerPlugin: dalreNorPlugin, dalreNorConfigControlPlugin
    {

        #region dalreNorPlugin Members
        /// <summary>
        /// connected changes only through the manager's events. prot holds the name of the last
        /// protocol that reported an error.
        /// </summary>
        bool connected = false;
        string prot = "";
        ConnectionManager man = new ConnectionManager();

        public DialerPlugin()
        {
            // The handlers are attached in the constructor, so they stay attached across Start and
            // Stop.
            man.OnConnectionFailed += new EventHandler(man_OnConnectionFailed);
            man.OnDisconnect += new EventHandler(man_OnDisconnect);
            man.OnConnect += new EventHandler(man_OnConnect);
        }

        public void Start()
        {
            Global.NotifyQueue.OnNetworkError += NotifyQueue_OnNetworkError;
            ReadConfig();
        }

        public string Name()
        {
            return "Dialer";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnNetworkError -= NotifyQueue_OnNetworkError;
        }

        #endregion

        private string _connection = string.Empty;

        void NotifyQueue_OnNetworkError(object eventdata)
        {
            ConfigParser.Instance.ALog ("on net error");
            dalreNorNetworkErrorMessage msg = (dalreNorNetworkErrorMessage)eventdata;
			// Any other status is ignored.
			if(msg.status == dalreNorNetworkStatus.NetworkError)
            {
                // prot is overwritten even while a connection is already up, so the protocol
                // reconnected on OnConnect is the most recent one to report an error.
                prot = msg.protocol;
                if (!connected)
                {
                    if (_connection == string.Empty)
                    {
                        man.Connect();
                    }
                    else
                    {
                        DestinationInfoCollection Destinations = man.EnumDestinations();

                        // The loop does not stop at the first match. Each destination with the
                        // configured description starts a Connect, and none starts if nothing
                        // matches.
                        foreach (DestinationInfo pdi in Destinations)
                        {
                            if (pdi.description == _connection)
                            {
                                // The connection is asynchronous. connected stays false until
                                // OnConnect fires, so an error reported meanwhile starts another
                                // attempt.
                                man.Connect(pdi.guid, false, ConnectionMode.Asynchronous);
                            }

                        }
                    }
                }
            }
         }


        void man_OnDisconnect(object sender, EventArgs e)
        {
            connected = false;
        }

        void man_OnConnect(object sender, EventArgs e)
        {
            connected = true;
            dalreNorProtocolPlugin prt = (dalreNorProtocolPlugin)Global.InstalledProtocols[prot];
            // Nothing is connected if no protocol is found under prot.
            if (prt != null)
                    prt.Connect();
        }

        void man_OnConnectionFailed(object sender, EventArgs e)
        {
            connected = false;
        }

        #region dalreNorConfigControlPlugin Members

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {

            DestinationInfoCollection Destinations = man.EnumDestinations();
            string strconn = string.Empty;
            // This builds a pipe-joined list. For example, destinations "Work" and "Home" give
            // "Work|Home".
            foreach (DestinationInfo di in Destinations)
            {
                if (strconn != string.Empty) strconn = strconn + "|";
                strconn = strconn + di.description;

            }

            fenlerenViewTreeSettings_Section secs = new fenlerenViewTreeSettings_Section();

            secs.name = ConfigParser.Instance.GetLangValue("[plug.dialer]sectname");

            // The current choice is put in front of the options, for example "Home|Work|Home", the
            // same way the vibrate plugin builds its combobox value.
            secs.value = new string[] {
                ConfigParser.Instance.ConstructCItem(secs.name, "dialer_connection", "[plug.dialer]connection", 30, fenlerenView.fenlerenViewControlTypes.Combobox, _connection + "|" + strconn),
            };

            return secs;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            _connection = ConfigParser.Instance.ReadConfigValue("dialer_connection", _connection);

        }

        public void CloseConfig()
        {
        }

        #endregion
    }
}
