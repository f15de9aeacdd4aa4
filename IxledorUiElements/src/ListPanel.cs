/*
 * A single-column table panel that stacks controls one per auto-sized row and outlines every cell
 * in BorderColor. With Sorted on, the default, Add inserts a control above the first row it
 * compares less than or equal to. Remove shifts later rows up and drops the last row, and Update
 * moves a control past neighbours it compares beyond. Order comes from IComparable; a pair where
 * either control lacks it never causes a move.
 */
using System;
using System.Collections.Generic; 
using System.Drawing; 
using System.Windows.Forms; 
 namespace Ixledor.UiElements { 
 public class ListPanel : TableLayoutPanel { 
 public Color BorderColor = Color.Black; 
 private bool sorted = true; 
 public ListPanel() : base() { this.GrowStyle = TableLayoutPanelGrowStyle.AddRows; 
        this.ColumnCount = 1; 
        this.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); 
        this.CellPaint += new TableLayoutCellPaintEventHandler(this.ListPanel_CellPaint); } 
        private void ListPanel_CellPaint(object sender, TableLayoutCellPaintEventArgs e) 
        { Graphics g = e.Graphics; 
        Rectangle bounds = e.CellBounds; 
        using (Pen blackPen = new Pen(BorderColor, 0)) 
        { blackPen.Alignment = System.Drawing.Drawing2D.PenAlignment.Center; 
            blackPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid; 
            // The last row and column lose one pixel so the bottom and right edges fall inside the
            // panel.
            if (e.Row == RowCount - 1) 
                bounds.Height -= 1; 
            if (e.Column == ColumnCount - 1) 
                bounds.Width -= 1; 
            e.Graphics.DrawRectangle(blackPen, bounds); } } 
            public bool Sorted { get { return this.sorted; } set { this.sorted = value; } } 
            public void Add(Control c) 
            { int i = CreateRow(); 
            if (Sorted) { 
            int j; 
            for (j = 0; j < i; ++j) { 
            Control c2 = ListPanel.GetAnyControlAt(this, 0, j); 
            IComparable c2C = c2 as IComparable; 
            IComparable cC = c as IComparable; 
            // CompareTo below 1 means less than or equal, so the new control goes before any
            // equals: adding 3 to rows holding 1, 3, 5 stops at j = 1.
            if (c2C != null && cC != null && cC.CompareTo(c2C) < 1) { break; } } 
            // Rows shift from the bottom up so each target cell is empty before a control moves
            // into it; in the example, rows 1 and 2 move to 2 and 3.
            if (i > 0) { for (int ii = i - 1; ii >= j; --ii) { Control ic = ListPanel.GetAnyControlAt(this, 0, ii); 
            if (ic != null) { SetCellPosition(ic, new TableLayoutPanelCellPosition(0, ii + 1)); } } } 
            i = j; } 
            Controls.Add(c, 0, i); } 
            private int CreateRow() 
            { int oldRowCount = this.RowCount; this.RowCount++; RowStyle rs = new RowStyle(SizeType.AutoSize); this.RowStyles.Add(rs); 
            // GetAnyControlAt scans every control for the given cell and returns null if none is
            // there. Remove does nothing for a control not in the panel, since GetRow gives -1.
            return oldRowCount; } public static Control GetAnyControlAt(TableLayoutPanel p, int col, int row) { bool found = false; Control c = null; foreach (Control control in p.Controls) { TableLayoutPanelCellPosition cp = p.GetCellPosition(control); if (cp.Column == col) { if (p.GetCellPosition(control).Row == row) { c = control; found = true; break; } } } if (found) { return c; } return null; } public void Remove(Control c) { int oldrow = GetRow(c); if (oldrow > -1) { this.Controls.Remove(c); for (int i = oldrow + 1; i < this.RowCount; ++i) { Control control = ListPanel.GetAnyControlAt(this, 0, i); SetCellPosition(control, new TableLayoutPanelCellPosition(0, i - 1)); } this.RowCount--; this.RowStyles.RemoveAt(RowCount); } } public void Update(Control c) { int oldrow = GetRow(c); if (oldrow > -1) { if (oldrow > 0) { for (int i = oldrow - 1; i >= 0; --i) { Control c2 = ListPanel.GetAnyControlAt(this, 0, i); IComparable c2C = c2 as IComparable; IComparable cC = c as IComparable; if (c2C != null && cC != null && cC.CompareTo(c2C) < 0) { SetCellPosition(c2, new TableLayoutPanelCellPosition(0, i + 1)); SetCellPosition(c, new TableLayoutPanelCellPosition(0, i)); oldrow = i; } } } if (oldrow < RowCount) { for (int i = oldrow + 1; i < RowCount; ++i) { Control c2 = ListPanel.GetAnyControlAt(this, 0, i); IComparable c2C = c2 as IComparable; IComparable cC = c as IComparable; if (c2C != null && cC != null && cC.CompareTo(c2C) > 0) { SetCellPosition(c2, new TableLayoutPanelCellPosition(0, i - 1)); SetCellPosition(c, new TableLayoutPanelCellPosition(0, i)); oldrow = i; } } } } } 
            public void Clear() { 
            // Each Remove call also drops one row, so the rows go away along with the controls.
            while (this.Controls.Count > 0) { Remove(this.Controls[0]); } } }
}
