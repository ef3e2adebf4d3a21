using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using callaNix.Tests;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Xunit;

/// <summary>
/// The drawn views on a shown form: contact tree, chat log, settings tree.
/// </summary>
public class ViewTests
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    static Form Show(Control c)
    {
        Form f = new Form();
        f.ClientSize = c.Size;
        f.Controls.Add(c);
        f.Show();
        return f;
    }

    static Bitmap Strip()
    {
        Bitmap b = new Bitmap(256, 64);
        using (Graphics g = Graphics.FromImage(b))
            g.Clear(Color.Magenta);
        return b;
    }

    /// <summary>The top of the block as the view lays it out.</summary>
    static int Top(fenlerenView v, fenlerenViewBlock block)
    {
        ImgsViewBlockCollection blocks = (ImgsViewBlockCollection)typeof(fenlerenView).GetField("blocks", Hidden).GetValue(v);
        int[] tops = (int[])typeof(fenlerenView).GetField("tops", Hidden).GetValue(v);
        for (int i = 0; i < blocks.Count; i++)
            if (blocks[i] == block)
                return tops[i];
        return -1;
    }

    /// <summary>Runs the layout on a thread of its own and fails if it throws or does not end.</summary>
    static void Ends(ThreadStart layout)
    {
        Exception error = null;
        Thread t = new Thread(delegate() { try { layout(); } catch (Exception e) { error = e; } });
        t.IsBackground = true;
        t.Start();
        Assert.True(t.Join(20000), "the layout does not end");
        Assert.Null(error);
    }

    static int ContentWidth(fenlerenView v)
    {
        return (int)typeof(fenlerenView).GetProperty("ContentWidth", Hidden).GetValue(v, null);
    }

    static fenlerenViewTreeNode Node(fenlerenViewTree tree, fenlerenViewTreeNode group, string text)
    {
        fenlerenViewTreeNode n = new fenlerenViewTreeNode();
        n.Text = text;
        n.Tag = text;
        n.ImageIndex = 17;
        if (group == null)
        {
            n.IsGroup = true;
            tree.Nodes.Add(n);
        }
        else
            group.Add(n);
        return n;
    }

    static fenlerenViewBlock Last(fenlerenViewTreeNode n)
    {
        return n.blocks[n.blocks.Count - 1];
    }

    [Fact]
    public void TwoColumnsPairContacts_NodesAddedWithoutARefreshAreLaidOutOnPaint()
    {
        fenlerenViewTree tree = new fenlerenViewTree(new Rectangle(0, 0, 240, 300), 16);
        tree.Images = Strip();
        using (Form f = Show(tree))
        {
            fenlerenViewTreeNode friends = Node(tree, null, "<b>Friends</b> (0/2)");
            fenlerenViewTreeNode alice = Node(tree, friends, "Alice");
            fenlerenViewTreeNode bob = Node(tree, friends, "Bob");
            fenlerenViewTreeNode work = Node(tree, null, "<b>Work</b> (0/2)");
            fenlerenViewTreeNode carol = Node(tree, work, "Carol");
            fenlerenViewTreeNode dave = Node(tree, work, "Dave");
            tree.ColumnsCount = 1;
            Assert.True(Top(tree, Last(bob)) > Top(tree, Last(alice)));

            // Two columns: contacts pair up on one row; the last contact with only a hidden one
            // after it keeps a row of its own.
            tree.ColumnsCount = 2;
            Assert.Equal(Top(tree, Last(alice)), Top(tree, Last(bob)));
            Assert.Equal(0, Last(alice).HOffset);
            Assert.True(Last(alice).ClientRectangle.Right <= bob.blocks[0].ClientRectangle.X);
            dave.Visible = false;
            tree.RefreshItems();
            Assert.True(Last(carol).HOffset > 0);

            // A node added without a refresh is laid out by the next paint.
            fenlerenViewTreeNode eve = Node(tree, work, "Eve");
            using (Bitmap b = new Bitmap(240, 300))
            using (Graphics g = Graphics.FromImage(b))
                tree.GetType().GetMethod("OnPaint", Hidden).Invoke(tree, new object[] { new PaintEventArgs(g, tree.ClientRectangle) });
            Assert.True(eve.blocks.Count > 0);
        }

        // A list so narrow that the status image leaves the name no room.
        Ends(delegate
        {
            fenlerenViewTree narrow = new fenlerenViewTree(new Rectangle(0, 0, 240, 300), 16);
            narrow.Images = Strip();
            narrow.Width = 240 - ContentWidth(narrow) + 24;
            Node(narrow, Node(narrow, null, "<b>G</b>"), "Alice");
            narrow.RefreshItems();
        });
    }

    static dalreNorMessage Message(ContactItem from, ContactItem to, string text, dalreNorMessageDirection dir)
    {
        dalreNorMessage m = new dalreNorMessage();
        m.frommsg = from;
        m.tomsg = to;
        m.msgtime = "12:00";
        m.msgtext = text;
        m.direction = dir;
        return m;
    }

    static ImgsViewBlockCollection Blocks(ImgsChatDialogControl log)
    {
        return (ImgsViewBlockCollection)typeof(fenlerenView).GetField("blocks", Hidden).GetValue(log.getControl());
    }

    /// <summary>The top of the log's last block that holds the text.</summary>
    static int Top(ImgsChatDialogControl log, string text)
    {
        ImgsViewBlockCollection blocks = Blocks(log);
        for (int i = blocks.Count - 1; i >= 0; i--)
            if (blocks[i].Text.Contains(text))
                return Top((fenlerenView)log.getControl(), blocks[i]);
        return -1;
    }

    [Fact]
    public void ChatLogShowsMessagesWithSmileysAndGivesTheTappedMessage()
    {
        new fenlerenDefaultDialogCreator();
        ContactItem bob = new ContactItem();
        bob.DisplayName = "Bob";
        ContactItem me = new ContactItem();
        me.DisplayName = "You";
        ImgsChatDialogControl log = Global.RegisteredDialogs.CreateDialog("no such style", bob);
        log.InitControl(new Rectangle(0, 0, 240, 200));
        using (Form f = Show(log.getControl()))
        {
            log.AddMessage(Message(bob, me, ":) hello", dalreNorMessageDirection.Incoming));
            log.AddMessage(Message(me, bob, "hi;)", dalreNorMessageDirection.Outgoing));
            ImgsViewBlockCollection blocks = Blocks(log);
            string images = string.Empty;
            fenlerenViewBlock hello = null;
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].Type == fenlerenViewBlockType.Image)
                    images += blocks[i].Text;
                if (blocks[i].Text.Contains("hello"))
                    hello = blocks[i];
            }
            Assert.Equal(":);)", images);

            Assert.Null(log.SelectedText);
            App.Tap((fenlerenView)log.getControl(), hello);
            Assert.Equal(":) hello", log.SelectedText);
            log.SelectedText = string.Empty;
            Assert.Null(log.SelectedText);

            // Two smileys in a row leave the line end of the message before them alone.
            log.Clear();
            log.AddMessage("hello", dalreNorMessageType.InfoReply);
            log.AddMessage(":) :)", dalreNorMessageType.StatusText);
            Assert.True(Blocks(log)[0].HOffset > 0);
        }

        // The other style draws a header line and the text below it.
        ImgsChatDialogControl skype = Global.RegisteredDialogs.CreateDialog("skype", bob);
        skype.InitControl(new Rectangle(0, 0, 240, 200));
        skype.AddMessage(Message(bob, me, "hello", dalreNorMessageDirection.Incoming));
        ImgsViewBlockCollection sk = Blocks(skype);
        Assert.Equal("Bob ", sk[1].Text);
        Assert.True(sk[1].HOffset > 0);
        Assert.Equal("hello ", sk[sk.Count - 1].Text);
        skype.getControl().Dispose();

        // A line filled up to a smiley that wraps, then a word longer than a line; a word that
        // only starts like an image code is text.
        Ends(delegate
        {
            ImgsChatDialogControl full = Global.RegisteredDialogs.CreateDialog("default", bob);
            full.InitControl(new Rectangle(0, 0, 240, 200));
            fenlerenView v = (fenlerenView)full.getControl();
            Font font = ((fenlerenViewTemplate)v.templates[1]).DefaultFont;
            string fill = "a";
            using (Bitmap b = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(b))
                while (g.MeasureString(fill + "a ", font).Width <= ContentWidth(v))
                    fill += "a";
            full.AddMessage(fill + " :) " + new string('W', 60), dalreNorMessageType.InfoReply);
            full.AddMessage("*IMGx *IMG1 hi", dalreNorMessageType.InfoReply);
            Assert.Equal("*IMGx ", Blocks(full)[Blocks(full).Count - 1].Text.Substring(0, 6));
            v.Dispose();
        });

        // A message of two lines gives each line a row of its own, and the next message's first
        // row (its time, the last "12:00") comes below them, in both styles.
        foreach (string style in new string[] { "default", "skype" })
        {
            ImgsChatDialogControl two = Global.RegisteredDialogs.CreateDialog(style, bob);
            two.InitControl(new Rectangle(0, 0, 240, 200));
            two.AddMessage(Message(bob, me, "line one\nline two", dalreNorMessageDirection.Incoming));
            two.AddMessage(Message(me, bob, "next", dalreNorMessageDirection.Outgoing));
            Assert.True(Top(two, "line one") < Top(two, "line two"), style);
            Assert.True(Top(two, "line two") < Top(two, "12:00"), style);
            two.getControl().Dispose();
        }
    }

    static fenlerenViewTreeSettingsData Row(fenlerenViewTreeSettings s, string caption)
    {
        for (int i = 0; i < s.Nodes.Count; i++)
            if (s.Nodes[i].Text == caption)
                return (fenlerenViewTreeSettingsData)s.Nodes[i].Tag;
        return null;
    }

    [Fact]
    public void SettingsRowsShowTheStoredValue_APasswordMaskedButKept()
    {
        ConfigParser cfg = ConfigParser.Instance;
        cfg["view_test_text"] = "stored";
        fenlerenViewTreeSettings s = new fenlerenViewTreeSettings(new Rectangle(0, 0, 240, 300), 16);
        s.Images = Strip();
        using (Form f = Show(s))
        {
            s.AddSettingsNode(new string[] { "Main|view_test_text|Text|30|2|default",
                cfg.ConstructCItem("Main", "view_test_pass", "Pass", 30, fenlerenViewControlTypes.PasswordText, "secret") });
            s.ForceRefreshItems();
            Assert.Equal("stored", Row(s, "Text").control_block.Text);
            Assert.Equal("******", Row(s, "Pass").control_block.Text);
            // The label starts right of the indent kept for the rows of a page.
            Assert.Equal(s.ChildNodesOffset, Row(s, "Text").node.blocks[0].ClientRectangle.X);
            s.ReadSettings();
            Assert.Equal("secret", Row(s, "Pass").selected_value);
        }
        cfg["view_test_text"] = null;
    }
}
