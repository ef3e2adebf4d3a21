using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
    public enum ChangeState
    {
        SizeChanged,
        TopLeftChanged,
        PosChanged
    }

    /// <summary>
    /// A grid of RowCount rows of DefaultRowHeight and colWidths columns that scrolls by whole rows
    /// with a vertical bar on the right. Subclasses draw the cells; the grid keeps the current cell.
    /// </summary>
    public class DrawGrid : Control
    {
        public DrawGrid()
        {
            BackColor = Color.White;
            DoubleBuffered = true;
            vScroll.Dock = DockStyle.Right;
            vScroll.SmallChange = 1;
            vScroll.ValueChanged += new EventHandler(vScroll_ValueChanged);
            Controls.Add(vScroll);
            updateScroll();
        }

        public int[] colWidths = new int[0];
        public bool RowSelect;

        public int RowCount
        {
            get { return rowCount; }
            set
            {
                rowCount = value;
                updateScroll();
                Invalidate();
                if (row >= rowCount)
                    Row = rowCount - 1;
            }
        }

        /// <summary>
        /// Setting it makes that many columns of a default width; the owner sets colWidths after.
        /// </summary>
        public int ColCount
        {
            get { return colWidths.Length; }
            set
            {
                colWidths = new int[value];
                for (int i = 0; i < value; i++)
                    colWidths[i] = 64;
                Invalidate();
            }
        }

        public int DefaultRowHeight
        {
            get { return rowHeight; }
            set
            {
                rowHeight = value;
                updateScroll();
                Invalidate();
            }
        }

        public int ScrollBarWidth
        {
            get { return vScroll.Width; }
        }

        public int Row
        {
            get { return row; }
            set { moveTo(col, value); }
        }

        public int Col
        {
            get { return col; }
        }

        /// <summary>
        /// The inside of a cell, without the grid lines on its right and bottom. With client set,
        /// it is in client coordinates (shifted by the scrolled rows), else from the grid's top.
        /// </summary>
        public void getCellRect(int col, int row, out Rectangle rect, bool client)
        {
            int x = 0;
            for (int i = 0; i < col; i++)
                x += colWidths[i];
            int y = (client ? row - topRow : row) * rowHeight;
            rect = new Rectangle(x, y, colWidths[col] - 1, rowHeight - 1);
        }

        protected virtual void drawCell(Graphics g, int col, int row, Rectangle rect)
        {
        }

        protected virtual void cellClicked(int col, int row, int x, int y)
        {
        }

        protected virtual void OnGridChange(ChangeState type)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int last = Math.Min(rowCount, topRow + ClientSize.Height / rowHeight + 1);
            for (int r = topRow; r < last; r++)
            {
                for (int c = 0; c < colWidths.Length; c++)
                {
                    Rectangle rect;
                    getCellRect(c, r, out rect, true);
                    if (r == row && (RowSelect || c == col))
                        g.FillRectangle(selectBrush, rect);
                    drawCell(g, c, r, rect);
                    g.DrawLine(ExtGraphics.grayPen, rect.Right, rect.Top, rect.Right, rect.Bottom);
                    g.DrawLine(ExtGraphics.grayPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
                }
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            updateScroll();
            Invalidate();
            OnGridChange(ChangeState.SizeChanged);
        }

        /// <summary>
        /// A press selects the cell under it first (PosChanged), then reports the click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int r = topRow + e.Y / rowHeight;
            if (r >= rowCount)
                return;
            int x = 0;
            for (int c = 0; c < colWidths.Length; c++)
            {
                if (e.X < x + colWidths[c])
                {
                    moveTo(c, r);
                    cellClicked(c, r, e.X - x, e.Y - (r - topRow) * rowHeight);
                    return;
                }
                x += colWidths[c];
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Up:
                    moveTo(col, row - 1);
                    break;
                case Keys.Down:
                    moveTo(col, row + 1);
                    break;
                case Keys.Left:
                    moveTo(col - 1, row);
                    break;
                case Keys.Right:
                    moveTo(col + 1, row);
                    break;
            }
        }

        /// <summary>
        /// Clamps the position to the grid, scrolls it into view and raises PosChanged if it moved.
        /// </summary>
        private void moveTo(int newCol, int newRow)
        {
            newCol = Math.Max(0, Math.Min(newCol, colWidths.Length - 1));
            newRow = Math.Max(0, Math.Min(newRow, rowCount - 1));
            if (newCol == col && newRow == row)
                return;
            col = newCol;
            row = newRow;
            if (row < topRow)
                setTopRow(row);
            else if (row >= topRow + fullRows())
                setTopRow(row - fullRows() + 1);
            Invalidate();
            OnGridChange(ChangeState.PosChanged);
        }

        private int fullRows()
        {
            return Math.Max(1, ClientSize.Height / rowHeight);
        }

        private void updateScroll()
        {
            vScroll.Maximum = Math.Max(0, rowCount - 1);
            vScroll.LargeChange = fullRows();
            vScroll.Enabled = rowCount > fullRows();
            setTopRow(topRow);
        }

        private void setTopRow(int top)
        {
            top = Math.Max(0, Math.Min(top, rowCount - fullRows()));
            if (top == topRow)
                return;
            topRow = top;
            vScroll.Value = top;
            Invalidate();
            OnGridChange(ChangeState.TopLeftChanged);
        }

        void vScroll_ValueChanged(object sender, EventArgs e)
        {
            setTopRow(vScroll.Value);
        }

        private int rowCount;
        private int rowHeight = 16;
        private int row;
        private int col;
        private int topRow;
        private VScrollBar vScroll = new VScrollBar();
        private static Brush selectBrush = new SolidBrush(Color.LightSteelBlue);
    }
}
