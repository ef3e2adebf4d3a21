// Stand-in for OpenNETCF.Net.ConnectionManager (the Windows Mobile connection manager): the
// destinations are this machine's network interfaces, and a connect request reports OnConnect
// when the chosen interface (or, for the default, any interface) is up, else OnConnectionFailed.
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OpenNETCF.Net
{
    public enum ConnectionMode
    {
        Synchronous,
        Asynchronous
    }

    public class DestinationInfo
    {
        public string description = string.Empty;
        public Guid guid = Guid.Empty;
    }

    public class ConnectionManager
    {
        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;
        public event EventHandler OnConnectionFailed;

        public DestinationInfoCollection EnumDestinations()
        {
            DestinationInfoCollection list = new DestinationInfoCollection();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                DestinationInfo di = new DestinationInfo();
                di.description = ni.Name;
                di.guid = GuidOf(ni);
                list.Add(di);
            }
            return list;
        }

        /// <summary>Connects the default destination: any interface that is up.</summary>
        public void Connect()
        {
            Report(Guid.Empty, ConnectionMode.Asynchronous);
        }

        /// <summary>
        /// The exclusive argument is ignored and nothing is dialled here: the result only says
        /// whether a matching interface is already up, whereas the real connection manager asks the
        /// device to establish the connection.
        /// </summary>
        public void Connect(Guid destination, bool exclusive, ConnectionMode mode)
        {
            Report(destination, mode);
        }

        private void Report(Guid destination, ConnectionMode mode)
        {
            bool up = false;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((destination == Guid.Empty || GuidOf(ni) == destination) && IsUp(ni))
                    up = true;
            }
            EventHandler handler = up ? OnConnect : OnConnectionFailed;
            if (handler == null)
                return;
            if (mode == ConnectionMode.Asynchronous)
                ThreadPool.QueueUserWorkItem(delegate { handler(this, EventArgs.Empty); });
            else
                handler(this, EventArgs.Empty);
        }

        private static bool IsUp(NetworkInterface ni)
        {
            return ni.OperationalStatus == OperationalStatus.Up
                || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback;
        }

        private static Guid GuidOf(NetworkInterface ni)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(ni.Id)));
        }
    }
}
