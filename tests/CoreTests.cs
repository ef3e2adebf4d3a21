/*
 * Unit tests of the core model that run without the App fixture. They use whatever
 * ConfigParser.Instance holds, plus fresh ContactList2, fenlerenViewTree and dalreNorNotifyQueue
 * objects. Each test drives a save-and-load or build-and-inspect cycle and asserts on what comes
 * back.
 */
using System;
using System.Drawing;
using System.IO;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Xunit;

namespace callaNix.Tests
{
    /// <summary>
    /// The core model: settings, language, contacts database, contact tree, notify queue rules.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Read through Instance on each use rather than cached, since App fixtures swap the
        /// singleton by reflection in App.Started.
        /// </summary>
        static ConfigParser cfg
        {
            get { return ConfigParser.Instance; }
        }

        [Fact]
        public void SettingsAndLanguageRoundTripThroughTheirFiles()
        {
            cfg["core_test_text"] = "a=b\\c\r\nline2";
            // An absent key read with a default gives the default and also stores it, as the fresh
            // parser shows: 7 comes back as "7" and true as "True".
            Assert.Equal(7, cfg.ReadIntValue("core_test_int", 7));
            Assert.True(cfg.ReadBoolValue("core_test_bool", true));
            // As when the settings view closes: the save drops the first-run mark.
            cfg.isFirstRun = false;
            cfg.Save();
            try
            {
                // A fresh parser reads what Save wrote.
                ConfigParser again = (ConfigParser)Activator.CreateInstance(typeof(ConfigParser), true);
                // The backslash, equals sign and CRLF in the value survive the file unchanged.
                Assert.Equal("a=b\\c\r\nline2", again["core_test_text"]);
                Assert.Equal("7", again["core_test_int"]);
                Assert.Equal("True", again["core_test_bool"]);
                Assert.Null(again["core_test_absent"]);
                Assert.False(again.isFirstRun);
                Assert.Equal("127.0.0.1", again["icq_server"]);
            }
            finally
            {
                // Runs even when an assertion above fails, setting the test keys to null on the
                // shared instance and saving again.
                cfg["core_test_text"] = null;
                cfg["core_test_int"] = null;
                cfg["core_test_bool"] = null;
                cfg.Save();
            }

            Assert.Equal("Contacts", cfg.GetLangValue("[tab]Contacts"));
            // An unknown key gives back the key itself, not null.
            Assert.Equal("[core]absent", cfg.GetLangValue("[core]absent"));
            string lang = Path.GetTempFileName();
            // The file holds a backslash followed by n, which the loader turns into a newline.
            File.WriteAllText(lang, "[core]merged=Merged\\nline\n");
            cfg.LoadLangDataFile(lang);
            // A missing file throws nothing and keeps what the first load merged; the check below
            // comes after both loads.
            cfg.LoadLangDataFile(lang + ".absent");
            File.Delete(lang);
            Assert.Equal("Merged\nline", cfg.GetLangValue("[core]merged"));
        }

        [Fact]
        public void ContactsDatabaseDropsAutoAddedUnlessAsked()
        {
            ContactList2 list = new ContactList2();
            ContactItem bob = App.Contact("111", "Bob\tthe\r\nbuilder", "Friends", dalreNorProtocolStatus.Online);
            ContactItem stranger = App.Contact("222", "Stranger", "", dalreNorProtocolStatus.Offline);
            stranger.options["AutoAdded"] = bool.TrueString;
            list.Add(bob);
            list.Add(stranger);
            // IDs must be unique: a second contact with ID 111 throws ArgumentException.
            Assert.Throws<ArgumentException>(() => list.Add(App.Contact("111", "Bob", "", dalreNorProtocolStatus.Offline)));
            // An empty group with tag 5 checks that groups are saved without contacts.
            list.Groups["Empty"] = new ContactList().AddNewGroup("Empty", 5);
            string path = Path.GetTempFileName();
            try
            {
                // With false, contacts marked AutoAdded are left out, so only Bob, with his tab
                // and CRLF name, is written.
                list.Save(path, false);
                ContactList2 loaded = new ContactList2();
                loaded.Load(path);
                Assert.Single(loaded.Items);
                // Loaded contacts are found by Proto, a backslash and ID.
                ContactItem ci = loaded.Find("ICQ\\111");
                Assert.Equal("Bob\tthe\r\nbuilder", ci.DisplayName);
                Assert.Equal("Friends", ci.options["GroupName"]);
                // Bob was saved Online but loads Offline.
                Assert.Equal(dalreNorProtocolStatus.Offline, ci.status);
                Assert.Equal(5UL, ((GroupNode)loaded.Groups["Empty"]).gtag);

                list.Save(path, true);
                // A list that held one contact has two after this load, not three, so Load
                // replaces its items.
                loaded.Load(path);
                Assert.Equal(2, loaded.Items.Count);
                // A missing file leaves the list empty instead of throwing.
                loaded.Load(path + ".absent");
                Assert.Empty(loaded.Items);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TreeLoadGroupsContactsHidesOfflineKeepsOpenChats()
        {
            ContactList2 list = new ContactList2();
            ContactItem a = App.Contact("1", "Ann", "Friends", dalreNorProtocolStatus.Online);
            ContactItem b = App.Contact("2", "Ben", "Friends", dalreNorProtocolStatus.Offline);
            ContactItem c = App.Contact("3", "Cid", "", dalreNorProtocolStatus.Away);
            list.Add(a);
            list.Add(b);
            list.Add(c);
            ContactIFace chat = new ContactIFace();
            // An open chat on Ann: the rebuild must keep this interface object and its dialog,
            // only pointing it at the new nodes.
            chat.dialog = new dalreNorDialog();
            a["interface"] = chat;

            fenlerenViewTree tree = new fenlerenViewTree(new Rectangle(0, 0, 200, 200), 16);
            // With true, offline contacts are hidden. Nodes is one flat list in which each group
            // node is followed by its contacts.
            list.Load(tree, true, false);

            // Groups sorted by name, each followed by its contacts; no group goes to "General".
            Assert.Equal(5, tree.Nodes.Count);
            GroupNode friends = (GroupNode)tree.Nodes[0].Tag;
            Assert.True(tree.Nodes[0].IsGroup);
            Assert.StartsWith("<b>Friends</b>", tree.Nodes[0].Text);
            Assert.Equal(2, tree.Nodes[0].ChildCount);
            Assert.Equal(1, friends.Online);
            Assert.Equal(2, friends.Total);
            Assert.Same(a, tree.Nodes[1].Tag);
            Assert.Same(b, tree.Nodes[2].Tag);
            Assert.Equal("General", ((GroupNode)tree.Nodes[3].Tag).Key);
            Assert.Same(c, tree.Nodes[4].Tag);
            // The node image is the contact's base index shifted by the status value.
            Assert.Equal(c.ImageIndex + (int)dalreNorProtocolStatus.Away, tree.Nodes[4].ImageIndex);

            Assert.False(tree.Nodes[2].Visible);
            Assert.True(tree.Nodes[1].Visible);
            Assert.Same(chat, a["interface"]);
            Assert.NotNull(chat.dialog);
            Assert.Same(tree.Nodes[1], chat.node);
            Assert.Same(tree.Nodes[0], chat.group);
            Assert.Same(friends, chat.group_node);

            list.Load(tree, false, false);
            // With false, offline contacts are shown, and Ben, who had no chat, now has an
            // interface holding his node.
            Assert.True(((ContactIFace)b["interface"]).node.Visible);
        }

        [Fact]
        public void HeldAndEmptyMessagesAreNotDelivered()
        {
            dalreNorNotifyQueue queue = new dalreNorNotifyQueue();
            int incoming = 0, received = 0, sent = 0;
            queue.OnIncomingMessage += delegate(object m) { incoming++; ((dalreNorMessage)m).DropMessage = ((dalreNorMessage)m).msgtext == "hold"; };
            queue.OnReceiveMessage += delegate(object m) { received++; };
            queue.OnOutgoingMessage += delegate(object m) { sent++; };

            dalreNorMessage msg = new dalreNorMessage();
            // A message with no text raises no event on either path.
            queue.onIncomingMessage(msg);
            queue.onSendingMessage(msg);
            Assert.Equal(0, incoming + received + sent);

            msg.msgtext = "hold";
            // The handler sets DropMessage, so the queue stops before OnReceiveMessage.
            queue.onIncomingMessage(msg);
            Assert.Equal(1, incoming);
            Assert.Equal(0, received);

            // A new message, because the held one still has DropMessage set.
            msg = new dalreNorMessage();
            msg.msgtext = "hi";
            queue.onIncomingMessage(msg);
            queue.onSendingMessage(msg);
            Assert.Equal(1, received);
            Assert.Equal(1, sent);
        }
    }
}
