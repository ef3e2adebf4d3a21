using System;
using System.Drawing;
using System.Windows.Forms;
using ExtControls;

namespace PropertyTreeExample
{
    /// <summary>
    /// A PropertyTree with a header and an integer, a boolean and a colour row under it. A tap on
    /// the header opens it; on close the values are read back by tag and printed.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            form.Text = "PropertyTree";
            form.ClientSize = new Size(240, 160);
            PropertyTree tree = new PropertyTree();
            tree.Dock = DockStyle.Fill;
            form.Controls.Add(tree);
            tree.addHeader("Window");
            tree.addInt("width", "Width", 240);
            tree.addBool("ontop", "On top", false);
            tree.addColor("back", "Background", Color.White);
            tree.buildTree();
            tree.confColWidths(1, 2);
            form.FormClosing += delegate
            {
                Console.WriteLine("width=" + tree.getInt("width") + " ontop=" + tree.getBool("ontop")
                    + " back=" + tree.getColor("back").Name);
            };
            Application.Run(form);
        }
    }
}
