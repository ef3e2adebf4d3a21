/*
 * Turns list entries and tree nodes into display blocks by passing their values to templates
 * chosen by TemplateID. A plain item copies its colours into its template and then passes its
 * value as the only element. The node collection walks the visible nodes of the view's node
 * collection instead. In two-column mode it packs a node and the next visible node of the same or
 * deeper level into one row. Groups without visible children can be skipped, and cache_bad is set
 * on the node collection after each pass.
 */
using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Элемент
    /// </summary>
    public class fenlerenViewItem
    {
        public object Tag;
        /// <summary>
        /// Either a string or any other object; Text converts it with ToString, so a null value
        /// makes Text throw.
        /// </summary>
        object _itemvalue;
        public int TemplateID;
        public int ItemNo;
        public Color BackColor = Color.White;
        public Color ForeColor = Color.Black;

        public fenlerenViewItem(string text, int template)
        {
            this._itemvalue = text;
            TemplateID = template;
        }

        public fenlerenViewItem(object val, int template)
        {
            this._itemvalue = val;
            TemplateID = template;
        }

        public void CalcItem(ImgsViewBlockCollection blocks, fenlerenViewTemplateCollection templates, fenlerenViewFontCollection fonts)
        {
            // Templates are shared between items, so the colours must be written again before each
            // item's CalcModule.
            templates[TemplateID].SetColors(ForeColor, BackColor);
            // The value is wrapped in a one-element array, the shape CalcModule takes for a single
            // string or column.
            templates[TemplateID].CalcModule(new object[] { _itemvalue }, ref blocks, ref templates, ref fonts);
        }
        public string Text
        {
            get
            {
                return _itemvalue.ToString();
            }
            set
            {
                _itemvalue = value;
            }
        }

        public object Value
        {
            get
            {
                return _itemvalue;
            }
            set
            {
                _itemvalue = value;
            }
        }
    }

    public class fenlerenViewItemCollection:ImgsViewItemCollection
    {
        private System.Collections.ArrayList _elems;        

        public fenlerenViewItemCollection()
		{
			_elems = new System.Collections.ArrayList();
		}

        public void Clear()
		{
			_elems.Clear();
		}

		public fenlerenViewItem this[int key]
		{
			get
			{
				return(fenlerenViewItem) _elems[key];
			}
			set
			{
				_elems[key] = value;
			}
		}
  
		public void Insert(int position, fenlerenViewItem item)
		{
			_elems.Insert(position, item);
		}
 
		public int Add(fenlerenViewItem item)
		{
			// Returns the new item's index from ArrayList.Add.
			return _elems.Add(item);
		}

		public int Count
		{
			get 
			{
				return _elems.Count;
			}
        }

        public virtual void RecalcItems(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {
            // Items are laid out in list order, and each call writes into the same blocks
            // collection.
            for (int i = 0; i < Count; i++)
            {
                this[i].CalcItem(blocks, templates, fonts);
            }
        }
    }

    public class fenlerenViewItemNodesCollection : fenlerenViewItemCollection
    {
        /// <summary>
        /// Left indent passed to the template for nodes below level 0; level-0 nodes get 2 instead.
        /// </summary>
        public int NodeFirstSpace=16;        
        public int TemplateID;
        /// <summary>
        /// Only 1 and 2 are handled; any other value makes RecalcItems do nothing.
        /// </summary>
        public int ColumnCount = 2;
        /// <summary>
        /// When set, a group with no visible children has its blocks cleared instead of being laid
        /// out.
        /// </summary>
        public bool HideEmptyGroup = true;

        public fenlerenViewItemNodesCollection()
        {
        }

        public override void RecalcItems(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {
            if (ColumnCount == 2)
            {
                RecalcItems_2(ref blocks, ref templates, ref fonts);
            }
            if (ColumnCount == 1)
                RecalcItems_1(ref blocks, ref templates, ref fonts);
        }

        public void RecalcItems_1(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {            
            // blocks must be a fenlerenViewNodeCollection; for any other type the as cast gives
            // null and this line throws.
            fenlerenViewTreeNodesCollection coll = (blocks as fenlerenViewNodeCollection).Values;

            for (int i = 0; i < coll.Count; )
            {
                fenlerenViewTreeNode cur = coll[i];
                //если не видимая, то переходим сразу к следующей итерации
                if (!cur.Visible)
                {
                    i++;
                    continue;
                }

                if (!cur.IsGroup)
                {
                    if (cur.Level == 0)
                    {
                        // fenlerenViewTemplateColumn takes the leading int as the left indent for
                        // the columns after it.
                        templates[TemplateID].CalcModule(new object[] { 2, cur }, ref blocks, ref templates, ref fonts);
                    }
                    else
                    {
                        templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, cur }, ref blocks, ref templates, ref fonts);
                    }
                }
                else
                    if (HideEmptyGroup)
                    {
                        if (cur.VisibleChildCount > 0)
                        {
                            // A group is passed alone, without an indent.
                            templates[TemplateID].CalcModule(new object[] { cur }, ref blocks, ref templates, ref fonts);
                        }
                        else
                        {
                            // The group is left with no blocks.
                            cur.blocks.Clear();
                        }
                    }
                    else
                    {
                        templates[TemplateID].CalcModule(new object[] { cur }, ref blocks, ref templates, ref fonts);
                    }
                
                i++;
            }

            (blocks as fenlerenViewNodeCollection).cache_bad = true;
        }

        /// <summary>
        /// Example with nodes A (level 1), B hidden and C (level 1): at i = 0 the scan passes B and
        /// stops on C with j = 3. A and C go into one row, i jumps to 3, and C is not laid out
        /// again.
        /// </summary>
        public void RecalcItems_2(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {
            fenlerenViewTreeNodesCollection coll = (blocks as fenlerenViewNodeCollection).Values;

            for(int i=0;i<coll.Count;)
            {
                fenlerenViewTreeNode cur = coll[i];
                //если не видимая, то переходим сразу к следующей итерации
                if(!cur.Visible)
                {
                    i++;
                    continue;
                }

                if (!cur.IsGroup)
                {
                    fenlerenViewTreeNode ncur = null;
                    // j ends one past the next visible node, or at Count when none follows.
                    int j = i+1;
                    //перебираем следующие строки, пока не встретим видимую
                    while (j < coll.Count)
                    {
                        ncur = coll[j];
                        j++;
                        if (ncur.Visible) break;
                    }
                    //если следующая не есть группа
                    if (ncur!=null && ncur.Visible && !ncur.IsGroup && ncur.Level>=cur.Level)
                    {
                        if (cur.Level == 0)
                        {
                            templates[TemplateID].CalcModule(new object[] { 2, cur, ncur }, ref blocks, ref templates, ref fonts);
                        }
                        else
                        {
                            templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, cur, ncur }, ref blocks, ref templates, ref fonts);
                        }
                        i = j;
                        continue;
                    }
                }
                if (cur.IsGroup)
                {
                    if (HideEmptyGroup)
                    {
                        if (cur.VisibleChildCount > 0)
                        {
                            templates[TemplateID].CalcModule(new object[] { cur }, ref blocks, ref templates, ref fonts);
                        }
                        else
                        {
                            cur.blocks.Clear();
                        }
                    }
                    else {
                        templates[TemplateID].CalcModule(new object[] { cur }, ref blocks, ref templates, ref fonts);
                    }
                                    
                }
                else
                {
                        // A node that could not be paired, because the next visible node is a
                        // group, is shallower or is missing, is laid out alone.
                        if (cur.Level == 0)
                        {
                            templates[TemplateID].CalcModule(new object[] { 2, cur }, ref blocks, ref templates, ref fonts);
                        }
                        else
                        {
                            templates[TemplateID].CalcModule(new object[] { NodeFirstSpace, cur}, ref blocks, ref templates, ref fonts);
                        }

                }
                i++;
            }

            (blocks as fenlerenViewNodeCollection).cache_bad = true;
        }
    }

    public class fenlerenViewItemTag
    {
        public bool IsAuthorizationRequest = false;
        public uint RequestID = 0;
    }

}
