using System.Drawing;

namespace ExtControls
{
    /// <summary>
    /// Pens and small figures shared by the grid controls.
    /// </summary>
    public static class ExtGraphics
    {
        public static readonly Pen grayPen = new Pen(Color.Gray);
        private static readonly Pen checkPen = new Pen(Color.Black, 2);

        /// <summary>
        /// A white box with a gray border, and a tick in it when checked.
        /// </summary>
        public static void drawChecker(Graphics g, Rectangle rect, bool check)
        {
            g.FillRectangle(Brushes.White, rect);
            g.DrawRectangle(grayPen, rect);
            if (!check)
                return;
            int w = rect.Width;
            int h = rect.Height;
            g.DrawLines(checkPen, new Point[] {
                new Point(rect.Left + w / 5, rect.Top + h / 2),
                new Point(rect.Left + 2 * w / 5, rect.Bottom - h / 5),
                new Point(rect.Right - w / 5, rect.Top + h / 5) });
        }
    }
}
