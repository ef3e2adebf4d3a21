/*
 * Challenge filter for incoming messages. When it is enabled, the first message from an auto-added
 * contact is held in _waitmessages, the contact is flagged AntiSpamBlock, and a request text is
 * sent back. That contact's next message decides the outcome. If it contains the reply word, the
 * contact is marked passed and the held message is delivered to the UI. Otherwise a fail text is
 * sent and the contact is removed. Stop unsubscribes and removes every contact that still carries
 * the block flag. The texts and the on/off switch are read by ReadConfig and shown by StartConfig.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using dalreNor.Controls;
using dalreNor.Core;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace dalreNor.Plugins.AntiSpam
{
    public class AntiSpamPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        public AntiSpamPlugin()
        {
        }

        /// <summary>
        /// These defaults stay in use until ReadConfig replaces them. Each is passed back to
        /// ReadConfigValue as its fallback, except the switch, which falls back to false.
        /// </summary>
        private bool _enable_antispam = false;
        private string _authrequest = "Please, type 'antispam' to pass through my anti-spam filter";
        private string _authreply = "antispam";
        private string _authpassed = "Thanks, your messages will be delivered.";
        private string _authfail = "Spamers - must die! :)";

        public void Start()
        {
            // The handler is attached before ReadConfig runs, and it returns early while
            // _enable_antispam is still false.
            Global.NotifyQueue.OnIncomingMessage += NotifyQueue_OnIncomingMessage;
            ReadConfig();

        }

        /// <summary>
        /// Maps a contact ID to the one message held back from that contact while it answers the
        /// request.
        /// </summary>
        private Hashtable _waitmessages = new Hashtable();

        private void SendMessage(ContactItem to, string text)
        {
            // Replies go straight to onOutgoingMessage, so the empty-text check and the
            // OnSendingMessage handlers are skipped for them.
            dalreNorMessage msg = new dalreNorMessage();

            msg.DenyWriteToHistory = true;
            msg.DenyInterfaceShow = true;

            msg.direction = dalreNorMessageDirection.Outgoing;
            msg.tomsg = to;
            msg.msgtext = text;

            Global.NotifyQueue.onOutgoingMessage(msg);
        }

        private void NotifyQueue_OnIncomingMessage(object eventdata)
        {
            if (!_enable_antispam)
                return;

            dalreNorMessage msg = (dalreNorMessage)eventdata;
            
            // skip notification messages
            if (msg.type == dalreNorMessageType.InfoReply)
                return;

            // The flags live in the contact's options as strings, written with Boolean.TrueString
            // or Boolean.FalseString.
            bool autoadded = msg.frommsg.options.AsBool("AutoAdded");
            bool blocked = msg.frommsg.options.AsBool("AntiSpamBlock");
            bool passed = msg.frommsg.options.AsBool("AntiSpamPassed");

            // A contact that passed once is never filtered again.
            if (passed)
            {
                return;
            }

            // Only the first message from an unblocked auto-added contact is held. Contacts that
            // were not auto-added fall to the else branch, find no held message, and return at the
            // null check.
            if (autoadded && !blocked)
            {
                msg.frommsg.options["AntiSpamBlock"] = Boolean.TrueString;

                _waitmessages.Add(msg.frommsg.ID, msg);

                // This keeps onIncomingMessage from forwarding the held message to
                // onReceiveMessage.
                msg.DropMessage = true;

                SendMessage(msg.frommsg, _authrequest);
            }
            else
            {
                // The Hashtable indexer gives null for a contact with no held message.
                dalreNorMessage waitmsg = (dalreNorMessage)_waitmessages[msg.frommsg.ID];

                if (waitmsg == null)
                    return;

                // The held entry is cleared before the answer is judged, so the contact gets only
                // one try.
                _waitmessages.Remove(msg.frommsg.ID);

                // This is a case-sensitive substring test. With the reply "antispam", the text "ok
                // antispam" passes and "AntiSpam" does not.
                if (msg.msgtext.IndexOf(_authreply) != -1)
                {
                    SendMessage(msg.frommsg, _authpassed);

                    msg.frommsg.options["AntiSpamBlock"] = Boolean.FalseString;
                    msg.frommsg.options["AntiSpamPassed"] = Boolean.TrueString;

                    // The answer itself is dropped. Only the held message reaches the UI, and it
                    // goes through onReceiveMessage directly, bypassing the OnIncomingMessage
                    // handlers.
                    msg.DropMessage = true;

                    // process waiting message
                    Global.NotifyQueue.onReceiveMessage(waitmsg);
                }
                else
                {
                    SendMessage(msg.frommsg, _authfail);

                    // The failed answer is dropped, and the sender leaves the contact list with no
                    // second try.
                    msg.DropMessage = true;

                    // Drop AntiSpam Block user
                    Global.Contacts.Remove(msg.frommsg);
                }
            }
        }

        public string Name()
        {
            return "AntiSpam 01.02.2007";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnIncomingMessage -= NotifyQueue_OnIncomingMessage;

            // remove blocked users from contact group on exit

            Hashtable remlist = new Hashtable();

            foreach (ContactItem ci in Global.Contacts.Items)
            {
                // Contacts still carrying the block flag set above are removed on exit.
                if (ci.options.AsBool("AntiSpamBlock"))
                    remlist.Add(ci, ci);
            }

            // Contacts are removed in a second loop so that Global.Contacts is not changed while
            // its Items are being enumerated.
            foreach (ContactItem ci in remlist.Keys)
            {
                Global.Contacts.Remove(ci);
            }
        }

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section secs = new fenlerenViewTreeSettings_Section();

            secs.name = ConfigParser.Instance.GetLangValue("[plug.antispam]antispamtab");

            // Each text setting is a pair: a Textbox item under the same config key that
            // ReadConfig reads, and a None item that carries the language label. The enable switch
            // is a single Checkbox item.
            secs.value = new string[] {
                ConfigParser.Instance.ConstructCItem(secs.name, "plug_antispam_authfail", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, _authfail),
                ConfigParser.Instance.ConstructCItem(secs.name, "", "[plug.antispam]authfail", 1, fenlerenView.fenlerenViewControlTypes.None, ""),

                ConfigParser.Instance.ConstructCItem(secs.name, "plug_antispam_authpassed", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, _authpassed),
                ConfigParser.Instance.ConstructCItem(secs.name, "", "[plug.antispam]authpassed", 1, fenlerenView.fenlerenViewControlTypes.None, ""),

                ConfigParser.Instance.ConstructCItem(secs.name, "plug_antispam_authreply", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, _authreply),
                ConfigParser.Instance.ConstructCItem(secs.name, "", "[plug.antispam]reply", 1, fenlerenView.fenlerenViewControlTypes.None, ""),

                ConfigParser.Instance.ConstructCItem(secs.name, "plug_antispam_authrequest", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, _authrequest),
                ConfigParser.Instance.ConstructCItem(secs.name, "", "[plug.antispam]request", 1, fenlerenView.fenlerenViewControlTypes.None, ""),

                ConfigParser.Instance.ConstructCItem(secs.name, "plug_antispam_enable", "[plug.antispam]enable", 10, fenlerenView.fenlerenViewControlTypes.Checkbox,
                    _enable_antispam.ToString()),
            };

            return secs;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            _authrequest = ConfigParser.Instance.ReadConfigValue("plug_antispam_authrequest", _authrequest);
            _authreply = ConfigParser.Instance.ReadConfigValue("plug_antispam_authreply", _authreply);
            _authpassed = ConfigParser.Instance.ReadConfigValue("plug_antispam_authpassed", _authpassed);
            _authfail = ConfigParser.Instance.ReadConfigValue("plug_antispam_authfail", _authfail);
            // Unlike the text values, the switch ignores its current value and falls back to
            // false.
            _enable_antispam = ConfigParser.Instance.ReadBoolValue("plug_antispam_enable", false);
        }

        public void CloseConfig()
        {
        }

    }
}
