/*
 * Holds per-row application state and a grid that paints data cells without a focus rectangle and
 * can pass wheel scrolling to an outside handler.
 */
using System;
using System.Windows.Forms;

namespace SolvoNia
{
    internal sealed class AppRow
    {
        public AppEntry App;
        public Release Release;
        public Installed Installed;
        public string Status,Action;
        public bool Busy,CanRun,Pinned,IsLegacy,Expanded,IsVariant;
        public int Progress=-1;
    }
    internal sealed class HubGrid:DataGridView
    {
        public Action<int> ScrollRows;
        public HubGrid(){DoubleBuffered=true;}
        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);
            // Header cells and cells already drawn by a CellPainting handler are left as they are.
            if(e.Handled||e.RowIndex<0)return;
            e.Paint(e.CellBounds,e.PaintParts&~DataGridViewPaintParts.Focus);
            e.Handled=true;
        }
        /// <summary>
        /// When ScrollRows is set, each wheel notch asks it for three rows instead.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e){if(ScrollRows!=null)ScrollRows(-Math.Sign(e.Delta)*3);else base.OnMouseWheel(e);}
    }
}
