/*
 * Central event hub. Each trigger method raises its matching event through PostMessage, which
 * calls every subscriber on its own and logs any exception, so one failing handler does not stop
 * the rest. Incoming and sending messages pass through two stages. Empty text stops the message at
 * once. Handlers of the first event may then set DropMessage to keep it from the second event,
 * which is the UI receive stage for incoming messages and the network outgoing stage for outgoing
 * ones.
 */
using System;

namespace dalreNor.Core
{
    public class dalreNorNotifyQueue
    {
        public event dalreNorEvent OnIncomingMessage;

        public event dalreNorEvent OnReceiveMessage;

        public event dalreNorEvent OnSendingMessage;

        public event dalreNorEvent OnOutgoingMessage;

        public event dalreNorEvent OnNetworkError;

        public event dalreNorEvent OnProtocolNotify;

        public event dalreNorEvent OnContactChangeStatus;

        public event dalreNorEvent OnCreateContactDialog;

        public event dalreNorEvent OnAfterCreateContactDialog;

        public event dalreNorEvent OnCloseContactDialog;

        public event dalreNorEvent OnAddContact;

        public event dalreNorEvent OnReloadConfig;

        public event dalreNorEvent OnAfterInitPlugins;

        public event dalreNorEvent OnAfterLoadConfig;

        public dalreNorNotifyQueue()
        {

        }

        /// <summary>
        /// A null target means no subscribers, so nothing is called.
        /// </summary>
        private void PostMessage(object eventdata, dalreNorEvent target)
        {
            if (target == null)
                return;

            // Handlers are called one at a time from the invocation list. A throw is caught per
            // handler and written with ConfigParser.ALog, and the loop goes on with the next
            // handler.
            foreach (dalreNorEvent del in target.GetInvocationList())
			{
                try
				{
                    del(eventdata);
				}
                catch (Exception e)
				{
                    ConfigParser.Instance.ALog(e.Message);
                }
            }
        }

        #region Event Trigger functions

        public void onIncomingMessage(object eventdata)
        {
            // The cast throws if eventdata is not a dalreNorMessage.
            dalreNorMessage msg = (dalreNorMessage)eventdata;

            // Only an exactly empty text is stopped here. A null msgtext does not equal
            // string.Empty and goes on.
            if (msg.msgtext == string.Empty)
                return;

            PostMessage(eventdata, OnIncomingMessage);

            // DropMessage is read after all OnIncomingMessage handlers have run. The anti-spam
            // handler sets it to hold a message back from the UI.
            if (msg.DropMessage)
                return;

            onReceiveMessage(msg); // Send Message to UI
        }

        public void onReceiveMessage(object eventdata)
        {
            PostMessage(eventdata, OnReceiveMessage);
        }

        public void onSendingMessage(object eventdata)
        {
            dalreNorMessage msg = (dalreNorMessage)eventdata;

            // This is the same empty-text check as on the incoming side, applied before any
            // OnSendingMessage handler runs.
            if (msg.msgtext == string.Empty)
                return;

            PostMessage(eventdata, OnSendingMessage);

            // A handler that sets DropMessage keeps the message from the network stage.
            if (msg.DropMessage)
                return;

            onOutgoingMessage(msg); // Send Message to Network
        }

        /// <summary>
        /// Calling this directly skips both the empty-text check and the OnSendingMessage stage.
        /// Plugin replies are sent this way.
        /// </summary>
        public void onOutgoingMessage(object eventdata)
        {
            PostMessage(eventdata, OnOutgoingMessage);
        }

        public void onNetworkError(object eventdata)
        {
            PostMessage(eventdata, OnNetworkError);
        }

        public void onProtocolNotify(object eventdata)
        {
            PostMessage(eventdata, OnProtocolNotify);
        }

        public void onContactChangeStatus(object eventdata)
        {
            PostMessage(eventdata, OnContactChangeStatus);
        }

        public void onCreateContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnCreateContactDialog);
        }

        public void onAfterCreateContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnAfterCreateContactDialog);
        }

        public void onCloseContactDialog(object eventdata)
        {
            PostMessage(eventdata, OnCloseContactDialog);
        }

        public void onAddContact(object eventdata)
        {
            PostMessage(eventdata, OnAddContact);
        }

        public void onReloadConfig(object eventdata)
        {
            PostMessage(eventdata, OnReloadConfig);
        }

        public void onAfterInitPlugins(object eventdata)
        {
            PostMessage(eventdata, OnAfterInitPlugins);
        }

        public void onAfterLoadConfig(object eventdata)
        {
            PostMessage(eventdata, OnAfterLoadConfig);
        }

        #endregion
    }

}
