using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// The fallback colour picker: a modal palette. A tap on a swatch picks its colour; closing the
    /// window picks none.
    /// </summary>
    public class ColorSelector : Form
    {
        public ColorSelector()
        {
            Text = "Color";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(4 * 40, 4 * 40);
            for (int i = 0; i < palette.Length; i++)
            {
                Panel swatch = new Panel();
                swatch.BackColor = palette[i];
                swatch.SetBounds(i % 4 * 40 + 4, i / 4 * 40 + 4, 32, 32);
                swatch.Click += new EventHandler(swatch_Click);
                Controls.Add(swatch);
            }
        }

        void swatch_Click(object sender, EventArgs e)
        {
            selected = ((Control)sender).BackColor;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the palette; true and the picked colour in color if a swatch was tapped.
        /// </summary>
        public bool Execute(ref Color color)
        {
            if (ShowDialog() != DialogResult.OK)
                return false;
            color = selected;
            return true;
        }

        private Color selected;
        private static readonly Color[] palette = {
            Color.Black, Color.Gray, Color.Silver, Color.White,
            Color.Maroon, Color.Red, Color.Olive, Color.Yellow,
            Color.Green, Color.Lime, Color.Teal, Color.Aqua,
            Color.Navy, Color.Blue, Color.Purple, Color.Fuchsia };
    }
}
