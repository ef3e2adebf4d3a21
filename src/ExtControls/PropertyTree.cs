using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// Base for one row's value. The defaults give a row with no value text that draws nothing
    /// itself. A click on such a row asks the tree for the text editor, which then does nothing
    /// because getText returns null.
    /// </summary>
    public abstract class PTProperty
    {
        public PTProperty(string caption, PropertyTree tree)
        {
            this.caption = caption;
            this.tree = tree;
        }

        public string Caption
        {
            get { return caption; }
        }

        /// <summary>
        /// Null means the row has no editable text: showTextEditor returns early and drawCell draws
        /// no value text.
        /// </summary>
        public virtual string getText()
        {
            return null;
        }

        public virtual bool haveBoldText()
        {
            return false;
        }

        public virtual void setText(string text)
        {
        }

        /// <summary>
        /// Returning true tells VirtualTree.drawCell that the value cell is fully painted, so no
        /// text is drawn over it.
        /// </summary>
        public virtual bool drawTreeItem(Graphics g, Rectangle rect)
        {
            return false;
        }

        /// <summary>
        /// realClicked is true for a tap on the cell and false when the selection only moved onto
        /// the row. Returning true opens the text editor; false hides any open one.
        /// </summary>
        public virtual bool ClickReaction(bool realClicked)
        {
            return true;
        }

        /// <summary>
        /// Asks the owning tree to repaint this property's value cell wherever it is currently
        /// visible.
        /// </summary>
        protected void invalidateValue()
        {
            tree.InvalidateValue(this);
        }

        private string caption;
        private PropertyTree tree;
    }

    class PTP_Bool : PTProperty
    {
        public PTP_Bool(string caption, PropertyTree tree, bool value)
            : base(caption, tree)
        {
            this.value = value;
        }

        public override string getText()
        {
            return Convert.ToString(value);
        }

        public bool Value
        {
            get { return value; }
            set
            {
                // An equal value returns early, so no repaint is requested.
                if (this.value == value)
                    return;
                this.value = value;
                invalidateValue();
            }
        }

        /// <summary>
        /// Draws a square check box at 80% of the cell's shorter side, centred. For a 40×20 cell,
        /// sz = 16, so a 15×15 square starts 8 pixels left of and 8 pixels above the centre.
        /// </summary>
        public override bool drawTreeItem(Graphics g, Rectangle rect)
        {
            Rectangle MyRect;
            int sz = 8 * (rect.Width < rect.Height ? rect.Width : rect.Height) / 10;
            int centerx = (rect.Left + rect.Right) / 2;
            int centery = (rect.Top + rect.Bottom) / 2;
            MyRect = new Rectangle(centerx - sz / 2, centery - sz / 2, sz - 1, sz - 1);
            ExtGraphics.drawChecker(g, MyRect, value);
            return true;
        }

        /// <summary>
        /// Only a real tap toggles the value, so moving the selection onto the row leaves it alone.
        /// Returns false so no text editor opens over the check box.
        /// </summary>
        public override bool ClickReaction(bool realClicked)
        {
            if (realClicked)
            {
                value = !value;
                invalidateValue();
            }
            return false;
        }

        bool value;
    }

    class PTP_Integer : PTProperty
    {
        public override string getText()
        {
            return Convert.ToString(value);
        }

        /// <summary>
        /// Text that Convert.ToInt32 rejects, such as letters or a number outside Int32, leaves the
        /// previous value in place.
        /// </summary>
        public override void setText(string text)
        {
            try
            {
                value = Convert.ToInt32(text);
            }
            catch (Exception)
            {
            }
        }

        public PTP_Integer(string caption, PropertyTree tree, int value)
            : base(caption, tree)
        {
            this.value = value;
        }

        public int Value
        {
            get { return value; }
            set
            {
                if (this.value == value)
                    return;
                this.value = value;
                invalidateValue();
            }
        }

        int value;
    }

    /// <summary>
    /// Group row with a bold caption and no value text or editor, since getText stays null.
    /// PropertyTree.addHeader makes each one the parent of the rows added after it.
    /// </summary>
    class PTP_Header : PTProperty
    {
        public PTP_Header(string caption, PropertyTree tree)
            : base(caption, tree)
        {
        }

        public override bool haveBoldText()
        {
            return true;
        }
    }

    class PTP_Color : PTProperty
    {
        public PTP_Color(string caption, PropertyTree tree, Color value)
            : base(caption, tree)
        {
            color = value;
        }

        /// <summary>
        /// Fills the cell inset by an eighth of its height on every side, then outlines it with the
        /// shared black pen. A cell 60 wide and 16 high gets an inset of 2 and a 55×11 swatch.
        /// </summary>
        public override bool drawTreeItem(Graphics g, Rectangle rect)
        {
            int d = rect.Height / 8;
            Rectangle r = new Rectangle(rect.Left + d, rect.Top + d, rect.Width - 2 * d - 1, rect.Height - 2 * d - 1);
            Brush brush = new SolidBrush(color);
            g.FillRectangle(brush, r);
            brush.Dispose();
            g.DrawRectangle(pen, r);
            return true;
        }

        public Color Value
        {
            get { return color; }
            set
            {
                if (color == value)
                    return;
                color = value;
                invalidateValue();
            }
        }

        /// <summary>
        /// A real tap opens the OpenNETCF colour dialog set to the current colour. If creating or
        /// showing it throws, ColorSelector is used instead and edits the field through ref.
        /// Returns false, so the text editor never opens for a colour.
        /// </summary>
        public override bool ClickReaction(bool realClicked)
        {
            if (realClicked)
            {
                try
                {
					OpenNETCF.Windows.Forms.ColorDialog cd = new OpenNETCF.Windows.Forms.ColorDialog();
					cd.Color = color;
					DialogResult dr = cd.ShowDialog();
					if (dr == DialogResult.OK)
					{
						color = cd.Color;
						invalidateValue();
					}
					cd.Dispose();
                }
                catch (Exception)
                {
                    ColorSelector cs = new ColorSelector();
                    bool rslt = cs.Execute(ref color);
                    cs.Dispose();
                    if (rslt)
                        invalidateValue();
                }
            }
            return false;
        }

        private Color color;
        /// <summary>
        /// One pen shared by every colour row's outline.
        /// </summary>
        private static Pen pen = new Pen(Color.Black);
    }

    public class PropertyTree : VirtualTree
    {
        /// <summary>
        /// The TextBox is a hidden child control reused for every editable row. ColCount 2 gives
        /// the caption and value columns.
        /// </summary>
        public PropertyTree()
        {
            this.Controls.Add(textBox);
            textBox.Visible = false;
            textBoxIsShown = false;
            textBox.Font = textFont;
            textBox.Multiline = true;
            textBox.TabStop = true;
            textBox.KeyDown += new KeyEventHandler(textBox_KeyDown);
            RowSelect = true;
            ColCount = 2;
            editedNode = null;
        }

        /// <summary>
        /// Up and Down hand focus back to the grid and move the selected row, so the arrow keys
        /// leave the editor instead of moving the caret. Other keys, Right included, reach the text
        /// box unhandled.
        /// </summary>
        void textBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up:
                    TabStop = true;
                    Focus();
                    Row--;
                    e.Handled = true;
                    break;
                case Keys.Down:
                    TabStop = true;
                    Focus();
                    Row++;
                    e.Handled = true;
                    break;
                case Keys.Right:
                    break;
            }
        }

        /// <summary>
        /// Gives the caption column c1/c2 of the width left of the scroll bar and the value column
        /// the rest. With Width 240, ScrollBarWidth 16 and 1:2, x = 223, captions get 111 and
        /// values 112. c2 must not be zero.
        /// </summary>
        public void confColWidths(int c1, int c2)
        {
            int x = Width - ScrollBarWidth - 1;
            colWidths[0] = c1 * x / c2;
            colWidths[1] = x - colWidths[0];
        }

        /// <summary>
        /// The header becomes currRoot, so the add* calls that follow nest under it. Entries added
        /// before any header go under the invisible root.
        /// </summary>
        public void addHeader(string text)
        {
            currRoot = createAndAddNode(null, new PTP_Header(text, this));
        }

        /// <summary>
        /// A tag already in use is overwritten in the table, while the earlier row stays in the
        /// tree.
        /// </summary>
        public void addInt(string tag, string text, int value)
        {
            PTProperty item = new PTP_Integer(text, this, value);
            createAndAddNode(currRoot, item);
            data[tag] = item;
        }

        /// <summary>
        /// An unknown tag, or one holding another property type, makes the as-cast yield null and
        /// the assignment throw NullReferenceException.
        /// </summary>
        public void setInt(string tag, int value)
        {
            (data[tag] as PTP_Integer).Value = value;
        }

        /// <summary>
        /// Commits any open text edit first, so a value that was typed but not yet confirmed is
        /// returned.
        /// </summary>
        public int getInt(string tag)
        {
            readEditedValue();
            return (data[tag] as PTP_Integer).Value;
        }

        public void addColor(string tag, string text, Color value)
        {
            PTProperty item = new PTP_Color(text, this, value);
            createAndAddNode(currRoot, item);
            data[tag] = item;
        }

        public void setColor(string tag, Color value)
        {
            (data[tag] as PTP_Color).Value = value;
        }

        public Color getColor(string tag)
        {
            readEditedValue();
            return (data[tag] as PTP_Color).Value;
        }

        public void addBool(string tag, string text, bool value)
        {
            PTProperty item = new PTP_Bool(text, this, value);
            createAndAddNode(currRoot, item);
            data[tag] = item;
        }

        public void setBool(string tag, bool value)
        {
            (data[tag] as PTP_Bool).Value = value;
        }

        public bool getBool(string tag)
        {
            readEditedValue();
            return (data[tag] as PTP_Bool).Value;
        }

        /// <summary>
        /// Column 0 shows the caption and any other column the property's text. Bold comes from the
        /// property in both cases.
        /// </summary>
        protected override void OnGetVTCellText(int col, object data, ref string text, ref bool boldText)
        {
            PTProperty property = (PTProperty)data;
            text = (col == 0) ? property.Caption : property.getText();
            boldText = property.haveBoldText();
        }

        protected override bool OnDrawTreeItem(int col, object data, Graphics g, Rectangle rect)
        {
            PTProperty property = (PTProperty)data;
            return property.drawTreeItem(g, rect);
        }

        protected override void OnCellClicked(int col, int row, int x, int y)
        {
            clickReaction(col, row, true);
        }

        /// <summary>
        /// Pending text is committed before the new row is examined, so moving between rows does
        /// not lose an edit.
        /// </summary>
        private void clickReaction(int col, int row, bool realClicked)
        {
            readEditedValue();
            VirtualTreeNode node = getVisibleItem(row);
            PTProperty prop = (PTProperty)node.Data;
            if (!prop.ClickReaction(realClicked))
            {
                textBox.Visible = false;
                textBoxIsShown = false;
                return;
            }
            showTextEditor(col, row);
        }

        /// <summary>
        /// Positions the box over column 1 whatever column was hit, one pixel outward so it covers
        /// the cell's grid lines. The grid gives up TabStop while the box holds focus, and
        /// textBox_KeyDown gives it back.
        /// </summary>
        private void showTextEditor(int col, int row)
        {
            VirtualTreeNode node = getVisibleItem(row);
            PTProperty prop = (PTProperty)node.Data;
            string text = prop.getText();

            if (text == null)
                return;
            Rectangle rect;
            getCellRect(1, row, out rect, true);

            textBox.Top = rect.Top - 1;
            textBox.Left = rect.Left - 1;
            textBox.Width = rect.Width + 1;
            textBox.Height = rect.Height + 1;
            textBox.Visible = true;
            textBoxIsShown = true;
            textBox.Text = text;
            textBox.TabStop = true;
            textBox.Focus();
            TabStop = false;
            editedNode = node;

        }

        /// <summary>
        /// Does nothing unless an edit is open. Otherwise it passes the text to the property's
        /// setText, hides the box and forgets the node, so a second call is a no-op.
        /// </summary>
        private void readEditedValue()
        {
            if (editedNode == null || !textBoxIsShown)
                return;
            PTProperty prop = (PTProperty)editedNode.Data;
            prop.setText(textBox.Text);
            textBox.Visible = false;
            textBoxIsShown = false;
            editedNode = null;
        }

        /// <summary>
        /// Scrolling or resizing commits and closes the edit, because the box sits at fixed
        /// coordinates. A selection move counts as a non-real click: check boxes and colours stay
        /// unchanged, while integer rows open the editor at once.
        /// </summary>
        protected override void OnGridChange(ChangeState type)
        {
            switch (type)
            {
                case ChangeState.SizeChanged:
                case ChangeState.TopLeftChanged:
                    readEditedValue();
                    break;

                case ChangeState.PosChanged:
                    clickReaction(Col, Row, false);
                    break;
            }
        }

        /// <summary>
        /// Scans the visible rows for the property and repaints only its value cell. A property
        /// under a collapsed header is not in the list, so nothing is repainted.
        /// </summary>
        public void InvalidateValue(PTProperty invProperty)
        {
            for (int i = getVisibleItemsCount(), j = 0; j < i; j++)
            {
                VirtualTreeNode node = getVisibleItem(j);
                PTProperty prop = (PTProperty)node.Data;
                if (invProperty == prop)
                {
                    Rectangle rect;
                    getCellRect(1, j, out rect, true);
                    Invalidate(rect);
                }
            }
        }


        private System.Collections.Hashtable data = new System.Collections.Hashtable();

        /// <summary>
        /// Parent for new entries, set by addHeader and null until the first header.
        /// </summary>
        private VirtualTreeNode currRoot;

        private TextBox textBox = new TextBox();
        /// <summary>
        /// Node whose value the open text box edits, or null when none is open.
        /// </summary>
        private VirtualTreeNode editedNode;
        private bool textBoxIsShown;
    }
}
