/*
 * Defines the blocks that the view lays out and draws, and the collections and interfaces that
 * move them between the view, its templates and its item lists. A block holds a rectangle, text or
 * an image area, a font id, colours and an optional strip of animation frames. The template and
 * item interfaces take the block, template and font collections by reference. Blocks refer to
 * fonts only by an integer id into one shared font collection. A tap is reported as click data
 * that carries the tapped block.
 */
using System;
using System.Collections;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    public enum fenlerenViewBlockType
    {
        Text,
        Image,
        Custom
    }

    public enum fenlerenViewBlockStyle
    {
        Plain,
        Bordered
    }

    /// <summary>
    /// One drawn piece of a line. A block with HOffset above zero ends its line, and HOffset is
    /// that line's height.
    /// </summary>
    public class fenlerenViewBlock
    {
        public Rectangle ClientRectangle;
        public int HOffset;
        public string Text = string.Empty;
        public fenlerenViewBlockType Type = fenlerenViewBlockType.Text;
        /// <summary>
        /// An id from fenlerenViewFontCollection, not a Font; the drawing code resolves it with
        /// fonts[Font].
        /// </summary>
        public int Font;
        public Color ForeColor = Color.Black;
        public Color BackColor = Color.White;
        public Rectangle ImageRectangle;
        public int OffsetLeft;
        public fenlerenViewBlockStyle style = fenlerenViewBlockStyle.Plain;
        public bool FillBlock;
        /// <summary>
        /// Whatever produced the block: the chat log compares it with its items, and the tree
        /// compares it with nodes or settings data, to learn what a tap hit.
        /// </summary>
        public object owner;

        /// <summary>
        /// Animation: frames of FrameWidth side by side in CustomSmile, each shown for its
        /// FramesTiming entry in timer ticks.
        /// </summary>
        public Bitmap CustomSmile;
        public int TotalFrames;
        public int CurrentFrame;
        public int CurrentFrameTime;
        public int FrameWidth;
        public int FrameHeight;
        /// <summary>
        /// Holds boxed ints, one for each frame; the tree reads them with an (int) cast.
        /// </summary>
        public ArrayList FramesTiming;
    }

    public interface ImgsViewBlockCollection
    {
        int Count { get; }
        fenlerenViewBlock this[int index] { get; }
        void Add(fenlerenViewBlock block);
        void Clear();
    }

    public class fenlerenViewBlockCollection : ImgsViewBlockCollection
    {
        /// <summary>
        /// An untyped list, so the indexer casts; Add accepts only blocks, so that cast holds.
        /// </summary>
        private ArrayList _elems = new ArrayList();

        public int Count
        {
            get { return _elems.Count; }
        }

        public fenlerenViewBlock this[int index]
        {
            get { return (fenlerenViewBlock)_elems[index]; }
        }

        public void Add(fenlerenViewBlock block)
        {
            _elems.Add(block);
        }

        public void Clear()
        {
            _elems.Clear();
        }
    }

    public interface ImgsViewItemCollection
    {
        void RecalcItems(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts);
    }

    public interface ImgsViewTemplate
    {
        ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts);
        void SetColors(Color ForeColor, Color BackColor);
        Color ForeColor { get; set; }
        int GetWidth();
        void SetWidth(int value);
        Font DefaultFont { get; set; }
    }

    /// <summary>
    /// Fonts shared by a view's templates; an equal request returns the id of the font made first.
    /// </summary>
    public class fenlerenViewFontCollection
    {
        /// <summary>
        /// Parallel lists: a key's index in _keys is the id of its Font in _fonts. Both grow only
        /// in Add, one item each time, so they stay aligned.
        /// </summary>
        private ArrayList _fonts = new ArrayList();
        private ArrayList _keys = new ArrayList();

        public int Add(string name, float size, FontStyle style)
        {
            // Name, size and style make the identity; for example "a", 9 and Bold give the key
            // "a|9|Bold".
            string key = name + "|" + size.ToString() + "|" + style.ToString();
            int id = _keys.IndexOf(key);
            if (id != -1)
                return id;
            _keys.Add(key);
            // ArrayList.Add returns the new index, which matches the key's index. For example, the
            // first font gets id 0, a different one gets 1, and asking for the first again returns
            // 0.
            return _fonts.Add(new Font(name, size, style));
        }

        public Font this[int id]
        {
            // An id of -1, which CheckTag returns for plain words, is out of range here and
            // throws.
            get { return (Font)_fonts[id]; }
        }
    }

    public delegate void fenlerenViewOnClick(object sender, fenlerenViewClickData eventdata);

    public class fenlerenViewClickData
    {
        public fenlerenViewBlock block;

        public fenlerenViewClickData(fenlerenViewBlock block)
        {
            this.block = block;
        }
    }
}
