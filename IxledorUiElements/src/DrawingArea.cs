using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ixledor.UiElements
{
    /// <summary>
    /// This is a modified panel where everything behind the panel is drawn before its children.
    /// This panel should be used if you wish to have a custom background drawn with things on it, while keeping the drawing layer order.
    /// </summary>
    [ToolboxBitmap(typeof(Panel))]    
    public class DrawingArea : Panel
    {
        /// <summary>
        /// Holds the Graphics of the paint currently running; it is only valid inside OnPaint, and
        /// OnDraw depends on it having been set there.
        /// </summary>
        protected Graphics graphics;
        /// <summary>
        /// Creates a client panel that allow drawing behind it before the children are drawn.
        /// </summary>
        public DrawingArea()
        {
        }

        /// <summary>
        /// This redefines the creation parameters of the panel, to create a transparent panel behind the one the user would want.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;

                // With WS_EX_TRANSPARENT, the controls behind this panel paint first, so areas
                // that OnDraw leaves untouched show through.
                cp.ExStyle |= 0x20;  // Turn on WS_EX_TRANSPARENT
                return cp;
            }
        }

        /// <summary>
        /// Left empty on purpose so the usual background fill does not cover what lies behind the
        /// transparent panel.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        { }

        protected override void OnPaint(PaintEventArgs e)
        {
            this.graphics = e.Graphics;
            this.graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            this.graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            this.graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            this.graphics.SmoothingMode = SmoothingMode.HighQuality;
            
            // Children paint in their own windows after this returns, so what OnDraw draws always
            // sits behind them.
            this.OnDraw();
        }

        protected void OnDraw()
        {            
            if(this.BackgroundImage == null)
                return;

            // The image is drawn at its own pixel size and is not scaled to fit the panel.
            int width = this.BackgroundImage.Size.Width;
            int height = this.BackgroundImage.Size.Height;
                        
            Rectangle rect = new Rectangle(0, 0, width, height);

            graphics.DrawImage(this.BackgroundImage, rect);
        }
    }
}
