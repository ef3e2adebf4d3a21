/*
 * Lays out one row of a settings tree as a list of display blocks. CalcModule splits each value's
 * text into words: font tags switch the current font, image tags become image blocks, and the
 * other words become measured text cut to the column width. When a value is a non-group tree node,
 * its Tag supplies a fenlerenViewTreeSettingsData whose ControlStyle decides which editor blocks
 * are appended to the right of the label. The node's own block list is cleared and refilled on
 * each call. fenlerenViewTreeSettingsData later reads and writes the editor text by its position
 * in that list, so the block order built here is what visible_value depends on.
 */
using System;
using dalreNor.Core;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    class fenlerenViewTemplateSettings : fenlerenViewTemplateColumn
    {
        /// <summary>
        /// values may begin with an int that reserves a fixed width for the first column; the
        /// remaining values share what is left of _width equally. The method returns the list it
        /// filled, which is the node's own block list when a tree node was passed, not the list
        /// passed in.
        /// </summary>
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            // Registers the default font in the collection at regular style and rebinds
            // DefaultFont to the stored entry, so DefaultFontID refers to an entry in fonts.
            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];


            ImgsViewBlockCollection _blocks = blocks;
            int count = values.Length;
            if (count == 0)
                return _blocks;

            if (_width < 0)
                return blocks;


            // Even split between columns. For example, _width 300, three values and column_space 5
            // give w = 100 - 5 = 95; a leading int of 60 instead gives (300 - 60) / 2 - 5 = 115.
            int w = _width / count - this.column_space;
            int iter = 0;
            int first_param = 0;
            int block_id = 0;

            if (values[0].GetType() == typeof(int))
            {
                first_param = (int)values[0];
                w = (_width - first_param) / (count - 1) - this.column_space;
                iter = 1;
            }

            int offset = 0;
            int free_width;
            // Text may use at most two pixels less than the column width.
            free_width = w - 2;
            // Index of the first block added by this call; height stretching further down touches
            // only blocks from here on.
            int blocks_fix = _blocks.Count;
            SizeF size = new SizeF(0, 0);
            string s = string.Empty;
            // The row starts out at least as tall as one image.
            int max_height = images_height;

            fenlerenViewTreeSettingsData settings_data = null;
            fenlerenViewTreeNode node = null;

            for (int i = iter; i < count; i++)
            {
                string text = "";
                if (values[i].GetType() == typeof(string))
                {
                    text = (string)values[i];
                }
                else if (values[i].GetType() == typeof(fenlerenViewTreeNode))
                {
                    fenlerenViewTreeNode node_data = (fenlerenViewTreeNode)values[i];
                    text += node_data.FullText;

                    // Switches to the node's own block list and empties it, so the row is rebuilt
                    // from scratch; blocks_fix drops to 0 because no earlier blocks remain in that
                    // list.
                    _blocks = node_data.blocks;
                    node = node_data;
                    _blocks.Clear();
                    blocks_fix = 0;

                    if (!node_data.IsGroup)
                    {
                        settings_data = (fenlerenViewTreeSettingsData)node_data.Tag;
                        // The label gives up percent of its width to the editor. Example: w 105
                        // and percent 10 give part 10.5, so w becomes 95 after truncation. Tag
                        // must hold an fenlerenViewTreeSettingsData.
                        float part = (w / 100.0f) * settings_data.percent;
                        w -= (int)part;
                        free_width = w;
                    }
                }
               

                text = TagProcess(text);
                string[] words = text.Split(' ');

                int j = 0;


                // Left edge of this column. With a leading int 60, w 115 and column_space 5, the
                // second text column (i - iter = 1) starts at 60 + 120 = 180.
                offset = first_param + (i - iter) * (w + column_space);
                s = string.Empty;

                while (j < words.Length)
                {
                    string word = words[j].Replace("\r\n", "");

                    // A word that CheckTag maps to a font id (-1 means no tag) produces no block
                    // of its own; any text pending in s is first emitted as a block at the current
                    // offset, and only then does the default font change.
                    int font_id = CheckTag(word, ref fonts);
                    if (font_id != -1)
                    {
                        if (s != string.Empty)
                        {
                            if (size.Height > max_height)
                                max_height = (int)size.Height;
                            int n = AddBlock(_blocks, s, offset, 0, max_height, (int)size.Width);
                            _blocks[n].HOffset = 0;
                            _blocks[n].owner = node;

                            offset += (int)size.Width;
                            free_width -= (int)size.Width;
                            s = string.Empty;
                        }
                        DefaultFontID = font_id;
                        DefaultFont = fonts[font_id];
                        j++;
                        continue;
                    }

                    // Words that are not image tags yield a zero-width rectangle and fall through
                    // to the text branch.
                    Rectangle r = CheckImage(word.Trim());

                    if (r.Width > 0)
                    {
                        size = g.MeasureString(s, _basefont);

                        if (s != string.Empty)
                        {
                            if (size.Height > max_height)
                                max_height = (int)size.Height;
                            block_id = AddBlock(_blocks, s, offset, 0, max_height, (int)size.Width);
                            _blocks[block_id].HOffset = 0;
                            _blocks[block_id].owner = node;
                            offset += (int)size.Width;
                            s = string.Empty;
                            free_width -= (int)size.Width;
                        }
                        if (max_height < images_height)
                        {
                            max_height = images_height;
                            for (int k = blocks_fix; k < _blocks.Count; k++)
                            {
                                _blocks[k].ClientRectangle.Height = max_height;
                            }
                        }

                        // An image block is images_height square; the offset then advances by the
                        // image plus after_image_space.
                        block_id = AddBlock(_blocks, word, offset, 0, images_height, images_height);
                        _blocks[block_id].ImageRectangle = r;
                        _blocks[block_id].Type = fenlerenViewBlockType.Image;
                        _blocks[block_id].HOffset = 0;
                        _blocks[block_id].owner = node;

                        offset += images_height + after_image_space;
                        free_width -= r.Width + after_image_space;
                        j++;
                    }
                    else
                    {
                        // Text builds up word by word and is measured with _basefont after each
                        // addition. Once it is wider than free_width, characters are dropped from
                        // the end until it fits, and setting j to words.Length ends the loop, so
                        // the rest of the value's words are discarded. For example, with
                        // free_width 80, a run that measures 95 is shortened one character at a
                        // time until it measures 80 or less.
                        s += word + " ";
                        size = g.MeasureString(s, _basefont);
                        if (size.Width > free_width)
                        {
                            while (size.Width > free_width)
                            {
                                if (s != string.Empty)
                                {
                                    s = s.Substring(0, s.Length - 1);
                                    size = g.MeasureString(s, _basefont);
                                }
                                else
                                    break;
                            }
                            j = words.Length;
                        }
                        j++;
                    }
                }

                // Emits the remaining text in a fixed grey. If that text is taller than the row,
                // earlier blocks in the row are stretched to match. An empty filler block then
                // takes up whatever width is left in the column, so the next column or the editor
                // starts after it.
                if (s != string.Empty)
                {
                    if (size.Height > max_height)
                    {
                        max_height = (int)size.Height;
                        for (int i2 = blocks_fix; i2 < _blocks.Count; i2++)
                        {
                            _blocks[i2].ClientRectangle.Height = max_height;
                        }
                    }
                    block_id = AddBlock(_blocks, s, offset, 0, max_height, (int)size.Width);
                    _blocks[block_id].HOffset = 0;
                    _blocks[block_id].owner = node;
                    _blocks[block_id].ForeColor = Color.FromArgb(75,90,100);
                    offset += (int)size.Width;
                    free_width -= (int)size.Width;
                    
                    block_id = AddBlock(_blocks, "", offset, 0, max_height, free_width);
                    offset += free_width;
                    _blocks[block_id].HOffset = 0;
                    _blocks[block_id].owner = node;
                }
            }

            // settings_data is set only when a non-group node was seen. The editor then spans from
            // the end of the label to two pixels short of _width. Caption (None) matches no case
            // and adds nothing.
            if (settings_data != null)
            {
                w = _width - offset - 2;
                free_width = w;
                s = settings_data.selected_value;
                switch (settings_data.ControlStyle)
                {
                    case fenlerenViewControlTypes.Checkbox:
                        block_id = AddBlock(_blocks, "", offset, 0, max_height, free_width);
                        // Centres the checkbox image in the editor area. For example, free_width
                        // 100 and ImagesHeight 16 give a left offset of 42.
                        int w2 = (free_width - ImagesHeight) / 2;
                        // Only the exact string "True" selects the cell at column 14, row 0 of the
                        // image grid; any other value selects column 15, row 0.
                        string str = settings_data.selected_value == "True" ? "*IMG14,0":"*IMG15,0";
                        Rectangle r = CheckImage(str);
                        _blocks[block_id].OffsetLeft = w2;
                        _blocks[block_id].ImageRectangle = r;
                        _blocks[block_id].Type = fenlerenViewBlockType.Image;
                        _blocks[block_id].Text = "CHECKBOX";
                        _blocks[block_id].owner = settings_data;
                        settings_data.control_block = _blocks[block_id];
                        break;
                    case fenlerenViewControlTypes.Combobox:
                        // A combobox is a bordered text block followed by a square button block
                        // ImagesHeight wide, which together fill the editor area. This is why
                        // visible_value reads the combobox text from the second-to-last block.
                        free_width -= ImagesHeight;
                        block_id = AddBlock(_blocks, s, offset, 0, max_height, free_width);
                        _blocks[block_id].OffsetLeft = 2;
                        _blocks[block_id].HOffset = 0;
                        offset += free_width;
                        _blocks[block_id].owner = node;
                        _blocks[block_id].style = fenlerenViewBlockStyle.Bordered;
                        _blocks[block_id].BackColor = Color.White;
                        _blocks[block_id].FillBlock = true;

                        block_id = AddBlock(_blocks, "", offset, 0, max_height, ImagesHeight);
                        Rectangle r2 = CheckImage("*IMG15,2");
                        _blocks[block_id].OffsetLeft = 0;
                        _blocks[block_id].ImageRectangle = r2;
                        _blocks[block_id].Type = fenlerenViewBlockType.Image;
                        _blocks[block_id].Text = "COMBOBOX";
                        _blocks[block_id].owner = settings_data;
                        _blocks[block_id].style = fenlerenViewBlockStyle.Bordered;
                        settings_data.control_block = _blocks[block_id];
                        break;
                    case fenlerenViewControlTypes.Textbox:
                        block_id = AddBlock(_blocks, s, offset, 0, max_height, free_width);
                        _blocks[block_id].style = fenlerenViewBlockStyle.Bordered;
                        _blocks[block_id].OffsetLeft = 2;
                        _blocks[block_id].owner = settings_data;
                        _blocks[block_id].OffsetLeft = 3;
                        _blocks[block_id].Type = fenlerenViewBlockType.Custom;
                        _blocks[block_id].BackColor = Color.White;
                        _blocks[block_id].FillBlock = true;
                        settings_data.control_block = _blocks[block_id];
                        break;
                    case fenlerenViewControlTypes.PasswordText:
                        // The value is masked with one asterisk per character.
                        block_id = AddBlock(_blocks, GetPassChar(s), offset, 0, max_height, free_width);
                        _blocks[block_id].style = fenlerenViewBlockStyle.Bordered;
                        _blocks[block_id].OffsetLeft = 2;
                        _blocks[block_id].owner = settings_data;
                        _blocks[block_id].OffsetLeft = 3;
                        _blocks[block_id].Type = fenlerenViewBlockType.Custom;
                        _blocks[block_id].BackColor = Color.White;
                        _blocks[block_id].FillBlock = true;
                        settings_data.control_block = _blocks[block_id];
                        break;
                    case fenlerenViewControlTypes.Color:
                        block_id = AddBlock(_blocks, "", offset, 0, max_height, free_width);

                        _blocks[block_id].BackColor = Utils.ColorFromString(s);
                        _blocks[block_id].OffsetLeft = 2;
                        _blocks[block_id].owner = settings_data;
                        settings_data.control_block = _blocks[block_id];
                        break;
                }
            }
        

            // The row height is carried by the final block only; the text and image blocks above
            // it set HOffset to 0.
            _blocks[_blocks.Count - 1].HOffset = max_height;

            return _blocks;
        }

        /// <summary>
        /// Returns one '*' for each character of s; an empty s gives an empty string.
        /// </summary>
        private string GetPassChar(string s)
        {
            string res = string.Empty;
            for (int i = 0; i < s.Length; i++)
                res += "*";

            return res;
        }

        /// <summary>
        /// The three named tokens map to the first three cells of the top row of a grid of
        /// images_height squares. "*IMGx,y" maps to column x, row y: with images_height 16,
        /// "*IMG15,2" gives (240, 32, 16, 16). An *IMG word without a comma or with non-numeric
        /// parts throws. Any other word returns an empty rectangle, which callers treat as text.
        /// </summary>
        protected override Rectangle CheckImage(string word)
        {
            if (word == "*OPEN*")
            {
                return new Rectangle(0, 0, images_height, images_height);
            }
            else if (word == "*CLOSE*")
            {
                return new Rectangle(images_height, 0, images_height, images_height);
            }
            else if (word == "*SPACE*")
            {
                return new Rectangle(images_height * 2, 0, images_height, images_height);
            }
            else if (word.IndexOf("*IMG") == 0)
            {
                string[] data = word.Substring(4).Split(',');
                int x = System.Convert.ToInt32(data[0]);
                int y = System.Convert.ToInt32(data[1]);
                return new Rectangle(images_height * x, images_height * y, images_height, images_height);
            }
            return new Rectangle(0, 0, 0, 0);
        }
        
    }
    /// <summary>
    /// Caption shares the value 0 with None, so CalcModule adds no editor for it.
    /// </summary>
    public enum fenlerenViewControlTypes
    {
        None = 0,
        Caption = None,
        Checkbox = 1,
        Textbox = 2,
        Combobox = 3,
        PasswordText = 4,
        Color = 5
    }
    public class fenlerenViewTreeSettingsData
    {
        public fenlerenViewControlTypes ControlStyle;
        /// <summary>
        /// Reads the editor text by its position in the node's block list and returns empty when
        /// there is no node or fewer than three blocks. The setter writes to the same position
        /// without these checks, so node must be set and its row must already be laid out.
        /// </summary>
        public string visible_value
        {
            get
            {
                if (node == null)
                    return string.Empty;

                if (node.blocks.Count < 3)
                    return string.Empty;

                if (ControlStyle == fenlerenViewControlTypes.Combobox)
                    return node.blocks[node.blocks.Count - 2].Text;
                else
                    return node.blocks[node.blocks.Count - 1].Text;
            }
            set 
            {
                if (ControlStyle == fenlerenViewControlTypes.Combobox)
                    node.blocks[node.blocks.Count - 2].Text = value;
                else
                    node.blocks[node.blocks.Count - 1].Text = value;
            }
        }
        /// <summary>
        /// Percentage of the label column's width handed over to the editor.
        /// </summary>
        public int percent = 10;
        public string[] value;
        /// <summary>
        /// Text shown in the editor; for a checkbox it is compared with "True".
        /// </summary>
        public string selected_value = string.Empty;
        public fenlerenViewBlock control_block;
        public fenlerenViewTreeNode node;
    }
}
