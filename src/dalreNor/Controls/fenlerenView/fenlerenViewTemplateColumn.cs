/*
 * Lays out one row of columns. Each value after an optional leading int indent gets an equal share
 * of the template width, and its text is split into words. The words become text blocks, icon
 * blocks for *OPEN*, *CLOSE*, *SPACE* and *IMGx,y codes, or font switches. Text that overflows a
 * column is cut to fit and that column's remaining words are dropped, so a row stays a single line
 * at top 0. A tree node value gets its blocks in its own cleared collection; other values write
 * into the collection passed in.
 */
using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Шаблон строки из нескольких колонок
    /// </summary>
    public class fenlerenViewTemplateColumn : fenlerenViewTemplateStringSmileys
    {
        protected int column_space = 5;
        protected int after_image_space = 4;

        /// <summary>
        /// Расчет блоков по колонкам
        /// </summary>
        /// <param name="values"></param>
        /// <param name="blocks"></param>
        /// <returns></returns>
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            // The default font is registered in this fonts collection first, so DefaultFontID
            // indexes into it.
            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];

            ImgsViewBlockCollection res = blocks;
            int colcount = values.Length;
            if (colcount == 0) return res;
            // A negative width leaves blocks as they are.
            if (_width < 0) return blocks;

            //ширина колонки
            int colwidth = _width / colcount - column_space;
            int firstcol = 0;
            int indent = 0;
            //первое значение может задавать отступ слева
            if (values[0].GetType() == typeof(int))
            {
                indent = (int)values[0];
                // Example: _width 200 with values { 16, node, node } gives colwidth (200 - 16) / 2
                // - 5 = 87. The first text column starts at 16 and the second at 16 + 92 = 108; as
                // the last column, it takes 200 - 108 = 92.
                colwidth = (_width - indent) / (colcount - 1) - column_space;
                firstcol = 1;
            }

            int modleft = 0;
            int modwidth = colwidth;
            int blockcount = res.Count;
            SizeF sz = new SizeF(0, 0);
            string currbuf = string.Empty;
            int maxh = 0;

            for (int col = firstcol; col < colcount; col++)
            {
                fenlerenViewTreeNode node = null;
                string text = "";
                if (values[col].GetType() == typeof(string))
                {
                    text = (string)values[col];
                }
                if (values[col].GetType() == typeof(fenlerenViewTreeNode))
                {
                    fenlerenViewTreeNode treenode = (fenlerenViewTreeNode)values[col];
                    text += treenode.FullText;
                    // From here blocks go into the node's own collection, which is cleared, and
                    // blockcount is reset so height changes start at its first block. A string
                    // value after a node keeps writing into that node's collection.
                    res = treenode.blocks;
                    node = treenode;
                    res.Clear();
                    blockcount = 0;
                }

                text = TagProcess(text);
                string[] words = text.Split(' ');
                int a = 0;

                // The text columns start right of the indent; the last column takes whatever
                // width is left.
                modleft = (col - firstcol) * (colwidth + column_space);
                modleft += indent;
                if (col == colcount - 1)
                    modwidth = _width - modleft;
                else
                    modwidth = colwidth;

                currbuf = string.Empty;
                while (a < words.Length)
                {
                    string currword = words[a].Replace("\r\n", "");

                    // A font tag turns the text gathered so far into a block in the old font, then
                    // switches the font for the following words.
                    int fid = CheckTag(currword, ref fonts);
                    if (fid != -1)
                    {
                        if (currbuf != string.Empty)
                        {
                            if (sz.Height > maxh) maxh = (int)sz.Height;
                            int id = AddBlock(res, currbuf, modleft, 0, maxh, (int)sz.Width);
                            res[id].HOffset = 0;
                            res[id].owner = node;
                            modleft += (int)sz.Width;
                            modwidth -= (int)sz.Width;
                            currbuf = string.Empty;
                        }
                        DefaultFontID = fid;
                        DefaultFont = fonts[fid];
                        a++;
                        continue;
                    }

                    Rectangle img = CheckImage(currword.Trim());
                    if (img.Width > 0)
                    {
                        sz = g.MeasureString(currbuf, _basefont);
                        int txt_id = 0;
                        if (currbuf != string.Empty)
                        {
                            if (sz.Height > maxh) maxh = (int)sz.Height;
                            txt_id = AddBlock(res, currbuf, modleft, 0, maxh, (int)sz.Width);
                            res[txt_id].HOffset = 0;
                            res[txt_id].owner = node;
                            modleft += (int)sz.Width;
                            currbuf = string.Empty;
                            modwidth -= (int)sz.Width;
                        }

                        // An icon taller than the text so far raises the row height, and blocks
                        // added since blockcount are stretched to match.
                        if (maxh < images_height)
                        {
                            maxh = images_height;
                            for (int i = blockcount; i < res.Count; i++)
                            {
                                res[i].ClientRectangle.Height = maxh;
                            }
                        }

                        // Icons are images_height squares; the gap after an icon is added to
                        // modleft and taken off modwidth.
                        int bid = AddBlock(res, currword, modleft, 0, images_height, images_height);
                        res[bid].ImageRectangle = img;
                        res[bid].Type = fenlerenViewBlockType.Image;
                        res[bid].HOffset = 0;
                        res[bid].owner = node;
                        modleft += images_height + after_image_space;
                        modwidth -= img.Width + after_image_space;
                        a++;
                    }
                    else
                    {
                        currbuf = currbuf + currword + " ";
                        sz = g.MeasureString(currbuf, _basefont);
                        //текст не помещается в колонку - обрезаем
                        if (sz.Width > modwidth)
                        {
                            // The overflowing word stays in the buffer, which loses one character
                            // at a time from its end until it fits. Setting a to words.Length then
                            // ends the column, so later words are not shown.
                            while (sz.Width > modwidth)
                            {
                                if (currbuf != string.Empty)
                                    currbuf = currbuf.Substring(0, currbuf.Length - 1);
                                else
                                    break;
                                sz = g.MeasureString(currbuf, _basefont);
                            }
                            a = words.Length;
                        }
                        a++;
                    }
                }

                if (currbuf != string.Empty)
                {
                    if (sz.Height > maxh)
                    {
                        maxh = (int)sz.Height;
                        for (int i = blockcount; i < res.Count; i++)
                        {
                            res[i].ClientRectangle.Height = maxh;
                        }
                    }
                    // Remaining text becomes one block, followed by an empty block so the column's
                    // full width is covered.
                    int id = AddBlock(res, currbuf, modleft, 0, maxh, (int)sz.Width);
                    res[id].HOffset = 0;
                    res[id].owner = node;
                    modwidth -= (int)sz.Width;
                    //пустой блок до конца колонки
                    id = AddBlock(res, "", modleft + (int)sz.Width, 0, maxh, modwidth);
                    res[id].HOffset = 0;
                    res[id].owner = node;
                }

                if (node != null)
                    node.RestoreAnimation();
            }

            // Every block added here has HOffset 0 except this last one, which gets the row
            // height.
            res[res.Count - 1].HOffset = maxh;
            return res;
        }

        //Проверяет слово на код иконки
        protected override Rectangle CheckImage(string word)
        {
            // The three named codes map to the first three cells of the icon strip's top row.
            if (word == "*OPEN*")
                return new Rectangle(0, 0, images_height, images_height);
            if (word == "*CLOSE*")
                return new Rectangle(images_height, 0, images_height, images_height);
            if (word == "*SPACE*")
                return new Rectangle(images_height * 2, 0, images_height, images_height);
            // "*IMGx,y" picks column x and row y of the icon grid; with 16-pixel icons, "*IMG2,1"
            // gives the cell at (32, 16). A code that does not parse, or any other word, yields an
            // empty rectangle, and callers treat that as text.
            if (word.IndexOf("*IMG") == 0)
            {
                string[] xy = word.Substring(4).Split(',');

                int x, y;
                if (xy.Length < 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y))
                    return new Rectangle(0, 0, 0, 0);
                return new Rectangle(images_height * x, images_height * y, images_height, images_height);
            }
            return new Rectangle(0, 0, 0, 0);
        }
    }
}
