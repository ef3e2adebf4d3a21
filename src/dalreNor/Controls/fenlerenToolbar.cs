using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// Standart: button images come from the ImageList. Custom: from the tiles of the image strip.
    /// </summary>
    public enum fenlerenToolbarType
    {
        Standart,
        Custom
    }

    /// <summary>
    /// Which screen mode shows the button (gsForm.SetButtons).
    /// </summary>
    public enum dalreNorToolBarButtonType
    {
        ProtocolState,
        OnlyDialog,
        ContactList,
        UserAction,
        AlwaysVisible
    }

    public delegate void fenlerenToolbarClick(object sender, fenlerenToolbarButton btn);

    public class fenlerenToolbarButton
    {
        internal fenlerenToolbar owner;
        private int imageIndex = -1;
        private bool visible = true;

        public dalreNorToolBarButtonType ButtonType;
        public string SectionName;
        public string FunctionName;
        public string ToolTipText;
        public ContextMenu DropDownMenu;

        public int ImageIndex
        {
            get { return imageIndex; }
            set
            {
                imageIndex = value;
                if (owner != null)
                    owner.Invalidate();
            }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                if (owner != null)
                    owner.Invalidate();
            }
        }
    }

    /// <summary>
    /// The main window's toolbar, docked at the bottom of its owner: a row of square buttons, the
    /// visible ones from the left. A tap raises ButtonClick, then opens the button's DropDownMenu.
    /// </summary>
    public class fenlerenToolbar : Control
    {
        private fenlerenToolbarType toolbarType;
        private ImageList images;
        private fenlerenBitmap tiles = new fenlerenBitmap();
        private ArrayList items = new ArrayList();
        private ToolTip tip = new ToolTip();
        private int side;

        public event fenlerenToolbarClick ButtonClick;

        public fenlerenToolbar(fenlerenToolbarType type, Form owner, ImageList images, Bitmap strip)
        {
            toolbarType = type;
            this.images = images;
            if (type == fenlerenToolbarType.Standart)
            {
                side = images.ImageSize.Height;
            }
            else
            {
                // The strip is 16 tiles wide.
                tiles.ImageData = strip;
                tiles.ImageSize = strip.Width / 16;
                side = tiles.ImageSize;
            }
            side += 8;
            Height = side;
            Dock = DockStyle.Bottom;
            owner.Controls.Add(this);
        }

        public fenlerenToolbarType ToolbarType
        {
            get { return toolbarType; }
        }

        public IEnumerable Items
        {
            get { return items; }
        }

        public void Add(fenlerenToolbarButton button, int imageIndex)
        {
            button.ImageIndex = imageIndex;
            Insert(items.Count, button);
        }

        public void Insert(int index, fenlerenToolbarButton button)
        {
            button.owner = this;
            items.Insert(index, button);
            Invalidate();
        }

        /// <summary>
        /// The visible button at x, with its left edge; null past the last one.
        /// </summary>
        private fenlerenToolbarButton ButtonAt(int x, out int left)
        {
            left = 0;
            foreach (fenlerenToolbarButton btn in items)
            {
                if (!btn.Visible)
                    continue;
                if (x < left + side)
                    return btn;
                left += side;
            }
            return null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.DrawLine(SystemPens.ControlDark, 0, 0, Width, 0);
            int x = 4;
            foreach (fenlerenToolbarButton btn in items)
            {
                if (!btn.Visible)
                    continue;
                int i = btn.ImageIndex;
                if (toolbarType == fenlerenToolbarType.Standart && i >= 0 && i < images.Images.Count)
                    images.Draw(g, x, 4, i);
                if (toolbarType == fenlerenToolbarType.Custom && i >= 0 && i < tiles.Count)
                {
                    Rectangle r = tiles.GetRectByIndex(i);
                    g.DrawImage(tiles.ImageData, new Rectangle(x, 4, r.Width, r.Height), r.X, r.Y, r.Width, r.Height,
                        GraphicsUnit.Pixel, tiles.TransparentAttributes);
                }
                x += side;
            }
            base.OnPaint(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int left;
            fenlerenToolbarButton btn = ButtonAt(e.X, out left);
            string text = btn == null ? null : btn.ToolTipText;
            if (tip.GetToolTip(this) != text)
                tip.SetToolTip(this, text);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int left;
            fenlerenToolbarButton btn = ButtonAt(e.X, out left);
            if (btn == null)
                return;
            if (ButtonClick != null)
                ButtonClick(this, btn);
            if (btn.DropDownMenu != null)
                btn.DropDownMenu.Show(this, new Point(left, 0));
        }
    }
}
