/*
 * A flat-style combo box that draws a border over its client rectangle after each base handling of
 * message 0xf. Its pen is black and 1 pixel wide until BorderColor replaces it with a 2-pixel pen
 * in the chosen color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixledor.UiElements
{    
    [ToolboxBitmap(typeof(ComboBox))]
    public class FlatComboBox : System.Windows.Forms.ComboBox
    {
        Color borderColor;
        Pen pen = new Pen(Color.Black);

        public FlatComboBox()
        {
            this.FlatStyle = FlatStyle.Flat;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0xf)
            {
                using (Graphics g = this.CreateGraphics())
                    g.DrawRectangle(pen, this.ClientRectangle);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Invalidating on resize redraws the border at the new client size.
            this.Invalidate();
        }

        public Color BorderColor
        {
            get
            {
                return this.borderColor;
            }
            set
            {
                this.borderColor = value;
                this.pen.Dispose();
                this.pen = new Pen(this.borderColor, 2);
                this.Invalidate();
            }
        }
    }
}
