using System;

namespace dalreNor.Core
{
    public delegate void dalreNorEvent(object eventdata);

    public enum dalreNorMessageDirection
    {
        Incoming,
        Outgoing,
        HistIncoming,
        HistOutgoing
    }

    /// <summary>
    /// Incoming is the ordinary chat message, the only type History logs.
    /// </summary>
    public enum dalreNorMessageType
    {
        Incoming = 0,
        InfoReply,
        StatusText
    }

    /// <summary>
    /// Silent messages raise no balloon, sound or vibration.
    /// </summary>
    public enum dalreNorMessageNotificationType
    {
        Normal = 0,
        Silent
    }

    /// <summary>
    /// The order of Global.StatusString: the value indexes it.
    /// </summary>
    public enum dalreNorProtocolStatus
    {
        Offline = 0,
        Online,
        Away,
        DND,
        NA,
        Occupied,
        FreeForChat,
        Invisible,
        Eating,
        Evil,
        Depression,
        House,
        Working
    }

    public enum dalreNorProtocolState
    {
        ContactsChanged,
        ConnectingState,
        ChangeProtocolState
    }

    public enum dalreNorNetworkStatus
    {
        NetworkError,
        ProtocolError
    }

    /// <summary>
    /// A message between the protocols, the plugins and the interface. tomsg is the conversation
    /// for Outgoing and HistOutgoing, frommsg otherwise; a non-empty networktext is sent instead
    /// of msgtext.
    /// </summary>
    public class dalreNorMessage
    {
        public ContactItem frommsg;
        public ContactItem tomsg;
        public string msgtext = string.Empty;
        public string msgtime = string.Empty;
        public string networktext = string.Empty;
        public dalreNorMessageDirection direction;
        public dalreNorMessageType type;
        public dalreNorMessageNotificationType InterfaceNotification;
        public dalreNorContactInfo info;
        public bool DropMessage;
        public bool DenyInterfaceShow;
        public bool InterfaceShow;
        public bool DenyProtocolSend;
        public bool DenyWriteToHistory;
    }

    /// <summary>
    /// A contact's details for an InfoReply; a non-empty other replaces the field list.
    /// </summary>
    public class dalreNorContactInfo
    {
        public ContactItem ci;
        public string nickname = "", first = "", last = "", email = "", city = "", state = "", phone = "",
            fax = "", street = "", cellular = "", zip = "", other = "", ExtendedInfo = "", StatusText = "";
    }

    /// <summary>
    /// A protocol notice. message is a language key for ConnectingState, data the own status for
    /// ChangeProtocolState; for "ICQ" idata holds the packet counters.
    /// </summary>
    public class dalreNorProtocolStatusMessage
    {
        public dalreNorProtocolState status;
        public string protocol = string.Empty;
        public string message = string.Empty;
        public dalreNorProtocolStatus data;
        public int[] idata = new int[2];
    }

    /// <summary>
    /// ErrorString is shown as the language value of "[error]" + ErrorString.
    /// </summary>
    public class dalreNorNetworkErrorMessage
    {
        public dalreNorNetworkStatus status;
        public string protocol = string.Empty;
        public string ErrorString = string.Empty;
    }
}
