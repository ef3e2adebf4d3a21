/*
 * Shows a tree of nodes in a DrawGrid by keeping a flat list of the rows currently visible.
 * buildTree walks the hierarchy depth-first, listing each node and descending only into expanded
 * ones, and sets RowCount to match, so grid row n is visibleItems[n]. Changing a node's Expanded
 * rebuilds that list. drawCell indents column 0 by depth and draws a plus/minus box for nodes with
 * children. Subclasses supply value drawing and cell text through the virtual On* hooks, and added
 * nodes appear only after the next rebuild.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace ExtControls
{
    public class VirtualTree : DrawGrid
    {
        public VirtualTree()
        {
            // The root node holds the top-level entries but is never listed, so its children get
            // Level 0. Row height is 1.2 times the font's text height, and the indent is half a
            // row.
            rootNode = new VirtualTreeNode(this);
            configureRowHeight(12, 10);
            indentSize = DefaultRowHeight / 2;
        }

        public void addNode(VirtualTreeNode root, VirtualTreeNode node)
        {
            if (root == null)
                root = rootNode;
            root.add(node);
        }

        public VirtualTreeNode createAndAddNode(VirtualTreeNode root, object data)
        {
            VirtualTreeNode node = new VirtualTreeNode(this, data);
            addNode(root, node);
            return node;
        }

        public void buildTree()
        {
            visibleItems.Clear();
            buildTree(rootNode, 0);
            RowCount = visibleItems.Count;
            Invalidate();
        }



        /// <summary>
        /// row must be inside the current list, or ArrayList throws ArgumentOutOfRangeException.
        /// </summary>
        protected VirtualTreeNode getVisibleItem(int row)
        {
            return (VirtualTreeNode)visibleItems[row];
        }

        protected int getVisibleItemsCount()
        {
            return visibleItems.Count;
        }

        /// <summary>
        /// Takes c1/c2 of the measured height, rounded to nearest. If "#" measures 13, 12*13/10 +
        /// 0.5 = 16.1, giving 16.
        /// </summary>
        protected void configureRowHeight(int c1, int c2)
        {
            Graphics gg = CreateGraphics();
            DefaultRowHeight = (int)(c1 * gg.MeasureString("#", textFont).Height / c2 + 0.5);
            gg.Dispose();
        }





        /// <summary>
        /// Preorder: a parent's row comes directly before its children's rows, so expanding a node
        /// inserts rows only below it.
        /// </summary>
        private void buildTree(VirtualTreeNode root, int level)
        {
            for (int i = root.Count, j = 0; j < i; j++)
            {
                VirtualTreeNode node = root[j];
                node.Level = level;
                visibleItems.Add(node);
                if (node.Expanded)
                    buildTree(node, level + 1);
            }
        }

        protected virtual bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect)
        {
            return false;
        }

        protected virtual void OnGetVTCellText(int col, object data, ref string text, ref bool boldText)
        {
        }

        protected virtual void OnCellClicked(int col, int row, int x, int y)
        {
        }

        /// <summary>
        /// Toggling expansion rebuilds the list before OnCellClicked runs. Rows at and above the
        /// clicked one keep their indices, so row still names the clicked node.
        /// </summary>
        protected override void cellClicked(int col, int row, int x, int y)
        {
            VirtualTreeNode node = (VirtualTreeNode)visibleItems[row];
            if (node.Count != 0)
                node.Expanded = !node.Expanded;
            OnCellClicked(col, row, x, y);
        }

        protected override void drawCell(Graphics g, int col, int row, Rectangle rect)
        {
            VirtualTreeNode node = (VirtualTreeNode)visibleItems[row];

            // Every cell starts with a sixth of a row as left padding.
            int left = rect.Left + DefaultRowHeight / 6;
            if (col == 0)
            {
                left += node.Level * indentSize;
                if (node.Count != 0)
                {
                    // The box is three fifths of a row, made even so its centre falls on whole
                    // pixels. With a 16-pixel row, 48/5 = 9 is bumped to 10, and strokes run 3
                    // pixels each side of the centre. The horizontal stroke is always drawn and
                    // the vertical one only while collapsed, giving minus or plus.
                    int size = 3 * DefaultRowHeight / 5;
                    if (size % 2 == 1)
                        size++;
                    int left_border;
                    int right_border;
                    left_border = left;
                    right_border = left_border + size;
                    int top = (rect.Top + rect.Bottom - size) / 2;
                    int bottom = top + size;
                    g.DrawRectangle(ExtGraphics.grayPen, left_border, top, right_border - left_border, bottom - top);
                    int line_size = size / 3;
                    int center_x = (left_border + right_border) / 2;
                    int center_y = (top + bottom) / 2;
                    g.DrawLine(ExtGraphics.grayPen, center_x - line_size, center_y, center_x + line_size, center_y);
                    if (!node.Expanded)
                    {
                        g.DrawLine(ExtGraphics.grayPen, center_x, center_y - line_size, center_x, center_y + line_size);
                    }

                    // Text starts after the box plus a quarter-row gap. Leaf rows have neither the
                    // box nor the gap.
                    left += size + DefaultRowHeight / 4;
                }
            }
            else
            {
                // Only value columns can be custom drawn, and a true result skips the text.
                bool handled = OnDrawTreeItem(col, node.Data, g, rect);
                if (handled)
                    return;
            }

            string text = null;
            bool bold = false;
            OnGetVTCellText(col, node.Data, ref text, ref bold);

            // Null and empty text both draw nothing.
            if ((text != null) && (!string.IsNullOrEmpty(text)))
            {
                Font font = bold ? textBoldFont : textFont;
                int height = (int)(g.MeasureString(text, font).Height + 0.5);
                Rectangle rect_tmp = new Rectangle();
                rect_tmp.X = left;
                // Centres the measured text vertically in the cell.
                rect_tmp.Y = (rect.Top + rect.Bottom - height) / 2;
                rect_tmp.Width = rect.Right - rect_tmp.Left;
                rect_tmp.Height = rect.Bottom - rect_tmp.Y;
                g.DrawString(text, font, textBrush, rect_tmp);
            }
        }

        private VirtualTreeNode rootNode;
        private int indentSize;
        private System.Collections.ArrayList visibleItems = new System.Collections.ArrayList();

        protected readonly Font textFont = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Regular);
        protected readonly Font textBoldFont = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold);
        protected readonly Brush textBrush = new SolidBrush(Color.Black);
    }

    public class VirtualTreeNode
    {
        private System.Collections.ArrayList subitems;
        private object data;
        private bool expanded;
        private VirtualTree owner;

        /// <summary>
        /// Depth, set by buildTree each time the node is listed.
        /// </summary>
        public int Level;

        public VirtualTreeNode(VirtualTree owner)
        {
            this.owner = owner;
        }

        public VirtualTreeNode(VirtualTree owner, object data)
        {
            this.owner = owner;
            this.data = data;
        }

        public object Data
        {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// The child list is created on the first add, and Count reports 0 until then.
        /// </summary>
        public void add(VirtualTreeNode node)
        {
            if (subitems == null)
                subitems = new System.Collections.ArrayList();
            subitems.Add(node);
        }

        public void remove(VirtualTreeNode node)
        {
            if (subitems == null)
                return;
            subitems.Remove(node);
        }

        /// <summary>
        /// Each real change rebuilds the owner's whole visible list and repaints it.
        /// </summary>
        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (expanded == value)
                    return;
                expanded = value;
                owner.buildTree();
            }
        }

        public int Count
        {
            get
            {
                if (subitems != null)
                    return subitems.Count;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Throws when the node has never had a child, since the list does not exist yet, so check
        /// Count first.
        /// </summary>
        public VirtualTreeNode this[int index]
        {
            get
            {
                return (VirtualTreeNode)subitems[index];
            }
        }
    }
}
