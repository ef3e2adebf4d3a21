/*
 * A horizontal tab strip that keeps its tabs in an ArrayList ordered by LCoord.X, paints only the
 * tabs in the visible span, and changes the selection on mouse clicks. OnPaint finds the first tab
 * for the scroll offset topX by binary search, then adds tab widths until the parent's width is
 * covered, and draws that range into an off-screen bitmap. The mouse handlers find the clicked tab
 * by a second binary search over the tabs' spans. Selection is held in two places, the selected
 * field and each tab's own selected flag, and both are updated before Invalidate asks for a
 * repaint.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
	/// <summary>
	/// Summary description for TabPanelEx.
	/// </summary>
	public class fenlerenTabPanelEx : System.Windows.Forms.Panel
	{
		/// <summary>
		/// Tabs in left-to-right order; both binary searches rely on LCoord.X growing with the
		/// index.
		/// </summary>
		public System.Collections.ArrayList collection;
		/// <summary>
		/// Scroll offset in LCoord.X units; it only chooses which tabs get painted, since tabs are
		/// drawn at their LCoord as is.
		/// </summary>
		public int topX;
		/// <summary>
		/// The selected tab, null until the first click.
		/// </summary>
		public fenlerenTabItem selected;
		public Color selectioncolor;

		//событие выбора
		public class SelectedEventArgs:EventArgs
		{
			public bool selected;
			public SelectedEventArgs(bool selected)
			{
				this.selected = selected;
			}
		}
		public delegate void SelectedHandler (object sender, SelectedEventArgs e);
		public event SelectedHandler SelectedChanged;

		/// <summary>
		/// Вызывает событие SelectedChanged для выбранного элемента
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnSelectedChanged(SelectedEventArgs e)
		{
			// The sender is the selected tab, not the panel.
			if (SelectedChanged != null) SelectedChanged(selected, e);
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		public fenlerenTabPanelEx()
		{
			collection = new ArrayList();
			topX = 0;
            selectioncolor = Color.White;

		}

		/// <summary>
		/// Добавление элемента
		/// </summary>
		/// <param name="item"></param>
		public void Add(fenlerenTabItem item)
		{
			collection.Add(item);
		}

		/// <summary>
		/// Обработка цвета фона
		/// </summary>
		/// <param name="image"></param>
		/// <returns></returns>
		private Color BackgroundImageColor(Image image)
		{
			Bitmap bmp = new Bitmap(image);
			return bmp.GetPixel(0,0);
		}

		/// <summary>
		/// Отрисовка текста в элементах
		/// </summary>
		/// <param name="g"></param>
		/// <param name="i"></param>
		private void DrawText(Graphics g, int i)
		{
            int textoffset = 1;
            // In VGA mode every text offset doubles, giving 6 px right and 10 px down instead of 3
            // and 5.
            if (ConfigParser.Instance.settings_vgamode) textoffset = 2;
			int offsetx = 3*textoffset;
			int offsety = 5*textoffset;
			Brush BrushText = new SolidBrush(base.ForeColor);


			fenlerenTabItem curr = (fenlerenTabItem)collection[i];
			Point drc = curr.LCoord;

			//проверка выбранного элемента
            if (!curr.selected)
            {				
				if (curr.ImageIndex>=0)
				{
                    // Source cell of the icon in the shared icon image; it is drawn as an
                    // ImageSize square 2 px from the tab's left edge, and the label is moved right
                    // by ImageSize.
                    Rectangle imgrc = curr.TabIcons.GetRectByIndex(curr.ImageIndex);
                    Rectangle trgrc = new Rectangle(
                        drc.X + 2, 
                        drc.Y + offsety - 2,
                        curr.TabIcons.ImageSize,
                        curr.TabIcons.ImageSize
                        );
                    g.DrawImage(((Bitmap)curr.TabIcons.ImageData), 
                        trgrc, 
                        imgrc.Left, 
                        imgrc.Top, 
                        imgrc.Width, 
                        imgrc.Height, 
                        GraphicsUnit.Pixel,
                        curr.TabIcons.TransparentAttributes);
                    // Unselected labels sit 2 px higher than selected ones, matching the shorter
                    // unselected background (Height - 4 against Height - 2).
                    g.DrawString(curr.gText, curr.Font, BrushText, curr.TabIcons.ImageSize + drc.X + offsetx, drc.Y + offsety - 2);
				}
				else
				{
					g.DrawString(curr.gText, curr.Font, BrushText, drc.X + offsetx, drc.Y + offsety - 2);
				}
            }
			else
			{
                if (curr.ImageIndex >= 0)
                {
                    Rectangle imgrc = curr.TabIcons.GetRectByIndex(curr.ImageIndex);
                    Rectangle trgrc = new Rectangle(
                        drc.X + 2,
                        drc.Y + offsety - 2,
                        curr.TabIcons.ImageSize,
                        curr.TabIcons.ImageSize
                        );
                    g.DrawImage(((Bitmap)curr.TabIcons.ImageData),
                        trgrc,
                        imgrc.Left,
                        imgrc.Top,
                        imgrc.Width,
                        imgrc.Height,
                        GraphicsUnit.Pixel,
                        curr.TabIcons.TransparentAttributes);
                    g.DrawString(curr.gText, curr.Font, BrushText, curr.TabIcons.ImageSize + drc.X + offsetx, drc.Y + offsety);
				}
				else
				{
					g.DrawString(curr.gText, curr.Font, BrushText, drc.X + offsetx, drc.Y + offsety);
				}
            }
          BrushText.Dispose();
		}


		
		/// <summary>
		/// Отрисовка рамки в элементах
		/// </summary>
		/// <param name="g"></param>
		/// <param name="i"></param>
		private void DrawBounds(Graphics g, int i)
		{
			fenlerenTabItem curr = (fenlerenTabItem)collection[i];
			Point drc = curr.LCoord;
			Brush BrushQuads;
			
			//проверка выбранного элемента
            if (!curr.selected)
            {
                // A flashing unselected tab is filled yellow instead of its own back colour.
                if (curr.Flashed)
                {
                    BrushQuads = new SolidBrush(Color.Yellow);
                }
                else
                {
                    BrushQuads = new SolidBrush(curr.BackColor);
                }
                g.FillRectangle(BrushQuads, drc.X, drc.Y, curr.Width, curr.Height - 4);

                Pen outerPen = new Pen(Color.Gray);
                Pen innerPen = new Pen(Color.Black);
				
                g.DrawRectangle(outerPen,drc.X, drc.Y, curr.Width, curr.Height-4);
				g.DrawLine(innerPen, drc.X, drc.Y, drc.X + curr.Width, drc.Y);
				// The last tab's frame is drawn again 1 px narrower, so its right edge falls at X
				// + Width - 1.
				if (i == collection.Count-1)
				{
					g.DrawRectangle(outerPen, drc.X, drc.Y, curr.Width-1, curr.Height-4);
					g.DrawLine(innerPen, drc.X, drc.Y, drc.X + curr.Width, drc.Y);
				}
                innerPen.Dispose();
                outerPen.Dispose();
            }
			else
			{
                BrushQuads = new SolidBrush(this.selectioncolor);
                g.FillRectangle(BrushQuads, drc.X, drc.Y, curr.Width-1, curr.Height-2);

                Pen outerPen = new Pen(selectioncolor);
                Pen innerPen = new Pen(Color.Black);

                g.DrawRectangle(innerPen, drc.X, drc.Y, curr.Width-1, curr.Height-2);
                // The top border is overdrawn in the selection colour between the corners, so the
                // selected tab looks open along its top edge.
                g.DrawLine(outerPen, drc.X+1, drc.Y, drc.X + curr.Width-2, drc.Y);
                
                outerPen.Dispose();
                innerPen.Dispose();
			}
			BrushQuads.Dispose();
		}

		/// <summary>
		/// Возвращает индекс первого видимого элемента
		/// </summary>
		/// <param name="xCoord"></param>
		/// <returns></returns>
		protected int getFirstVisibleItem(int xCoord)
		{
			// Binary search whose midpoint rounds up: m = 0 and M = 3 give h = 2. With left edges
			// 0, 50, 100, 150 and xCoord 120, h = 2 has 100 < 120, so m = 2, and once the bounds
			// are adjacent M is set to m and 2 is returned without checking M. A coordinate left
			// of every tab ends at 0. The list must not be empty.
			int m=0,M=collection.Count-1,h,coord;

			while (m!=M)
			{
				h = (M+m)%2<0.5 ? (M+m)/2 : (M+m)/2+1;
				coord = ((fenlerenTabItem)collection[h]).LCoord.X;
				if (coord < xCoord) m=h; 
				else if (coord > xCoord) M=h;
				else if (coord == xCoord) {m=h;M=h;}

				if (M-m==1) M=m;
			}
			return m;
		}

		/// <summary>
		/// Возвращает индекс последнего видимого элемента, исходя из первого
		/// </summary>
		/// <param name="FVIindex"></param>
		/// <returns></returns>
		protected int getLastVisibleItem(int FVIindex)
		{
            int firstCoordX = ((fenlerenTabItem)collection[FVIindex]).LCoord.X; // получаем координаты левого угла первого видимого элемента
			int offset = topX - firstCoordX; // "рассстояние" сдвига от левой границы видимой полосы
			int toVisibleX = this.Parent.Width+offset; // ограничение для границы ВИ

			// Widths are summed from the first visible tab until toVisibleX is reached. With topX
			// 120, a first tab at 100 and a parent 200 wide, toVisibleX is 220; tabs 50 wide are
			// counted five times (x reaches 250), so the result is FVIindex + 4. Parent must be
			// set.
			int x = 0;
			int i = FVIindex;
            //пробегаем, пока не вылезем за координату toVisibleX
			for (;(x < toVisibleX) && (i < collection.Count); x+=((fenlerenTabItem)collection[i]).Width, i++);
			// The loop stops one past the last tab counted, or at Count.
			return i-1;
		}

		/// <summary>
		/// Возвращает индекс элемента, на который было произведено нажатие
		/// </summary>
		/// <param name="xCoord"></param>
		/// <returns></returns>
		protected int getClickedItem(int xCoord)
		{
			// Binary search with the same rounded-up midpoint, for a tab whose span X..X+Width
			// holds xCoord, both edges included. When the bounds become adjacent the search
			// collapses onto one of them: a point right of every tab ends on the last index, one
			// left of every tab on index 0.
			int IndFirst = 0;
			int IndLast = collection.Count-1;
			while (IndFirst != IndLast)
			{
				int IndMain;
				IndMain = (IndFirst + IndLast)%2 < 0.5 ? (IndFirst+IndLast)/2 : (IndFirst+IndLast)/2 + 1;
				Point PointMain = ((fenlerenTabItem)collection[IndMain]).LCoord;

				int mCoordFirst = PointMain.X;
				int mCoordLast = PointMain.X + ((fenlerenTabItem)collection[IndMain]).Width;

				if (mCoordFirst<xCoord && mCoordLast<xCoord)
				{
					IndFirst = IndMain;
					if (IndLast - IndFirst == 1) IndFirst = IndLast;
				}
				else if (mCoordFirst<=xCoord && mCoordLast>=xCoord)
				{
					IndFirst = IndMain;
					IndLast = IndMain;
				}
				else if (mCoordFirst>xCoord)
				{
					IndLast = IndMain;
					if (IndLast - IndFirst == 1) IndLast = IndFirst;
				}
				else
				{
					IndFirst = IndMain;
					IndLast = IndMain;
				}
			}
			return IndFirst;
		}

		/// <summary>
		/// Отрисовка элемента управления
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPaint(PaintEventArgs e)
		{
			// Tabs are drawn into a bitmap the size of the panel and copied to the screen with one
			// DrawImage.
			Bitmap bit = new Bitmap(this.Width, this.Height);
			
			Graphics g = Graphics.FromImage(bit);
			g.Clear(BackColor);

            Pen pen = new Pen(Color.Black);

            pen.Dispose();

			// An empty panel has no tab to search for or draw.
			int begin = collection.Count == 0 ? 0 : getFirstVisibleItem(topX);
			int end = collection.Count == 0 ? -1 : getLastVisibleItem(begin);
		
			// Each tab gets its frame first, then its icon and label on top of it.
			for (int i=begin;i<end+1;i++)
			{
				DrawBounds(g, i);
				DrawText(g, i);
			}

            //blit изображения на экран
            e.Graphics.DrawImage(bit, 0, 0);
            bit.Dispose();
            g.Dispose();

			base.OnPaint(e);
		}

		/// <summary>
		/// Left empty so the background is not erased on its own; OnPaint clears and covers the
		/// whole panel.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
		}

        /// <summary>
        /// При нажатии на мышь вызывает событие SelectedChanged
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // With no tabs there is nothing to select.
            if (collection.Count == 0)
            {
                base.OnMouseDown(e);
                return;
            }
            // e.X is compared with LCoord.X directly; topX plays no part here.
            int newitem = getClickedItem(e.X);
            fenlerenTabItem nextitem = (fenlerenTabItem)collection[newitem];

            fenlerenTabPanelEx.SelectedEventArgs eargs = new SelectedEventArgs(true);

            // The first click selects a tab; a click on the tab that is already selected changes
            // nothing and raises no event.
            if (selected == null)
            {
                selected = nextitem;
              
                    selected.selected = true;
                    
                OnSelectedChanged(eargs);
            }
            else if (nextitem != selected)
            {
                // On a change the event is raised after selected points at the new tab but before
                // that tab's selected flag is set, so handlers still see the flag as false.
                selected.selected = false;
                
                selected = nextitem;
                OnSelectedChanged(eargs);
                
                    selected.selected = true;
                
            }

            // Repaints even when the selection did not change.
            this.Invalidate();

            base.OnMouseDown(e);
        }

        /// <summary>
        /// При намжатии на мышь вызывает событие SelectedChanged
        /// </summary>
        /// <param name="e"></param>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (collection.Count == 0)
			{
				base.OnMouseUp(e);
				return;
			}
			int newitem = getClickedItem(e.X);
			fenlerenTabItem nextitem = (fenlerenTabItem)collection[newitem];

			fenlerenTabPanelEx.SelectedEventArgs eargs = new SelectedEventArgs(true);

            // Mouse up only moves an existing selection, and it sets the new tab's flag before
            // raising the event. A press on one tab and a release over another raises
            // SelectedChanged twice.
            if (selected!=null && nextitem != selected)
            {
                selected.selected = false;

                selected = nextitem;
                selected.selected = true;

                OnSelectedChanged(eargs);
            }

            this.Invalidate();

			base.OnMouseUp (e);
		}

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
        }
    }
}
