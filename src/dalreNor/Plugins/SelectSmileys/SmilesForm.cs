/*
 * Shows a grid of smiley images cut from one horizontal strip bitmap and, on mouse-up over a cell,
 * appends the matching smiley code to a contact's text box. The strip is split into square cells
 * as tall as the bitmap, and the colour of its first pixel is drawn as transparent.
 * ReCalculateSizes derives the columns, rows and visible rows from the main form's client area.
 * ActualHeight and OnPaint call it before using those values, and it adds a scroll bar the first
 * time the rows overflow.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using dalreNor.Core;
using System.Drawing.Imaging;


namespace dalreNor.Plugins.SelectSmileys
{
    public class SmilesForm : Form
    {
        private System.ComponentModel.Container components;

        private Bitmap _bmpSmiles;

        private int _scLeft;
        private int _scTop;
        private int _scRight;
        private int _scBottom;
        private int _scWidth;
        private int _scHeight;
        private int _cols;
        private int _smWH;    // ширина смайлика
        private int _rows;
        public ContactItem ci;
        private string[] smileys_def;
        private int smileys_count;
        private ImageAttributes attr;

        // vscroll attributes
        private ScrollBar vScrollBar;
        private bool _vscroll = false;
        private int _vrows;
        private int _vvalue;

        public SmilesForm()
        {
            InitializeComponent();

            _bmpSmiles = ConfigParser.Instance.smileys;

            // The settings string holds space-separated pairs: even entries are codes, in which
            // '_' stands for a space, and odd entries are cell indices. For example, "a_b 3" maps
            // the code "a b" to cell 3.
            smileys_def = ConfigParser.Instance.settings_smileys.Split(' ');
            for (int i = 0; i < smileys_def.Length; i += 2)
            {    
			 smileys_def[i] = smileys_def[i].Replace('_',' ');
            }
            // Cells are square, so a 400 by 20 strip holds 400 / 20 = 20 smileys.
            _smWH = _bmpSmiles.Height;
            smileys_count = _bmpSmiles.Width / _smWH;

            attr = new ImageAttributes();
            // A colour-key range of a single colour makes only that exact colour transparent.
            Color clr = ConfigParser.Instance.smileys.GetPixel(0, 0);
            attr.SetColorKey(clr, clr);

            Resize += new EventHandler(SmilesForm_Resize);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        private void ReCalculateSizes()
        {
            _scLeft = 2;
            _scTop = 1;
            _scRight = Global.MainForm.ClientRectangle.Width - 2;
            _scBottom = Global.MainForm.ClientRectangle.Bottom - 1;
            _scWidth = _scRight - _scLeft;
            _scHeight = _scBottom - _scTop;

            // Each cell takes _smWH + 1 pixels, and the leftover width is split evenly as a left
            // margin. For example, client width 240 gives _scWidth 236; with 20-pixel cells that
            // is 236 / 21 = 11 columns, and the 5 leftover pixels add 2 to _scLeft.
            _cols = _scWidth / (_smWH+1);
            _scLeft += (_scWidth - (_cols * (_smWH + 1))) / 2;
            // Rounds up, so 25 smileys in 11 columns need 3 rows.
            _rows = smileys_count / _cols;
            if ((_rows * _cols) < smileys_count)
                _rows++;
            _vrows = _scHeight / _bmpSmiles.Height;
            // When the rows do not fit, one column is given up to make room for the scroll bar and
            // the row count is recomputed. The bar is created only once. Its Maximum is the number
            // of hidden rows, so its Value is the first visible row.
            if (_rows > _vrows)
            {
                _cols--;
                _rows = (smileys_count + _cols - 1) / _cols;
                if (!_vscroll)
                {
                    _vscroll = true;

                    vScrollBar = new VScrollBar();
                    vScrollBar.Left = _scWidth - vScrollBar.Width - 2;
                    vScrollBar.Top = 1;
                    vScrollBar.Height = _scHeight-30;
                    vScrollBar.ValueChanged += new EventHandler(vScrollBar_ValueChanged);
                    vScrollBar.Minimum = 0;
                    vScrollBar.Maximum = _rows - _vrows;
                    vScrollBar.LargeChange = 1;
                    vScrollBar.Value = 0;
                    
                    Controls.Add(vScrollBar);
                }
            }
        }
       
        private void vScrollBar_ValueChanged(object sender, EventArgs e)
        {
            _vvalue = vScrollBar.Value;
            Invalidate();
        }

        /// <summary>
        /// Counts only the visible rows while scrolling, plus two pixels for the border.
        /// </summary>
        public int ActualHeight
        {
            get
            {
                ReCalculateSizes();
                if (_vscroll)
                    return _vrows * _smWH + 2;

                return _rows * _smWH + 2;
            }
        }

        

        protected override void OnPaint(PaintEventArgs e)
        {
            // Drawing goes to an off-screen bitmap, which is copied to the screen in one call.
            Bitmap buf = new Bitmap(Width, Height);
            Graphics g = Graphics.FromImage(buf);

            g.Clear(Color.LightGray);
            Pen pnPen = new Pen(Color.Black);
            g.DrawRectangle(pnPen, 0, 0,Width-1, Height-1);

            ReCalculateSizes();
            Rectangle r = new Rectangle(0, 0, 0, 0);
            // Rows from the scroll position onward are drawn from the top of the form (z counts
            // screen rows). The cell index i * _cols + j selects the source x in the strip: row 1,
            // column 2 with 11 columns and 20-pixel cells gives index 13 and source x 260.
            int end_rows = _vscroll ? _vrows + vScrollBar.Value : _rows;
            int start_rows = _vscroll ? vScrollBar.Value : 0;

            for (int i = start_rows, z = 0; i < end_rows; i++, z++)
            {
                for (int j = 0; j < _cols; j++)
                {
                    int rect_x = _scLeft + j * _smWH+1, rect_y = _scTop + z * _smWH,
                       rect_width = _smWH, rect_height = _smWH;
                    r = new Rectangle(rect_x, rect_y, rect_width, rect_height);

                    g.DrawImage(_bmpSmiles, r, (i * _cols + j) * _smWH, 0, _smWH, _smWH, GraphicsUnit.Pixel, attr);
                }
            }

            e.Graphics.DrawImage(buf, 0, 0);
            pnPen.Dispose();
            buf.Dispose();
            g.Dispose();

            base.OnPaint(e);
        }

        /// <summary>
        /// Any click closes the form.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Close();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Maps the click to a cell. For example, e.X 50 with _scLeft 4 gives x 45 and column
            // 45 / 20 = 2. Clicks left of the grid or beyond the last column are passed on
            // unchanged.
            int x = e.X - _scLeft - 1;
            if (x < 0)
            {
                base.OnMouseUp(e);
                return;
            }
            int j = x / _smWH;
            if (j >= _cols)
            {
                base.OnMouseUp(e);
                return;
            }
            int i = (e.Y - 1) / _smWH;
            if (_vscroll)
                i += _vvalue;
            int pos = i * _cols + j;
            // Scans the odd entries for the clicked cell index. The first match is appended with
            // surrounding spaces, and the caret is moved to the end and scrolled into view. A
            // missing interface returns early without calling base.OnMouseUp.
            for (int k = 1; k <= smileys_def.Length - 1; k += 2)
            {
                int val = Convert.ToInt32(smileys_def[k]);
                if (val == pos)
                {
                    try
                    {
                        ContactIFace m = (ContactIFace)ci["interface"];
                        if (m == null)
                            return;

                        string old_txt = m.stb.Text;
                        int selStart = m.stb.SelectionStart;
                        m.stb.Text += " " + smileys_def[k-1] + " ";
                        m.stb.SelectionStart = m.stb.Text.Length;
                        m.stb.ScrollToCaret();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    break;
                }
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Keeps the width and forces the height to fit the visible rows.
        /// </summary>
        private void SmilesForm_Resize(object sender, EventArgs e)
        {
            Size = new Size(Width, ActualHeight);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Size = new System.Drawing.Size(300, 300);
            this.Text = "SmilesForm";

            Menu = new MainMenu();

        }

    }
}
