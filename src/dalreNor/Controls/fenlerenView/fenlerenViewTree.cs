using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// A row of the tree: a group, or a contact (or setting) at Level 0 or inside a group.
    /// </summary>
    public class fenlerenViewTreeNode
    {
        public object Tag;
        private string text = string.Empty;
        private string before_text = string.Empty;
        private int image_index = -1;
        public bool IsGroup = false;
        public int Level = 0;
        public bool Collapsed = false;
        public fenlerenViewBlockCollection blocks = new fenlerenViewBlockCollection();

        internal fenlerenViewTreeNodesCollection owner;
        internal fenlerenViewTreeNode parent;
        internal int child_count = 0;
        private bool visible = true;

        private fenlerenAnimatedSmile anim;
        private int anim_block;
        private int anim_cycles;
        private int anim_frame;
        private int anim_time;

        public string Text
        {
            get { return text; }
            set { text = value; Changed(); }
        }

        /// <summary>
        /// Icon tokens drawn between the status icon and the text.
        /// </summary>
        public string BeforeText
        {
            get { return before_text; }
            set { before_text = value; Changed(); }
        }

        /// <summary>
        /// Status tile in the tree's strip, 16 tiles a row; -1 draws none.
        /// </summary>
        public int ImageIndex
        {
            get { return image_index; }
            set { image_index = value; Changed(); }
        }

        /// <summary>
        /// A changed row is laid out again and drawn at once.
        /// </summary>
        private void Changed()
        {
            if (owner == null)
                return;
            owner.tree.nodes_changed = true;
            owner.tree.Invalidate();
        }

        /// <summary>
        /// The flat list the node is in; its children follow it there.
        /// </summary>
        public fenlerenViewTreeNodesCollection Nodes
        {
            get { return owner; }
        }

        public int ChildCount
        {
            get { return child_count; }
        }

        /// <summary>
        /// Shown: not hidden, matching the tree's filter and not in a collapsed group.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (IsGroup)
                    return visible;
                return visible && Matches() && (parent == null || !parent.Collapsed);
            }
            set { visible = value; }
        }

        /// <summary>
        /// The stored hidden flag alone.
        /// </summary>
        public bool RVisible
        {
            get { return visible; }
            set { visible = value; }
        }

        private bool Matches()
        {
            if (owner == null || owner.tree == null || owner.tree.filter == string.Empty)
                return true;
            return Text.ToLower().IndexOf(owner.tree.filter) != -1;
        }

        /// <summary>
        /// Children that are not hidden and match the filter, collapsed or not.
        /// </summary>
        public int VisibleChildCount
        {
            get
            {
                int res = 0;
                int start = owner.GetIndex(this) + 1;
                for (int i = start; i < start + child_count; i++)
                    if (owner[i].visible && owner[i].Matches())
                        res++;
                return res;
            }
        }

        /// <summary>
        /// The strip tile of an image index: "*IMGcol,row", 16 tiles a row.
        /// </summary>
        internal static string ImageToken(int index)
        {
            return "*IMG" + (index % 16) + "," + (index / 16);
        }

        /// <summary>
        /// What the templates draw: "*OPEN*"/"*CLOSE*" and the caption for groups, else the
        /// status token "*IMGcol,row", BeforeText and Text.
        /// </summary>
        public string FullText
        {
            get
            {
                if (IsGroup)
                    return (Collapsed ? "*CLOSE* " : "*OPEN* ") + Text;
                string res = string.Empty;
                if (ImageIndex >= 0)
                    res = ImageToken(ImageIndex) + " ";
                if (BeforeText != string.Empty)
                    res += BeforeText + " ";
                return res + Text;
            }
        }

        /// <summary>
        /// Adds a child after this group's children; the group must already be in a tree.
        /// </summary>
        public void Add(fenlerenViewTreeNode node)
        {
            Insert(child_count, node);
        }

        internal void Insert(int pos, fenlerenViewTreeNode node)
        {
            owner.Insert(owner.GetIndex(this) + 1 + pos, node);
            node.parent = this;
            node.Level = Level + 1;
            child_count++;
        }

        /// <summary>
        /// Plays the tree's NodesAnimation[index] on block number block (0 = the status icon)
        /// for the animation's MaxWorkCycles cycles.
        /// </summary>
        public void AnimationIndex(int index, int block)
        {
            if (owner == null || !owner.tree.AnimationEnabled)
                return;
            anim = (fenlerenAnimatedSmile)owner.tree.NodesAnimation[index];
            if (anim == null)
                return;
            anim_block = block;
            anim_cycles = anim.MaxWorkCycles;
            anim_frame = 0;
            anim_time = (int)anim.FramesTiming[0];
            RestoreAnimation();
        }

        /// <summary>
        /// Puts a running animation back on the freshly laid out blocks.
        /// </summary>
        public void RestoreAnimation()
        {
            if (anim == null || anim_block >= blocks.Count)
                return;
            fenlerenViewBlock b = blocks[anim_block];
            b.CustomSmile = anim.smiley;
            b.TotalFrames = anim.FramesCount;
            b.CurrentFrame = anim_frame;
            b.FrameWidth = anim.Width;
            b.FrameHeight = anim.Height;
            b.FramesTiming = anim.FramesTiming;
        }

        /// <summary>
        /// One timer tick; true when the drawn frame changed.
        /// </summary>
        internal bool Animate()
        {
            if (anim == null || --anim_time > 0)
                return false;
            anim_frame++;
            if (anim_frame >= anim.FramesCount)
            {
                anim_frame = 0;
                anim_cycles--;
            }
            if (anim_cycles <= 0)
            {
                anim = null;
                if (anim_block < blocks.Count)
                    blocks[anim_block].CustomSmile = null;
                return true;
            }
            anim_time = (int)anim.FramesTiming[anim_frame];
            RestoreAnimation();
            return true;
        }
    }

    /// <summary>
    /// The tree's flat node list: each group is followed by its ChildCount children.
    /// </summary>
    public class fenlerenViewTreeNodesCollection
    {
        private ArrayList _elems = new ArrayList();
        internal fenlerenViewTree tree;

        public fenlerenViewTreeNodesCollection(fenlerenViewTree tree)
        {
            this.tree = tree;
        }

        public int Count
        {
            get { return _elems.Count; }
        }

        public fenlerenViewTreeNode this[int index]
        {
            get { return (fenlerenViewTreeNode)_elems[index]; }
        }

        /// <summary>
        /// Appends a top-level node.
        /// </summary>
        public void Add(fenlerenViewTreeNode node)
        {
            Insert(_elems.Count, node);
            node.parent = null;
            node.Level = 0;
        }

        internal void Insert(int index, fenlerenViewTreeNode node)
        {
            _elems.Insert(index, node);
            node.owner = this;
            tree.nodes_changed = true;
        }

        public void Remove(fenlerenViewTreeNode node)
        {
            _elems.Remove(node);
            tree.nodes_changed = true;
            if (node.parent != null)
            {
                node.parent.child_count--;
                node.parent = null;
            }
        }

        public int GetIndex(fenlerenViewTreeNode node)
        {
            return _elems.IndexOf(node);
        }

        public void Clear()
        {
            _elems.Clear();
            tree.nodes_changed = true;
        }
    }

    /// <summary>
    /// The tree's block list: the blocks of the visible nodes, gathered again once cache_bad is
    /// set by a layout.
    /// </summary>
    public class fenlerenViewNodeCollection : ImgsViewBlockCollection
    {
        public fenlerenViewTreeNodesCollection Values;
        public bool cache_bad = true;
        private ArrayList cache = new ArrayList();

        private void Rebuild()
        {
            cache.Clear();
            for (int i = 0; i < Values.Count; i++)
                if (Values[i].Visible)
                    for (int j = 0; j < Values[i].blocks.Count; j++)
                        cache.Add(Values[i].blocks[j]);
            cache_bad = false;
        }

        public int Count
        {
            get
            {
                if (cache_bad) Rebuild();
                return cache.Count;
            }
        }

        public fenlerenViewBlock this[int index]
        {
            get
            {
                if (cache_bad) Rebuild();
                return (fenlerenViewBlock)cache[index];
            }
        }

        /// <summary>
        /// Blocks belong to nodes; templates add them to node.blocks.
        /// </summary>
        public void Add(fenlerenViewBlock block)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            for (int i = 0; i < Values.Count; i++)
                Values[i].blocks.Clear();
            cache_bad = true;
        }
    }

    /// <summary>
    /// Contact tree: groups and contacts in one or two columns, selection by tap and Up/Down, a
    /// tap on a group collapses or expands it, a double tap raises OnDoubleClick.
    /// </summary>
    public class fenlerenViewTree : fenlerenView
    {
        /// <summary>
        /// Drawn behind the rows when set.
        /// </summary>
        public Bitmap Background;
        /// <summary>
        /// Animations by slot, for fenlerenViewTreeNode.AnimationIndex.
        /// </summary>
        public Hashtable NodesAnimation = new Hashtable();
        public event EventHandler OnSelectedNodeChanged;
        public new event fenlerenViewOnClick OnDoubleClick;

        protected fenlerenViewTreeNodesCollection nodes;
        protected fenlerenViewItemNodesCollection nodeitems = new fenlerenViewItemNodesCollection();
        internal string filter = string.Empty;
        /// <summary>
        /// Set when nodes are added or removed; the next paint lays them out if no refresh did.
        /// </summary>
        internal bool nodes_changed = false;
        private fenlerenViewTreeNode selected;
        private bool animation_enabled = false;

        /// <summary>
        /// iconSize is the tile size of the strip the rows draw from.
        /// </summary>
        public fenlerenViewTree(Rectangle rect, int iconSize)
            : base(rect, false)
        {
            fill_blocks = false;
            fenlerenViewTemplateColumn column = new fenlerenViewTemplateColumn();
            column.ImagesHeight = iconSize;
            templates.Add(column);
            nodes = new fenlerenViewTreeNodesCollection(this);
            fenlerenViewNodeCollection nc = new fenlerenViewNodeCollection();
            nc.Values = nodes;
            blocks = nc;
        }

        public fenlerenViewTreeNodesCollection Nodes
        {
            get { return nodes; }
        }

        /// <summary>
        /// Every change raises OnSelectedNodeChanged, also a change to null.
        /// </summary>
        public fenlerenViewTreeNode SelectedNode
        {
            get { return selected; }
            set
            {
                if (selected == value)
                    return;
                selected = value;
                EnsureVisible(value);
                Invalidate();
                if (OnSelectedNodeChanged != null)
                    OnSelectedNodeChanged(this, EventArgs.Empty);
            }
        }

        public bool HideEmptyGroup
        {
            get { return nodeitems.HideEmptyGroup; }
            set { nodeitems.HideEmptyGroup = value; ForceRefreshItems(); }
        }

        /// <summary>
        /// Indent of the contacts inside a group.
        /// </summary>
        public int ChildNodesOffset
        {
            get { return nodeitems.NodeFirstSpace; }
            set { nodeitems.NodeFirstSpace = value; }
        }

        /// <summary>
        /// 1 or 2 contacts a row.
        /// </summary>
        public int ColumnsCount
        {
            get { return nodeitems.ColumnCount; }
            set { nodeitems.ColumnCount = value; ForceRefreshItems(); }
        }

        /// <summary>
        /// Shows only contacts whose text holds the filter, in any case; empty shows all.
        /// </summary>
        public string NodeFilter
        {
            get { return filter; }
            set { filter = value.ToLower(); ForceRefreshItems(); }
        }

        public bool AnimationEnabled
        {
            get { return animation_enabled; }
            set { animation_enabled = value; anim_timer.Enabled = value; }
        }

        public void ForceRefreshItems()
        {
            Relayout();
        }

        public void RefreshItems()
        {
            Relayout();
        }

        protected override void LayoutItems()
        {
            nodes_changed = false;
            nodeitems.RecalcItems(ref blocks, ref templates, ref fonts);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (nodes_changed)
            {
                nodes_changed = false;
                Relayout();
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// The node a block belongs to; editor blocks belong to their setting's node.
        /// </summary>
        protected fenlerenViewTreeNode NodeOf(fenlerenViewBlock block)
        {
            fenlerenViewTreeSettingsData data = block.owner as fenlerenViewTreeSettingsData;
            if (data != null)
                return data.node;
            return block.owner as fenlerenViewTreeNode;
        }

        protected override bool IsSelected(fenlerenViewBlock block)
        {
            return selected != null && NodeOf(block) == selected;
        }

        protected override void BlockTapped(int index, int clicks)
        {
            Focus();
            if (index == -1)
                return;
            fenlerenViewBlock block = blocks[index];
            fenlerenViewTreeNode node = NodeOf(block);
            if (node == null)
                return;
            SelectedNode = node;
            if (clicks > 1)
            {
                if (OnDoubleClick != null)
                    OnDoubleClick(this, new fenlerenViewClickData(block));
            }
            else if (node.IsGroup)
            {
                node.Collapsed = !node.Collapsed;
                Relayout();
            }
        }

        /// <summary>
        /// Another button than the left one selects the row under it, as the tap that
        /// begins a tap-and-hold does, so the popup menu acts on that row.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int index = e.Button == MouseButtons.Left ? -1 : BlockAt(e.X, e.Y);
            if (index != -1 && NodeOf(blocks[index]) != null)
            {
                Focus();
                SelectedNode = NodeOf(blocks[index]);
            }
        }

        /// <summary>
        /// Scrolls the node's row into view when it is laid out.
        /// </summary>
        private void EnsureVisible(fenlerenViewTreeNode node)
        {
            for (int i = 0; i < tops.Length && i < blocks.Count; i++)
            {
                if (NodeOf(blocks[i]) != node)
                    continue;
                if (tops[i] < scroll_pos)
                    ScrollTo(tops[i]);
                else if (tops[i] + heights[i] > scroll_pos + ClientSize.Height)
                    ScrollTo(tops[i] + heights[i] - ClientSize.Height);
                return;
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            if (key == Keys.Up || key == Keys.Down)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Up)
                SelectNext(-1);
            if (e.KeyCode == Keys.Down)
                SelectNext(1);
        }

        /// <summary>
        /// Selects the next shown row above (step -1) or below (step 1).
        /// </summary>
        private void SelectNext(int step)
        {
            for (int i = nodes.GetIndex(selected) + step; i >= 0 && i < nodes.Count; i += step)
            {
                if (nodes[i].Visible && nodes[i].blocks.Count > 0)
                {
                    SelectedNode = nodes[i];
                    return;
                }
            }
        }

        protected override void DrawBackground(Graphics g)
        {
            base.DrawBackground(g);
            if (Background != null)
                g.DrawImage(Background, 0, 0);
        }

        protected override bool AnimateStep()
        {
            bool changed = false;
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].Animate())
                    changed = true;
            return changed;
        }
    }
}
