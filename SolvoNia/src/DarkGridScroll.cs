/*
 * Draws a thin vertical scrollbar beside a DataGridView and sets the grid's first displayed row
 * from mouse, wheel and keyboard input. The grid's scroll, size, row and header events all call
 * Sync, which hides the bar when every row fits and repaints it. The bar stores no position of its
 * own: Page, Maximum and Position are read from the grid on each use, and the thumb geometry and
 * drag mapping both derive from them, with 4 pixels of padding at each end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvoNia
{
    internal sealed class DarkGridScroll:Control
    {
        readonly DataGridView grid;
        bool dragging,hover;
        int dragOffset;
        public DarkGridScroll(DataGridView target)
        {
            grid=target;Width=12;Dock=DockStyle.Right;TabStop=true;AccessibleName="Anwendungsliste scrollen";AccessibleRole=AccessibleRole.ScrollBar;
            SetStyle(ControlStyles.UserPaint|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            BackColor=Color.FromArgb(47,47,45);
            grid.Scroll+=(s,e)=>Sync();grid.SizeChanged+=(s,e)=>Sync();grid.RowsAdded+=(s,e)=>Sync();grid.RowsRemoved+=(s,e)=>Sync();grid.ColumnHeadersHeightChanged+=(s,e)=>Sync();
        }
        /// <summary>
        /// Counts the rows that fit below the column header, at least 1; e.g. a 330-pixel client
        /// area with a 30-pixel header and 30-pixel rows gives 10.
        /// </summary>
        int Page{get{return Math.Max(1,(grid.ClientSize.Height-grid.ColumnHeadersHeight)/Math.Max(1,grid.RowTemplate.Height));}}
        int Maximum{get{return Math.Max(0,grid.RowCount-Page);}}
        int Position{get{return Math.Max(0,grid.FirstDisplayedScrollingRowIndex);}}
        /// <summary>
        /// The thumb height follows Page/RowCount but stays between 24 and the track length; e.g.
        /// Height 208, Page 10 and 40 rows give track 200, size 50 and Maximum 30, and Position 15
        /// puts the top at 4+150*15/30=79.
        /// </summary>
        Rectangle Thumb{get{int track=Math.Max(1,Height-8),size=Math.Min(track,Math.Max(24,track*Page/Math.Max(Page,grid.RowCount))),y=4+(Maximum==0?0:(track-size)*Math.Min(Position,Maximum)/Maximum);return new Rectangle(3,y,Math.Max(3,Width-6),size);}}
        public void Sync(){Visible=Maximum>0;Invalidate();}
        public void MoveRows(int delta){SetPosition(Position+delta);}
        void SetPosition(int value)
        {
            if(grid.RowCount==0)return;
            int target=Math.Max(0,Math.Min(Maximum,value));
            if(target<grid.RowCount)grid.FirstDisplayedScrollingRowIndex=target;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using(var brush=new SolidBrush(dragging?Color.FromArgb(148,193,31):hover||Focused?Color.FromArgb(155,158,145):Color.FromArgb(107,109,101)))e.Graphics.FillRectangle(brush,Thumb);
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);Focus();Rectangle thumb=Thumb;
            // A press on the thumb starts a drag and keeps the grab offset so the thumb does not
            // jump; a press above or below it pages by one Page.
            if(thumb.Contains(e.Location)){dragging=true;dragOffset=e.Y-thumb.Top;Capture=true;}else MoveRows(e.Y<thumb.Top?-Page:Page);Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if(!dragging)return;
            Rectangle t=Thumb;int track=Height-8-t.Height;
            // Reverses the Thumb mapping by scaling the thumb top, minus padding, from its free
            // travel to 0..Maximum; in the example above, top 79 and travel 150 give 75*30/150=15.
            if(track>0)SetPosition((int)Math.Round((double)((e.Y-dragOffset-4)*Maximum)/track));
        }
        protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;Invalidate();}
        protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture){dragging=false;Invalidate();}}
        protected override void OnMouseEnter(EventArgs e){base.OnMouseEnter(e);hover=true;Invalidate();}
        protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);hover=false;Invalidate();}
        protected override void OnMouseWheel(MouseEventArgs e){MoveRows(-Math.Sign(e.Delta)*3);base.OnMouseWheel(e);}
        protected override bool IsInputKey(Keys key)
        {
            // Claiming these keys sends them to OnKeyDown instead of letting them move focus
            // between controls.
            switch(key){case Keys.Up:case Keys.Down:case Keys.Prior:case Keys.Next:case Keys.Home:case Keys.End:return true;default:return base.IsInputKey(key);}
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch(e.KeyCode)
            {
                case Keys.Up:MoveRows(-1);break;
                case Keys.Down:MoveRows(1);break;
                case Keys.PageUp:MoveRows(-Page);break;
                case Keys.PageDown:MoveRows(Page);break;
                case Keys.Home:SetPosition(0);break;
                case Keys.End:SetPosition(Maximum);break;
                default:base.OnKeyDown(e);return;
            }
            e.Handled=true;
        }
    }
}
