using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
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

    /// <summary>A point inside the block as the view lays it out.</summary>
    static Point At(fenlerenView v, fenlerenViewBlock block)
    {
        ImgsViewBlockCollection blocks = (ImgsViewBlockCollection)typeof(fenlerenView).GetField("blocks", Hidden).GetValue(v);
        int[] tops = (int[])typeof(fenlerenView).GetField("tops", Hidden).GetValue(v);
        for (int i = 0; i < blocks.Count; i++)
            if (blocks[i] == block)
                return new Point(block.ClientRectangle.X + block.OffsetLeft + 2, tops[i] + 2);
        return new Point(-1, -1);
    }

    static void Tap(fenlerenView v, fenlerenViewBlock block, int clicks)
    {
        Point p = At(v, block);
        v.GetType().GetMethod("OnMouseDown", Hidden).Invoke(v, new object[] { new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0) });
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
    public void J10_ContactTreeSelectsCollapsesFiltersAndShowsOneOrTwoColumns()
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
            Assert.Equal(4, tree.Nodes.GetIndex(carol));
            Assert.Equal(2, work.ChildCount);
            int changes = 0;
            fenlerenViewTreeNode opened = null;
            tree.OnSelectedNodeChanged += delegate { changes++; };
            tree.OnDoubleClick += delegate { opened = tree.SelectedNode; };
            tree.ColumnsCount = 1;
            Assert.True(At(tree, Last(bob)).Y > At(tree, Last(alice)).Y);

            Tap(tree, alice.blocks[1], 1);
            Assert.Same(alice, tree.SelectedNode);
            Assert.Equal(1, changes);
            Tap(tree, alice.blocks[1], 2);
            Assert.Same(alice, opened);
            tree.GetType().GetMethod("OnKeyDown", Hidden).Invoke(tree, new object[] { new KeyEventArgs(Keys.Down) });
            Assert.Same(bob, tree.SelectedNode);

            int workTop = At(tree, work.blocks[0]).Y;
            Tap(tree, friends.blocks[1], 1);
            Assert.True(friends.Collapsed);
            Assert.False(alice.Visible);
            Assert.True(At(tree, work.blocks[0]).Y < workTop);
            Tap(tree, friends.blocks[1], 1);
            Assert.Equal(workTop, At(tree, work.blocks[0]).Y);

            // The filter hides other contacts, and then their empty group.
            tree.NodeFilter = "CAR";
            Assert.False(alice.Visible);
            Assert.True(carol.Visible);
            Assert.Equal(0, friends.blocks.Count);
            tree.NodeFilter = "";

            // Two columns: contacts pair up on one row; the last contact with only a hidden one
            // after it keeps a row of its own.
            tree.ColumnsCount = 2;
            Assert.Equal(At(tree, Last(alice)).Y, At(tree, Last(bob)).Y);
            Assert.Equal(0, Last(alice).HOffset);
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

    [Fact]
    public void J4_J15_ChatLogShowsMessagesWithSmileysAndGivesTheTappedMessage()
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
            Tap((fenlerenView)log.getControl(), hello, 1);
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
    }

    static fenlerenViewTreeSettingsData Row(fenlerenViewTreeSettings s, string caption)
    {
        for (int i = 0; i < s.Nodes.Count; i++)
            if (s.Nodes[i].Text == caption)
                return (fenlerenViewTreeSettingsData)s.Nodes[i].Tag;
        return null;
    }

    static Control Editor(Control parent, Type type)
    {
        foreach (Control c in parent.Controls)
            if (c.GetType() == type && c.Visible)
                return c;
        return null;
    }

    [Fact]
    public void J13_J15_SettingsTreeShowsStoredValuesAndKeepsEditsMadeInPlace()
    {
        ConfigParser cfg = ConfigParser.Instance;
        cfg["view_test_text"] = "stored";
        fenlerenViewTreeSettings s = new fenlerenViewTreeSettings(new Rectangle(0, 0, 240, 300), 16);
        s.Images = Strip();
        using (Form f = Show(s))
        {
            s.AddSettingsNode(new string[] {
                cfg.ConstructCItem("Main", "view_test_bool", "Bool", 10, fenlerenViewControlTypes.Checkbox, "True"),
                "Main|view_test_text|Text|30|2|default",
                cfg.ConstructCItem("Main", "view_test_choice", "Choice", 30, fenlerenViewControlTypes.Combobox, "2|1|2"),
                cfg.ConstructCItem("Main", "view_test_pass", "Pass", 30, fenlerenViewControlTypes.PasswordText, "secret"),
                cfg.ConstructCItem("Main", "", "Caption", 1, fenlerenViewControlTypes.None, "") });
            s.ForceRefreshItems();
            fenlerenViewTreeSettingsData check = Row(s, "Bool"), text = Row(s, "Text"), choice = Row(s, "Choice"), pass = Row(s, "Pass");
            Assert.True(s.Nodes[0].IsGroup);
            Assert.Equal(fenlerenViewControlTypes.Textbox, text.ControlStyle);
            Assert.Equal("stored", text.control_block.Text);
            Assert.Equal("******", pass.control_block.Text);
            Assert.Equal(fenlerenViewControlTypes.Caption, Row(s, "Caption").ControlStyle);

            Tap(s, check.control_block, 1);
            Assert.Equal("False", check.selected_value);

            Tap(s, text.control_block, 1);
            TextBox box = (TextBox)Editor(s, typeof(TextBox));
            Assert.Equal("stored", box.Text);
            box.Text = "edited";
            Assert.Equal("edited", s.Text);
            s.Text += "!";

            Tap(s, choice.control_block, 1);
            Assert.Null(Editor(s, typeof(TextBox)));
            ComboBox list = (ComboBox)Editor(s, typeof(ComboBox));
            Assert.Equal("2", list.SelectedItem);
            list.SelectedIndex = 0;
            s.ReadSettings();
            Assert.Null(Editor(s, typeof(ComboBox)));
            Assert.Equal("edited!", text.selected_value);
            Assert.Equal("1", choice.selected_value);
            Assert.Equal("secret", pass.selected_value);
        }
        cfg["view_test_text"] = null;
    }
}
