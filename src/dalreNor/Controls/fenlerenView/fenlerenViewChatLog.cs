/*
 * Shows a chat tab's messages on top of fenlerenView. Each message or notice becomes an item that
 * is appended and laid out, and the view then scrolls so the newest item's last block sits at the
 * bottom edge. The selection is the item that owns the tapped block. IsSelected lets the base view
 * highlight every block of that item, and SelectedText reads the message text back. The creator
 * class stores two styles in Global.RegisteredDialogs; each builds a log with a different template
 * number.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Message log of a chat tab, drawn with smileys from ConfigParser's strip. Messages use the
    /// template given (1 = one line a message, 2 = header and body); notices use template 1. A
    /// tap selects the message under it.
    /// </summary>
    public class fenlerenViewChatLog : fenlerenView, ImgsChatDialogControl
    {
        private int message_template;
        private fenlerenViewItem selected_item;

        public fenlerenViewChatLog(int messageTemplate)
            : base(Rectangle.Empty, true)
        {
            message_template = messageTemplate;
            // The log draws from the smiley strip that the ConfigParser singleton holds.
            Images = ConfigParser.Instance.smileys;
        }

        public void InitControl(Rectangle rect)
        {
            Bounds = rect;
        }

        public Control getControl()
        {
            return this;
        }

        /// <summary>
        /// Received messages are blue, sent ones black; the log scrolls to the newest.
        /// </summary>
        public void AddMessage(dalreNorMessage message)
        {
            fenlerenViewItem item = new fenlerenViewItem(message, message_template);
            if (message.direction == dalreNorMessageDirection.Incoming || message.direction == dalreNorMessageDirection.HistIncoming)
                item.ForeColor = Color.Blue;
            AddItem(item);
            // An index of 0 means the newest item, the one just added.
            ScrollToMessage(0);
        }

        public void AddMessage(string text, dalreNorMessageType type)
        {
            // Notices are grey and always use template 1, whatever template the log's messages
            // use.
            fenlerenViewItem item = new fenlerenViewItem(text, 1);
            item.ForeColor = Color.Gray;
            AddItem(item);
            ScrollToMessage(0);
        }

        public void ScrollToMessage(int index)
        {
            // Counts back from the newest item. An index past the oldest item does nothing.
            if (index >= items.Count)
                return;
            fenlerenViewItem item = items[items.Count - 1 - index];
            // Walks backwards so the first match is the item's last block, the lowest one. If none
            // of its blocks is laid out yet, nothing scrolls.
            for (int i = tops.Length - 1; i >= 0; i--)
            {
                if (blocks[i].owner == item)
                {
                    // Puts the bottom of that block at the bottom of the view; for example, top
                    // 400, height 20 and client height 300 give a scroll of 120.
                    ScrollTo(tops[i] + heights[i] - ClientSize.Height);
                    return;
                }
            }
        }

        public string SelectedText
        {
            get
            {
                if (selected_item == null)
                    return null;
                // Returns msgtext when the item's Value is a dalreNorMessage, otherwise the item's
                // Text.
                dalreNorMessage message = selected_item.Value as dalreNorMessage;
                return message != null ? message.msgtext : selected_item.Text;
            }
            set
            {
                // Only an empty or null value changes anything, and it clears the selection; any
                // other value keeps the selection but still repaints.
                if (value == null || value == string.Empty)
                    selected_item = null;
                Invalidate();
            }
        }

        public void Clear()
        {
            // Items, blocks and the selection are emptied before Relayout, so the new layout has
            // no stale selected item.
            items.Clear();
            blocks.Clear();
            selected_item = null;
            Relayout();
        }

        protected override void BlockTapped(int index, int clicks)
        {
            // A tap off every block (-1), or on a block that no item owns, clears the selection.
            selected_item = index == -1 ? null : blocks[index].owner as fenlerenViewItem;
            Invalidate();
            base.BlockTapped(index, clicks);
        }

        protected override bool IsSelected(fenlerenViewBlock block)
        {
            // The null check stops blocks with a null owner from matching while nothing is
            // selected.
            return selected_item != null && block.owner == selected_item;
        }
    }

    /// <summary>
    /// Registers the built-in view styles: "default" (one line a message) and "skype" (a
    /// coloured header line, then the text).
    /// </summary>
    public class fenlerenDefaultDialogCreator
    {
        public fenlerenDefaultDialogCreator()
        {
            Register("default", new dalreNorCreateDialog(CreateDefault));
            Register("skype", new dalreNorCreateDialog(CreateSkype));
        }

        private void Register(string style, dalreNorCreateDialog create)
        {
            dalreNorDialogInfo info = new dalreNorDialogInfo();
            info.Create = create;
            // Only Create is filled in; the style name is the key.
            Global.RegisteredDialogs.Values[style] = info;
        }

        private static ImgsChatDialogControl CreateDefault(ContactItem contact)
        {
            // Template 1, one line for each message.
            return new fenlerenViewChatLog(1);
        }

        private static ImgsChatDialogControl CreateSkype(ContactItem contact)
        {
            // Template 2, a header line and then the body.
            return new fenlerenViewChatLog(2);
        }
    }
}
