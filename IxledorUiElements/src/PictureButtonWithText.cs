/*
 * A PictureButton that paints bold white text, centered in its display rectangle, on top of the
 * state image; setText swaps the text and invalidates so it is repainted.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Ixledor.UiElements
{
    public class PictureButtonWithText : PictureButton
    {
        /// <summary>
        /// This text is drawn until setText supplies another.
        /// </summary>
        string s = "Test";
        public PictureButtonWithText()
        {
            
        }

        public void setText(String text)
        {
            s = text;
            this.Invalidate();
        }
        
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            drawText(pe.Graphics, s);
        }

        private void drawText(Graphics g, String s)
        {
            StringFormat format = new StringFormat();
            format.Alignment = StringAlignment.Center;
            format.LineAlignment = StringAlignment.Center;
            // The font, brush and format are created and disposed on every paint.
            using (format)
            using (Font font = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.White))
                g.DrawString(s, font, brush, DisplayRectangle, format);
        }
    }
}
