/*
 * Shows plugin settings as a one-column tree and edits them in place, keeping each value as a
 * string in the row's fenlerenViewTreeSettingsData. AddSettingsNode splits the pipe-separated rows
 * into group and row nodes and seeds each value from ConfigParser. A tap, handled in BlockTapped,
 * either toggles a checkbox or lays a shared ComboBox or TextBox over the row. EndEdit copies the
 * editor's value back into selected_value and hides the editor. At most one editor is open at a
 * time, marked by edit_data, and ReadSettings closes it so that every value can be read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// A plugin's settings page: its name (empty for none) and its rows as built by
    /// ConfigParser.ConstructCItem.
    /// </summary>
    public class fenlerenViewTreeSettings_Section
    {
        public string name = string.Empty;
        /// <summary>
        /// The section's rows, each in the pipe-separated form that AddSettingsNode splits.
        /// </summary>
        public string[] value;
    }
}

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Settings tree: one group per section and one row per setting, edited in place. A tap on
    /// a checkbox toggles it, on a choice row opens a drop-down list, on a text row a text box.
    /// </summary>
    public class fenlerenViewTreeSettings : fenlerenViewTree
    {
        private TextBox edit_text;
        private ComboBox edit_combo;
        /// <summary>
        /// The row whose editor is open, or null when none is. Choice rows use edit_combo and text
        /// rows use edit_text; both are created on first need and then reused for every row.
        /// </summary>
        private fenlerenViewTreeSettingsData edit_data;

        public fenlerenViewTreeSettings(Rectangle rect, int iconSize)
            : base(rect, iconSize)
        {
            fenlerenViewTemplateSettings settings = new fenlerenViewTemplateSettings();
            settings.ImagesHeight = iconSize;
            // The settings template takes the first template slot, with its images sized to the
            // icon size given.
            templates[0] = settings;
            nodeitems.ColumnCount = 1;
        }

        /// <summary>
        /// Starts a new, empty set of nodes; the one before stays with whoever took GetNodes.
        /// </summary>
        public void CreateNewNodes()
        {
            fenlerenViewNodeCollection nc = new fenlerenViewNodeCollection();
            nc.Values = new fenlerenViewTreeNodesCollection(this);
            SetNodes(nc);
        }

        public fenlerenViewNodeCollection GetNodes()
        {
            return (fenlerenViewNodeCollection)blocks;
        }

        public void SetNodes(fenlerenViewNodeCollection nc)
        {
            // Commits an open editor into its row before the rows are swapped out, so that row
            // keeps the value typed into it.
            EndEdit();
            blocks = nc;
            nodes = nc.Values;
            // The old selection and scroll offset belong to the old rows, so both start over.
            SelectedNode = null;
            ScrollTo(0);
            UpdatePositions();
        }

        /// <summary>
        /// Each row "section|key|caption|percent|type|value[|choices...]" goes right under its
        /// section's group, made when first met. A key with a stored value shows that value.
        /// </summary>
        public void AddSettingsNode(string[] rows)
        {
            foreach (string row in rows)
            {
                // The fields are v[0] section, v[1] config key, v[2] caption key, v[3] percent,
                // v[4] type, v[5] default value and v[6] onward the choices. A row with fewer than
                // six fields throws IndexOutOfRangeException.
                string[] v = row.Split('|');
                fenlerenViewTreeNode group = null;
                // Finds the section's group by comparing each group node's Tag with the section
                // name; the search is linear over the top-level nodes.
                for (int i = 0; i < nodes.Count; i++)
                    if (nodes[i].IsGroup && (string)nodes[i].Tag == v[0])
                        group = nodes[i];
                if (group == null)
                {
                    group = new fenlerenViewTreeNode();
                    group.IsGroup = true;
                    group.Tag = v[0];
                    group.Text = "<b>" + v[0] + "</b>";
                    nodes.Add(group);
                }

                fenlerenViewTreeSettingsData data = new fenlerenViewTreeSettingsData();
                data.value = v;
                data.percent = Convert.ToInt32(v[3]);
                // Enum.Parse also takes the numeric code that ConstructCItem writes, as well as a
                // member name.
                data.ControlStyle = (fenlerenViewControlTypes)Enum.Parse(typeof(fenlerenViewControlTypes), v[4]);
                // An empty key skips the lookup. Otherwise a key absent from the store reads as
                // null, so v[5] is used; for example, a stored "False" overrides a default of
                // "True".
                string stored = v[1] != string.Empty ? ConfigParser.Instance[v[1]] : null;
                data.selected_value = stored != null ? stored : v[5];

                fenlerenViewTreeNode node = new fenlerenViewTreeNode();
                node.Text = ConfigParser.Instance.GetLangValue(v[2]);
                node.Tag = data;
                data.node = node;
                group.Insert(0, node);
            }
        }

        /// <summary>
        /// Ends an open edit, so every selected_value holds what is shown.
        /// </summary>
        public void ReadSettings()
        {
            EndEdit();
        }

        public void SetSize(Rectangle rect)
        {
            Bounds = rect;
        }

        private fenlerenViewTreeSettingsData SelectedData
        {
            get { return SelectedNode == null ? null : SelectedNode.Tag as fenlerenViewTreeSettingsData; }
        }

        /// <summary>
        /// The selected row's value; only text rows take a new one.
        /// </summary>
        public override string Text
        {
            get
            {
                fenlerenViewTreeSettingsData data = SelectedData;
                if (data == null)
                    return string.Empty;
                // A text row being edited reports the live TextBox content. A choice row reports
                // its committed value until EndEdit runs.
                if (data == edit_data && data.ControlStyle != fenlerenViewControlTypes.Combobox)
                    return edit_text.Text;
                return data.selected_value;
            }
            set
            {
                fenlerenViewTreeSettingsData data = SelectedData;
                if (data == null || (data.ControlStyle != fenlerenViewControlTypes.Textbox && data.ControlStyle != fenlerenViewControlTypes.PasswordText))
                    return;
                // While the row is being edited, the new value goes into the TextBox, so the later
                // EndEdit commits it rather than the old text.
                if (data == edit_data)
                {
                    edit_text.Text = value;
                    return;
                }
                data.selected_value = value;
                Relayout();
            }
        }

        protected override void BlockTapped(int index, int clicks)
        {
            // A tap anywhere, even on the same row, first commits and closes the open editor.
            EndEdit();
            fenlerenViewBlock block = index == -1 ? null : blocks[index];
            base.BlockTapped(index, clicks);
            if (block == null)
                return;
            fenlerenViewTreeSettingsData data = block.owner as fenlerenViewTreeSettingsData;
            // The text part of a choice row is the only bordered block owned by its node.
            if (data == null && block.style == fenlerenViewBlockStyle.Bordered)
                data = NodeOf(block).Tag as fenlerenViewTreeSettingsData;
            if (data == null)
                return;

            Rectangle r = data.control_block.ClientRectangle;
            if (data.ControlStyle == fenlerenViewControlTypes.Combobox)
                r = Rectangle.Union(data.node.blocks[data.node.blocks.Count - 2].ClientRectangle, r);
            // Converts the row's content top to screen coordinates and fills the full row height.
            r.Y = tops[index] - scroll_pos;
            r.Height = heights[index];

            switch (data.ControlStyle)
            {
                case fenlerenViewControlTypes.Checkbox:
                    // Any value other than "True", including an empty one, becomes "True".
                    data.selected_value = data.selected_value == "True" ? "False" : "True";
                    Relayout();
                    break;
                case fenlerenViewControlTypes.Combobox:
                    if (edit_combo == null)
                    {
                        edit_combo = new ComboBox();
                        edit_combo.DropDownStyle = ComboBoxStyle.DropDownList;
                        edit_combo.LostFocus += new EventHandler(edit_LostFocus);
                        Controls.Add(edit_combo);
                    }
                    edit_combo.Items.Clear();
                    for (int i = 6; i < data.value.Length; i++)
                        edit_combo.Items.Add(data.value[i]);
                    // A value that is not among the choices gives index -1, so nothing is
                    // selected; EndEdit then keeps the old value.
                    edit_combo.SelectedIndex = edit_combo.Items.IndexOf(data.selected_value);
                    ShowEditor(edit_combo, r, data);
                    break;
                case fenlerenViewControlTypes.Textbox:
                case fenlerenViewControlTypes.PasswordText:
                    if (edit_text == null)
                    {
                        edit_text = new TextBox();
                        edit_text.LostFocus += new EventHandler(edit_LostFocus);
                        edit_text.KeyDown += new KeyEventHandler(edit_KeyDown);
                        Controls.Add(edit_text);
                    }
                    // '\0' turns masking off for plain text rows.
                    edit_text.PasswordChar = data.ControlStyle == fenlerenViewControlTypes.PasswordText ? '*' : '\0';
                    edit_text.Text = data.selected_value;
                    ShowEditor(edit_text, r, data);
                    break;
            }
        }

        private void ShowEditor(Control editor, Rectangle r, fenlerenViewTreeSettingsData data)
        {
            editor.Bounds = r;
            editor.Visible = true;
            editor.Focus();
            // The editor counts as open only once edit_data is set, which is what Text and EndEdit
            // check.
            edit_data = data;
        }

        /// <summary>
        /// Stores the open editor's value into its row and hides the editor.
        /// </summary>
        private void EndEdit()
        {
            if (edit_data == null)
                return;
            fenlerenViewTreeSettingsData data = edit_data;
            // Cleared before the editor is hidden, so a LostFocus raised by hiding it re-enters
            // EndEdit and returns at the null check.
            edit_data = null;
            if (data.ControlStyle == fenlerenViewControlTypes.Combobox)
            {
                // With nothing selected, the row keeps its previous value.
                if (edit_combo.SelectedIndex != -1)
                    data.selected_value = (string)edit_combo.SelectedItem;
                edit_combo.Visible = false;
            }
            else
            {
                data.selected_value = edit_text.Text;
                edit_text.Visible = false;
            }
            Relayout();
        }

        private void edit_LostFocus(object sender, EventArgs e)
        {
            EndEdit();
        }

        private void edit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                EndEdit();
                // Gives focus back to the tree so that later keys reach the list, not the hidden
                // editor.
                Focus();
            }
        }

        protected override void ScrollTo(int pos)
        {
            // The editor sits at fixed screen coordinates, so a real scroll closes it; scrolling
            // to the current position leaves it open.
            if (pos != scroll_pos)
                EndEdit();
            base.ScrollTo(pos);
        }

        protected override void OnResize(EventArgs e)
        {
            // The row rectangles change with the size, so an open editor would no longer line up
            // with its row.
            EndEdit();
            base.OnResize(e);
        }
    }
}
