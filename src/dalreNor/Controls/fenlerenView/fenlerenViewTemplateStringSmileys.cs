/*
 * Wraps one string or message into lines of text blocks and inline image blocks that fit the
 * template width. Words are tried one at a time; text known to fit waits in tmpbuf and becomes a
 * block when a font tag, an image, a line break or an overflowing word ends it. Image codes and
 * smiley words found by the ImageResolver become image blocks, and animated smileys from
 * ConfigParser get frame data. A word wider than a whole line is split by characters. Blocks on
 * one line share a height that rises for all of them when a taller piece joins. The block that
 * ends a line keeps HOffset equal to the line height, while a block followed by more on its line
 * gets 0.
 */
using System;
using System.Drawing;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplateStringSmileys : fenlerenViewTemplateString
    {
        /// <summary>
        /// Side of one square cell in the image strip; CalcModule recomputes it from the owner's
        /// image height on every call.
        /// </summary>
        protected int images_height = 16;
        protected int images_space = 4;
        /// <summary>
        /// Rows in the owner's image strip; images_height is the strip height divided by this.
        /// </summary>
        public int images_rows = 1;

        /// <summary>
        /// Высота смайла
        /// </summary>
        public int ImagesHeight
        {
            get
            {
                return images_height;
            }
            // A value set here is replaced by the next CalcModule.
            set
            {
                images_height = value;
            }
        }

        /// <summary>
        /// Used to rewrite smiley text before splitting and to look up a word's cell index.
        /// </summary>
        ImageResolver resolv = new ImageResolver();

        /// <summary>
        /// Разбивает строку на блоки
        /// </summary>
        /// <param name="lb"></param>
        /// <param name="modleft"></param>
        /// <param name="modtop"></param>
        /// <param name="maxh"></param>
        /// <param name="width"></param>
        /// <param name="coll"></param>
        protected int AddBlock(ImgsViewBlockCollection coll, string lb, int modleft, int modtop, int maxh, int width)
        {
            // The block takes the template's current colours and font id, with ClientRectangle as
            // (left, top, width, height). HOffset starts at the line height, so callers set it to
            // 0 when more follows on the same line. Returns the new block's index.
            fenlerenViewBlock b = new fenlerenViewBlock();
            b.BackColor = this.BackColor;
            b.ForeColor = this.ForeColor;
            b.ClientRectangle = new System.Drawing.Rectangle(modleft, modtop, width, maxh);
            b.Text = lb;
            b.Type = fenlerenViewBlockType.Text;
            b.HOffset = maxh;
            b.Font = DefaultFontID;
            coll.Add(b);
                return coll.Count-1;
        }

        /// <summary>
        /// Устанавливает высоту для блоков
        /// </summary>
        /// <param name="mincount"></param>
        /// <param name="modtop"></param>
        /// <param name="maxh"></param>
        /// <param name="coll"></param>
        private void SetHeight(fenlerenViewBlockCollection coll, int mincount, int modtop, int maxh)
        {
        }

        /// <summary>
        /// Обработка смайлов
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string ProcessSpaceSmileys(string txt)
        {
            return resolv.ReplaceSmileys(txt);
        }

        /// <summary>
        /// Расчет блоков
        /// </summary>
        /// <param name="values"></param>
        /// <param name="res"></param>
        /// <returns></returns>
        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection res, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            DefaultFontID = fonts.Add(DefaultFont.Name, DefaultFont.Size, FontStyle.Regular);
            DefaultFont = fonts[DefaultFontID];
            // The owner must be a fenlerenView; for anything else the as cast gives null and this
            // line throws.
            images_height = (this.owner as fenlerenView).Images.Height/images_rows;

            string srctext = string.Empty;

            // Accepts a string or a dalreNorMessage; any other value leaves the text empty.
            if (values[0].GetType() == typeof(string))
            {
                srctext = TagProcess((string)values[0]);
            }
            if (values[0].GetType() == typeof(dalreNorMessage))
            {
                dalreNor.Core.dalreNorMessage msg = (dalreNorMessage)values[0];
                // A message reads as its time, then the sender's name if incoming or the
                // recipient's if outgoing, then " > " and the text.
                srctext = msg.msgtime + " ";
                if (msg.direction == dalreNorMessageDirection.Incoming)
                    srctext += msg.frommsg.DisplayName + " > " + msg.msgtext;
                else
                    srctext += msg.tomsg.DisplayName + " > " + msg.msgtext;

                srctext = TagProcess(srctext);
            }
            //текст для обработки
            srctext = ProcessSpaceSmileys(srctext);
            // A lone "\n" breaks the line too, as the "\r\n" searched for below.
            srctext = srctext.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // Index of the first block on the current line; height updates run from here to the
            // end.
            int blockcount = res.Count;

            //разбиватель текста на блоки
            string[] words = srctext.Split(' ');
            int pwl = words.Length;
            int a = 0;
            string currbuf = string.Empty;
            // tmpbuf holds words known to fit on the line; currbuf is tmpbuf plus the word being
            // tried and is only measured.
            string tmpbuf = string.Empty;

            //левая граница последнего блока
            int lastleft = 0;

            //размер строки текста в пикселях, оставшейся свободной в строке
            SizeF sz = new SizeF(0,0);

            //длина самого длинного по высоте блока
            int maxh = 0;

            //координата верхней границы
            int modtop = 0;

            //координата левой границы
            int modleft = 1;
            // Width still free on the current line.
            int modwidth = _width;

            while (a < pwl)
            {
                // The word's own "\r\n" is stripped here, but words[a] keeps it for the line-break
                // check further down.
                string currword = words[a].Replace("\r\n", "");
                currword = currword.Trim();
                if (currword == string.Empty) {a++; continue;}

                // A font tag closes the waiting text as a block, moves modleft past it and starts
                // the next block in the new font.
                int fid = CheckTag(currword, ref fonts);
                if (fid != -1)
                {
                    if (tmpbuf != string.Empty)
                    {
                        //обработка вытолкнутого куска текста
                        if (sz.Height > maxh) maxh = (int)sz.Height;
                        int id = AddBlock(res, tmpbuf, modleft, modtop, maxh, _width - modleft);
                        res[id].HOffset=0;
                        modleft += (int)(sz.Width);
                        modwidth = _width - modleft;
                        lastleft = modleft;
                        tmpbuf = string.Empty;
                        currbuf = string.Empty;
                    }


                    DefaultFontID = fid;
                    DefaultFont = fonts[fid];
                    a++;
                    continue;
                }

                int pos_in_colframes = -1;

                // pos_in_colframes stays -1 for *IMG codes and gets the resolver's index for
                // smiley words. That index also picks the animated smiley, whose full frame size
                // then replaces the strip cell when the list has one at that index.
                Rectangle smy = CheckImage(currword, ref pos_in_colframes);
                fenlerenAnimatedSmile ansm = null;
                if (pos_in_colframes != -1)
                {
                    ansm = ConfigParser.Instance.animated_smileys[pos_in_colframes];

                    if(ansm!=null)
                        smy = new Rectangle(0, 0, ansm.Width, ansm.Height);
                }

                if (smy.Width > 0)
                {
                    //обработка вытолкнутого куска текста
                    sz = g.MeasureString(currbuf, _basefont);

                        int txt_id = -1;
                        if (tmpbuf != string.Empty)
                        {
                            if (sz.Height > maxh) maxh = (int)sz.Height;
                            txt_id = AddBlock(res, tmpbuf, modleft, modtop, maxh, (int)(sz.Width + 1));
                            modleft += (int)sz.Width;
                            tmpbuf = string.Empty;
                            currbuf = string.Empty;
                        }

                    a++;
                    modwidth = _width - modleft;
                    // If the image does not fit in the rest of the line, the line is closed: its
                    // last block gets the line height, and the image starts a new line whose
                    // height begins at the image's.
                    if (modwidth < smy.Width)
                    {
                        res[res.Count-1].HOffset = maxh;
                        modleft = 1;
                        modtop += maxh;
                        maxh = smy.Height;

                        blockcount = res.Count;
                    }
                    else if (txt_id != -1)
                    {
                        // The image stays on this line, so the text block before it does not end
                        // the line.
                        res[txt_id].HOffset = 0;
                    }

                    if (maxh < smy.Height)
                    {
                        maxh = smy.Height;
                        for (int i = blockcount; i < res.Count; i++)
                        {
                            res[i].ClientRectangle.Height = maxh;
                        }                        
                    }


                    string src = currword;
                    { 
                        int bid = AddBlock(res, "", modleft, modtop, maxh, smy.Width);

                        res[bid].ImageRectangle = smy;
                        res[bid].Type = fenlerenViewBlockType.Image;
                        res[bid].HOffset = 0;
                        // The image block keeps its source word as Text.
                        res[bid].Text = src;

                        modleft += smy.Width;
                        
                        if (pos_in_colframes != -1 && ansm != null)
                        {
                            SetAnimateProperties(res[bid], ansm);
                        }
                    }
                    
                    modwidth = _width - modleft;
                    if (a < pwl) words[a] = " " + words[a];
                }
                else
                {
                    currbuf = currbuf + currword + " ";
                    sz = g.MeasureString(currbuf, _basefont);
                    //размер больше размера видимой строки
                    if (sz.Width > modwidth)
                    {
                        // With fitted text waiting, that text closes the line. a is not advanced,
                        // so the next pass retries the same word on a fresh line.
                        if (tmpbuf != string.Empty)
                        {
                            //обработка вытолкнутого куска текста
                            if (sz.Height > maxh ) maxh = (int)sz.Height;
                            AddBlock(res, tmpbuf, modleft, modtop, maxh, _width-modleft);
                            modleft = 1;
                            modwidth = _width;
                            lastleft = 1;
                            modtop += maxh;
                            tmpbuf = string.Empty;

                            currbuf = string.Empty;

                            
                        }
                        else
                        {
                           
                            //обработка пустой строки
                            //двигаем строку в новую строку
                            if (modleft > 1)
                            {
                                // The line already holds blocks, such as an image, so the word
                                // moves to a new line and is retried there.
                                modtop += maxh;
                                modleft = 1;
                                modwidth = _width;                            
                                lastleft = 1;
                                
                                currbuf = string.Empty;
                                tmpbuf = string.Empty;
                                //если что в строке и уже есть, то начинаем с новых блоков
                                res[res.Count-1].HOffset = maxh;
                                blockcount = res.Count;


                                maxh = 0;            
                            }
                            else
                            {
                                // A word wider than an empty line is split. With 100 px free and
                                // characters about 12 px wide, "abcdefghij" grows to "abcdefghi"
                                // (108 px) before the loop stops. j steps back to 8, "abcdefgh"
                                // becomes the line's block, and "ij" stays in words[a] for the
                                // next pass.
                                modwidth = _width - lastleft;
                                currbuf = tmpbuf;
                                string nw = currword[0].ToString();
                                int j = 1;
                                SizeF s = g.MeasureString(nw, _basefont);
                                while (s.Width < modwidth && j < currword.Length)
                                {
                                    nw += currword[j];
                                    j++;
                                    s = g.MeasureString(nw, _basefont);   
                                }
                                j--;

                                tmpbuf += currword.Substring(0,j);
                                words[a] = currword.Substring(j);


                                //ну наконец-то... но если максимальная высота по блокам уложилась, 
                                //поднимаем все блоки чуть-чуть выше ??
                                if (s.Height > maxh)
                                {
                                    maxh = (int)s.Height;
                                    for (int i = blockcount; i < res.Count; i++)
                                    {
                                            res[i].ClientRectangle.Height =maxh;
                                    }
                                }

                                AddBlock(res, tmpbuf, modleft, modtop, maxh, _width-modleft);

                                blockcount = res.Count;
                                modleft = 1;
                                modwidth = _width;
                                modtop +=maxh;

                                tmpbuf = string.Empty;
                                currbuf = string.Empty;
                                maxh = 0;
                            }
                        }
                    }
                    else 
                    {   //размер оставльного куска меньше ширины экрана
                        //смотрим, есть ли перенос на след. строку
                        int sp = words[a].IndexOf("\r\n");
                        // For the word "foo\r\nbar", "foobar" was measured. "foo" is added to
                        // tmpbuf and closes the line, and words[a] becomes "bar", which starts the
                        // new line on the next pass.
                        if (sp != -1)
                        {
                            if (sz.Height > maxh)
                            {
                                maxh = (int)sz.Height;
                                for (int i = blockcount; i < res.Count; i++)
                                {
                                    res[i].ClientRectangle.Height = maxh;
                                }
                            }
                            tmpbuf += words[a].Substring(0, sp);
                            words[a] = words[a].Substring(sp+2);
                            AddBlock(res, tmpbuf, modleft, modtop, maxh, _width - modleft);
                            blockcount = res.Count;
                            modleft = 1;
                            modwidth = _width;
                            lastleft = 1;
                            modtop += maxh;
                            tmpbuf = string.Empty;

                            currbuf = string.Empty;
                            
                            maxh = 0;
                        }
                        else
                        {
                            // The word fits and has no break, so the line so far is kept and
                            // lastleft records its width.
                            lastleft = (int)sz.Width;
                            tmpbuf = currbuf;
                            a++;
                        }
                    }

                }
            }

            // Text left over becomes the final block, taking the rest of the line.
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
                AddBlock(res, currbuf, modleft, modtop, maxh, _width - modleft);
            }

            // maxh is 0 when a break or a split has just closed the line, and the block that
            // closed it already holds its height.
            if (maxh > 0)
            {
                res[res.Count - 1].HOffset = maxh;
            }
            
            modtop += maxh;
            
            return res;
        }


        //Проверяет слово на код иконки
        protected virtual Rectangle CheckImage(string word, ref int sindex)
        {
            {
                // "*IMGx,y" picks a grid cell and leaves sindex as the caller set it. Any other
                // word is looked up by the resolver and, if found, maps to that cell of the top
                // row.
                if (word.IndexOf("*IMG") == 0)
                {
                    string[] xy = word.Substring(4).Split(',');

                    // A word that only starts like an image code is text.
                    int x, y;
                    if (xy.Length < 2 || !int.TryParse(xy[0], out x) || !int.TryParse(xy[1], out y))
                        return new Rectangle(0, 0, 0, 0);
                    return new Rectangle(images_height * x, images_height * y, images_height, images_height);
                }
                else
                {
                    sindex = resolv.CheckWord(word.Trim());
                    if (sindex == -1)
                        return new Rectangle(0, 0, 0, 0);
                    return new Rectangle(sindex * images_height, 0, images_height, images_height);
                }
            }
        }
        protected virtual Rectangle CheckImage(string word)
        {
            int temp=0;
            // For callers that only need the rectangle; the resolver index is dropped.
            return CheckImage(word, ref temp);
        }

        private void SetAnimateProperties(fenlerenViewBlock block, fenlerenAnimatedSmile ansm)
        {
            // Playback starts at frame 0 with that frame's duration, and the block gets the
            // smiley's timing list for later frames.
            block.CustomSmile = ansm.smiley;
            block.TotalFrames = ansm.FramesCount;
            block.CurrentFrame = 0;
            block.CurrentFrameTime = (int)ansm.FramesTiming[block.CurrentFrame];
            block.FrameHeight = ansm.Height;
            block.FrameWidth = ansm.Width;
            block.FramesTiming = ansm.FramesTiming;
        }
    }
}
