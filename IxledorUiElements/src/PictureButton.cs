/*
 * A picture box that paints a different image for each interaction state, tracked by two flags:
 * enter, set by mouse hover or keyboard focus, and down, set by any mouse button or key. Every
 * event that changes a flag invalidates the control, so OnPaint chooses the image again. Ordinary
 * PictureBox painting is used when UseNativeDraw is on, or when the current state has no image and
 * no rest image is set. Exceptions thrown while painting are logged and do not propagate.
 */
using System;
using log4net;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Ixledor.UiElements
{
    [ToolboxBitmap(typeof(PictureBox))]
    public class PictureButton : PictureBox
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(PictureButton));        
        Image hoverImage;
        Image pressedImage;
        Image restImage;
        Image activeImage;
        Image disabledImage;
        bool useNativeDraw;
        /// <summary>
        /// Mouse and focus events share this flag, so leaving either one clears it: a focused
        /// button loses its hover image when the mouse leaves.
        /// </summary>
        bool enter;
        bool down;

        public PictureButton()
        {
        }

        /// <summary>
        /// These attributes put the image in the designer's Appearance category and mark it as
        /// localizable.
        /// </summary>
        [Category("Appearance"), Browsable(true), Localizable(true), Description("Icon during mouveover"), AmbientValue((string)null)]
        public Image HoverImage
        {
            get
            {
                return hoverImage;
            }
            set
            {
                hoverImage = value;
            }
        }

        [Browsable(true), Localizable(true), Category("Appearance"), Description("Icon while pressed"), AmbientValue((string)null)]
        public Image PressedImage
        {
            get
            {
                return pressedImage;
            }
            set
            {
                pressedImage = value;
            }
        }

        [Localizable(true), AmbientValue((string)null), Browsable(true), Category("Appearance"), Description("Icon while control is at rest")]
        public Image RestImage
        {
            get
            {
                return restImage;
            }
            set
            {
                restImage = value;
            }
        }

        [Description("Icon while control is active"), AmbientValue((string)null), Localizable(true), Browsable(true), Category("Appearance")]
        public Image ActiveImage
        {
            get
            {
                return activeImage;
            }
            set
            {
                activeImage = value;
            }
        }

        [AmbientValue((string)null), Browsable(true), Localizable(true), Category("Appearance"), Description("Icon while control is disabled")]
        public Image DisabledImage
        {
            get
            {
                return disabledImage;
            }
            set
            {
                disabledImage = value;
            }
        }

        public bool UseNativeDraw
        {
            get
            {
                return useNativeDraw;
            }
            set
            {
                useNativeDraw = value;
            }
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            try
            {
                // The checks run in priority order: pressed, hover, disabled, rest. A missing
                // image falls through to the next check, so an enabled button that is both down
                // and hovered with no pressed image shows the hover image, and a disabled one with
                // no disabled image shows the rest image.
                if (useNativeDraw)
                {
                    base.OnPaint(pe);
                }
                else if (this.Enabled && down && pressedImage != null)
                {
                    drawPictureBox(pe.Graphics, this.pressedImage);
                }
                else if (this.Enabled && enter && hoverImage != null)
                {
                    drawPictureBox(pe.Graphics, this.hoverImage);
                }
                else if (!this.Enabled && disabledImage != null)
                {
                    drawPictureBox(pe.Graphics, this.disabledImage);
                }
                else if (restImage != null)
                {
                    drawPictureBox(pe.Graphics, this.restImage);
                }
                else
                {
                    // With no rest image either, the base PictureBox draws its Image property.
                    base.OnPaint(pe);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception occured during drawing of picture" + this.Name, e);
            }
        }

        private void drawPictureBox(Graphics g, Image image)
        {
            // Every mode except Normal scales the image to fill DisplayRectangle, whatever its
            // aspect ratio; Normal and unknown modes draw it at natural size from the top-left
            // corner.
            switch (SizeMode)
            {
                case PictureBoxSizeMode.StretchImage:
                    g.DrawImage(image, this.DisplayRectangle);
                    break;
                case PictureBoxSizeMode.Zoom:
                    g.DrawImage(image, this.DisplayRectangle);
                    break;
                case PictureBoxSizeMode.AutoSize:
                    g.DrawImage(image, this.DisplayRectangle);
                    break;
                case PictureBoxSizeMode.CenterImage:
                    g.DrawImage(image, this.DisplayRectangle);
                    break;
                case PictureBoxSizeMode.Normal:
                default:
                    g.DrawImage(image, 0, 0);
                    break;
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            enter = true;
            this.Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            enter = false;
            this.Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnEnter(EventArgs e)
        {
            // Gaining focus counts as hover, so keyboard navigation shows the hover image.
            enter = true;
            this.Invalidate();
            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            enter = false;
            this.Invalidate();
            base.OnLeave(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Any key sets down, not only keys that click, and the pressed image stays until a key
            // is released.
            down = true;
            this.Invalidate();
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            down = false;
            this.Invalidate();
            base.OnKeyUp(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A press of any mouse button counts.
            down = true;
            this.Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            down = false;
            this.Invalidate();            
            base.OnMouseUp(e);
        }
    }
}
