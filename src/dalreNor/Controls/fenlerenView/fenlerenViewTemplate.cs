/*
 * Base template that stores a foreground and background color, a width and a default font for a
 * view, and keeps a 1x1 bitmap with a Graphics drawn on it in protected fields for derived
 * templates. Width is one value, reachable both through the Width property and through GetWidth
 * and SetWidth. CalcModule throws here, so a derived template must override it before it is
 * called. Dispose frees the font, bitmap and graphics made in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplate : IDisposable, ImgsViewTemplate
    {
        protected object _owner = null;
        public object owner
        {
            set { _owner = value; }
            get { return _owner; }
        }

        protected int DefaultFontID = -1;
        protected System.Drawing.Font _basefont;
        private System.Drawing.Font _ownfont;

        protected Color _forecolor = Color.Black;

        public System.Drawing.Color ForeColor
        {
            get { return _forecolor; }
            set { _forecolor = value; }
        }

        protected Color _backcolor = Color.White;

        public System.Drawing.Color BackColor
        {
            get { return _backcolor; }
            set { _backcolor = value; }
        }
        protected System.Drawing.Bitmap bmp;
        protected System.Drawing.Graphics g;

        public fenlerenViewTemplate()
        {
            // Both font fields start on the same Verdana 8 font. _ownfont keeps that reference, so
            // Dispose still frees it after DefaultFont is pointed at another font.
            _basefont = _ownfont = new Font("Verdana", 8, FontStyle.Regular);
            bmp = new Bitmap(1, 1);
            g = Graphics.FromImage(bmp);
        }

        protected int _width;
        public int Width
        {
            set { _width = value; }
            get { return _width; }
        }

        /// <summary>
        /// Owns the font made here, the bitmap and the graphics; a font set through DefaultFont
        /// stays with its owner.
        /// </summary>
        public void Dispose()
        {
            _ownfont.Dispose();
            bmp.Dispose();
            g.Dispose();
        }

        /// <summary>
        /// The base version always throws, so any template used through this call must override it.
        /// </summary>
        public virtual ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The foreground color comes first in the argument order, which is the reverse of the
        /// order the fields are assigned in.
        /// </summary>
        public virtual void SetColors(System.Drawing.Color ForeColor, System.Drawing.Color BackColor)
        {
            _backcolor = BackColor;
            _forecolor = ForeColor;
        }

        #region ImgsViewTemplate Members


        public int GetWidth()
        {
            return _width;
        }

        public void SetWidth(int value)
        {
            _width = value;
        }

        /// <summary>
        /// The setter changes only _basefont. A font given here is not disposed by this template.
        /// </summary>
        public Font DefaultFont
        {
            get
            {
                return _basefont;
            }
            set
            {
                _basefont = value;
            }
        }

        #endregion

    }
}
