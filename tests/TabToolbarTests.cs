/*
 * Drives the tab control and the toolbar through taps and code. One test switches tabs by tap and
 * by SelectedIndex and records the leave and enter events in order. Another checks that the
 * toolbar sits on the page's bottom edge and that the tab keeps the height it is given for the
 * on-screen keyboard. The last taps a status button whose menu picks an item.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using callaNix.Tests;
using dalreNor.Controls;
using Microsoft.WindowsCE.Forms;
using Xunit;

public class TabToolbarTests
{
    [Fact]
    public void TabsSwitchByTapAndCode_RemovingTheSelectedTabMovesTheSelection()
    {
        // Taps go to the fenlerenTabPanelEx child, the strip that draws the tab titles.
        fenlerenTab tab = new fenlerenTab();
        tab.Size = new Size(240, 200);
        Control strip = null;
        foreach (Control c in tab.Controls)
            if (c is fenlerenTabPanelEx)
                strip = c;
        // With no tab yet the strip paints empty and a tap selects nothing.
        using (Bitmap b = new Bitmap(240, 20))
        using (Graphics g = Graphics.FromImage(b))
            typeof(Control).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(strip, new object[] { new PaintEventArgs(g, strip.ClientRectangle) });
        App.Tap(strip, 3, 3);
        Assert.Null(tab.Selected);

        fenlerenTabItem contacts = tab.AddItem("Contacts", Color.Gray);
        fenlerenTabItem bob = tab.AddItem("Bob", Color.Silver);
        fenlerenTabItem carol = tab.AddItem("Carol", Color.Silver);
        ArrayList log = new ArrayList();
        // The handlers are attached after the tabs are added, so selecting the first tab logs
        // nothing.
        tab.BeforeSelectedIndexChanged += delegate { log.Add("leave " + tab.Selected.Text); };
        tab.SelectedIndexChanged += delegate { log.Add("enter " + tab.Selected.Text); };
        Assert.Same(contacts, tab.Selected);

        // Tapping 3 px inside Carol's title, at its LCoord, selects her and shows only her sheet.
        App.Tap(strip, carol.LCoord.X + 3, 3);
        Assert.Same(carol, tab.Selected);
        Assert.True(carol.tabsheet.Visible);
        Assert.False(contacts.tabsheet.Visible);

        // Bob is selected by index and then removed; the selection moves to Contacts at index 0,
        // not to Carol, as the log's last pair shows.
        tab.SelectedIndex = 1;
        tab.RemoveItem(bob);
        Assert.Same(contacts, tab.Selected);
        Assert.Equal(2, tab.ItemsCount());
        Assert.Equal(new string[] { "leave Contacts", "enter Carol", "leave Carol", "enter Bob", "leave Bob", "enter Contacts" },
            (string[])log.ToArray(typeof(string)));
    }

    [Fact]
    public void ToolbarLeavesThePagesWhole_AlsoWhenTheFormMakesRoomForTheKeyboard()
    {
        Form form = new Form();
        form.ClientSize = new Size(240, 300);
        fenlerenToolbar bar = new fenlerenToolbar(fenlerenToolbarType.Standart, form, new ImageList(), null);
        fenlerenTab tab = new fenlerenTab();
        tab.Size = form.ClientSize;
        Panel page = tab.AddItem("Contacts", Color.Gray).tabsheet;
        form.Controls.Add(tab);
        // The toolbar's top meets the page's bottom in form coordinates.
        Assert.Equal(bar.Top, tab.Top + page.Bottom);

        tab.Size = new Size(240, 300 - InputPanel.KeyboardHeight);
        Assert.Equal(300 - InputPanel.KeyboardHeight, tab.Height);
        form.Dispose();
    }

    [Fact]
    public void ToolbarTapRaisesButtonClickAndOpensTheStatusMenu()
    {
        Form form = new Form();
        fenlerenToolbar bar = new fenlerenToolbar(fenlerenToolbarType.Standart, form, new ImageList(), null);
        ContextMenu menu = new ContextMenu();
        GSMenuItem online = new GSMenuItem();
        online.Text = "Online";
        menu.MenuItems.Add(online);
        fenlerenToolbarButton icq = new fenlerenToolbarButton();
        icq.ButtonType = dalreNorToolBarButtonType.ProtocolState;
        icq.DropDownMenu = menu;
        bar.Insert(0, icq);

        fenlerenToolbarButton clicked = null;
        object picked = null;
        bar.ButtonClick += delegate(object s, fenlerenToolbarButton b) { clicked = b; };
        online.Click += delegate(object s, EventArgs e) { picked = s; };
        // The user picks "Online" from the open menu, which closes it.
        menu.Popup += delegate
        {
            form.BeginInvoke((MethodInvoker)delegate
            {
                online.PerformClick();
                typeof(ContextMenu).GetMethod("Hide", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, null);
            });
        };
        form.Show();
        App.Tap(bar, 3, 3);
        Assert.Same(icq, clicked);
        Assert.Same(online, picked);
        form.Dispose();
    }
}
