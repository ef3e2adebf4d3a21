using System.Drawing;
using System.Windows.Forms;
using ExtControls;
using Xunit;

namespace callaNix.Tests
{
    public class ExtControlsTests
    {
        class TapTree : PropertyTree
        {
            public void tap(int row)
            {
                Rectangle rect;
                getCellRect(1, row, out rect, true);
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, rect.Left + 2, rect.Top + 2, 0));
            }
        }

        /// <summary>
        /// A header opens and closes its rows, a boolean toggles on a tap, an integer is
        /// edited in place, and the values read back by tag.
        /// </summary>
        [Fact]
        public void PropertyTreeEditsInPlaceAndReadsBackByTag()
        {
            Form form = new Form();
            form.ClientSize = new Size(240, 160);
            TapTree tree = new TapTree();
            tree.Dock = DockStyle.Fill;
            form.Controls.Add(tree);
            tree.addHeader("Window");
            tree.addInt("width", "Width", 240);
            tree.addBool("ontop", "On top", false);
            tree.addColor("back", "Background", Color.White);
            tree.buildTree();
            tree.confColWidths(1, 2);
            form.Show();
            try
            {
                tree.tap(0);
                Assert.Equal(4, tree.RowCount);
                tree.tap(2);
                Assert.True(tree.getBool("ontop"));
                tree.tap(1);
                TextBox box = null;
                foreach (Control c in tree.Controls)
                    if (c is TextBox)
                        box = (TextBox)c;
                Assert.True(box.Visible);
                box.Text = "320";
                Assert.Equal(320, tree.getInt("width"));
                Assert.False(box.Visible);
                tree.tap(0);
                Assert.Equal(1, tree.RowCount);
            }
            finally
            {
                form.Close();
            }
        }
    }
}
