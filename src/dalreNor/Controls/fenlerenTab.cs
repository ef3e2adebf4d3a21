using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    public delegate void SelectedHandler(object sender, EventArgs e);

    /// <summary>
    /// Tab control: the header strip (fenlerenTabPanelEx) on top, the selected tab's page below.
    /// On a form it fills the space the docked toolbar leaves, but never grows past the height last
    /// asked for, which the form reduces while the soft keyboard is up.
    /// </summary>
    public class fenlerenTab : Control
    {
        private fenlerenTabPanelEx strip = new fenlerenTabPanelEx();
        private int selectedIndex = -1;
        private int requestedHeight = int.MaxValue;

        public fenlerenBitmap TabIcons = new fenlerenBitmap();
        public int maxTabCaptionLength = 15;

        /// <summary>
        /// Before runs while Selected is still the tab being left; After once the new tab shows.
        /// </summary>
        public event SelectedHandler BeforeSelectedIndexChanged;
        public event SelectedHandler SelectedIndexChanged;

        public fenlerenTab()
        {
            strip.Visible = false;
            strip.SelectedChanged += new fenlerenTabPanelEx.SelectedHandler(strip_SelectedChanged);
            Controls.Add(strip);
            Dock = DockStyle.Fill;
        }

        public Color SelectedTabColor
        {
            get { return strip.selectioncolor; }
            set { strip.selectioncolor = value; strip.Invalidate(); }
        }

        public int Count
        {
            get { return strip.collection.Count; }
        }

        public int ItemsCount()
        {
            return Count;
        }

        public fenlerenTabItem GetItem(int index)
        {
            return (fenlerenTabItem)strip.collection[index];
        }

        public Panel this[int index]
        {
            get { return GetItem(index).tabsheet; }
        }

        public fenlerenTabItem Selected
        {
            get { return selectedIndex < 0 ? null : GetItem(selectedIndex); }
            set { SelectedIndex = strip.collection.IndexOf(value); }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value == selectedIndex)
                    return;
                if (BeforeSelectedIndexChanged != null)
                    BeforeSelectedIndexChanged(this, EventArgs.Empty);
                ShowPage(value);
                if (SelectedIndexChanged != null)
                    SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Appends a tab with its page sized at once. The first tab becomes the selected one.
        /// </summary>
        public fenlerenTabItem AddItem(string text, Color back)
        {
            fenlerenTabItem item = new fenlerenTabItem(this);
            item.Font = Font;
            item.Text = text;
            item.BackColor = back;
            item.tabsheet.Visible = false;
            strip.Add(item);
            Controls.Add(item.tabsheet);
            if (selectedIndex < 0)
                ShowPage(0);
            else
                Relayout();
            return item;
        }

        /// <summary>
        /// Removing the selected tab first selects the one before it (or the next one for tab 0).
        /// </summary>
        public void RemoveItem(int index)
        {
            if (index == selectedIndex && Count > 1)
                SelectedIndex = index > 0 ? index - 1 : 1;
            fenlerenTabItem item = GetItem(index);
            item.FlashEnable = false;
            strip.collection.RemoveAt(index);
            Controls.Remove(item.tabsheet);
            if (index < selectedIndex)
                selectedIndex--;
            else if (index == selectedIndex)
            {
                selectedIndex = -1;
                strip.selected = null;
            }
            Relayout();
        }

        public void RemoveItem(fenlerenTabItem item)
        {
            RemoveItem(strip.collection.IndexOf(item));
        }

        private void ShowPage(int index)
        {
            if (Selected != null)
            {
                Selected.selected = false;
                Selected.tabsheet.Visible = false;
            }
            selectedIndex = index;
            strip.selected = Selected;
            if (Selected != null)
            {
                Selected.selected = true;
                Selected.tabsheet.Visible = true;
            }
            Relayout();
        }

        /// <summary>
        /// A tap on a header: the strip has already marked the tapped tab (the sender).
        /// </summary>
        private void strip_SelectedChanged(object sender, fenlerenTabPanelEx.SelectedEventArgs e)
        {
            SelectedIndex = strip.collection.IndexOf(sender);
        }

        /// <summary>
        /// Sizes the headers from their captions, scrolls the strip so the selected header shows and
        /// gives every page the area under the strip.
        /// </summary>
        internal void Relayout()
        {
            int off = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            int h = Math.Max(Font.Height, TabIcons.ImageSize) + 10 * off;
            int x = 0;
            Bitmap bmp = new Bitmap(1, 1);
            Graphics g = Graphics.FromImage(bmp);
            foreach (fenlerenTabItem item in strip.collection)
            {
                int w = (int)g.MeasureString(item.gText, item.Font).Width + 6 * off + 2;
                if (item.ImageIndex >= 0)
                    w += TabIcons.ImageSize;
                item.LCoord = new Point(x, 0);
                item.Size = new Size(w, h);
                x += w;
            }
            g.Dispose();
            bmp.Dispose();

            int topX = strip.topX;
            if (Selected != null)
            {
                topX = Math.Max(topX, Selected.LCoord.X + Selected.Width - Width);
                topX = Math.Min(topX, Selected.LCoord.X);
            }
            strip.topX = Math.Max(0, Math.Min(topX, x - Width));
            strip.Bounds = new Rectangle(-strip.topX, 0, Math.Max(x, Width), h);
            strip.Visible = Count > 0;
            foreach (fenlerenTabItem item in strip.collection)
                item.tabsheet.Bounds = new Rectangle(0, h, Width, Math.Max(0, Height - h));
            strip.Invalidate();
        }

        protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
        {
            if ((specified & BoundsSpecified.Height) != 0)
                requestedHeight = height;
            base.SetBoundsCore(x, y, width, Math.Min(height, requestedHeight), specified);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        /// <summary>
        /// Docked controls are laid out from the back: in front of the toolbar, the tab gets the
        /// space it leaves.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (Parent != null)
                BringToFront();
        }

        internal void RepaintStrip()
        {
            strip.Invalidate();
        }
    }

    /// <summary>
    /// One tab: its header (Width/Height, LCoord in the strip) and its page, tabsheet.
    /// </summary>
    public class fenlerenTabItem : Control
    {
        private fenlerenTab owner;
        private int imageIndex = -1;
        private bool flashed = false;
        private Timer flashTimer;

        public Panel tabsheet = new Panel();
        public bool selected = false;
        public Point LCoord { get; set; }

        internal fenlerenTabItem(fenlerenTab owner)
        {
            this.owner = owner;
        }

        public fenlerenBitmap TabIcons
        {
            get { return owner.TabIcons; }
        }

        /// <summary>
        /// The caption drawn: Text cut to the owner's maxTabCaptionLength.
        /// </summary>
        public string gText
        {
            get
            {
                if (Text.Length > owner.maxTabCaptionLength)
                    return Text.Substring(0, owner.maxTabCaptionLength);
                return Text;
            }
        }

        /// <summary>
        /// Icon tile in TabIcons; -1 for none.
        /// </summary>
        public int ImageIndex
        {
            get { return imageIndex; }
            set
            {
                imageIndex = value;
                owner.Relayout();
            }
        }

        public bool Flashed
        {
            get { return flashed; }
        }

        /// <summary>
        /// While enabled, a timer toggles Flashed, which the strip draws in yellow.
        /// </summary>
        public bool FlashEnable
        {
            set
            {
                if (value && flashTimer == null)
                {
                    flashTimer = new Timer();
                    flashTimer.Interval = 500;
                    flashTimer.Tick += new EventHandler(flashTimer_Tick);
                }
                if (flashTimer != null)
                    flashTimer.Enabled = value;
                flashed = value;
                owner.RepaintStrip();
            }
        }

        private void flashTimer_Tick(object sender, EventArgs e)
        {
            flashed = !flashed;
            owner.RepaintStrip();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            owner.Relayout();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            owner.RepaintStrip();
        }
    }
}
