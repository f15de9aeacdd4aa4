/*
 * A user control made of a header strip and a body panel. Clicking the expander button toggles the
 * body's visibility and passes the new state to setExpanderImages, an empty virtual hook for
 * subclasses to fill. The designer class turns the header's content cell and the body into design
 * surfaces through Panel1 and Panel2, so child controls can be dropped into them. HeaderHeight
 * keeps the header row and the expander column the same size, and the header's paint handler reads
 * HeaderBorderColor.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;

internal sealed class CollapsibleBoxDesigner : System.Windows.Forms.Design.ParentControlDesigner
{
    public CollapsibleBoxDesigner() : base() { }
    public override void Initialize(System.ComponentModel.IComponent c)
    {
        base.Initialize(c);
        // c is expected to be a CollapsibleBox; for any other component box is null and the next
        // line throws.
        var box = (c as Ixledor.UiElements.CollapsibleBox);
        base.EnableDesignMode(box.Panel1, "Panel1");
        base.EnableDesignMode(box.Panel2, "Panel2");
    }
}

namespace Ixledor.UiElements
{
    [Designer(typeof(CollapsibleBoxDesigner))]
    public partial class CollapsibleBox : UserControl
    {   
        private int collapsedHeight = 30;
        private Color headerBorderColor = Color.Transparent;
       
        public CollapsibleBox()
        {            
            InitializeComponent();
            // The body starts visible, so the expander first gets its expanded images.
            setExpanderImages(body.Visible);
            header.Paint += new PaintEventHandler(this.header_paint);
        }

        private void header_paint(object sender, PaintEventArgs e)
        {
            // The rectangle is one pixel smaller in width and height so its right and bottom edges
            // stay inside the clip area; a 267x30 clip draws at 0,0 with size 266x29.
            using (Pen pen = new Pen(HeaderBorderColor))
                e.Graphics.DrawRectangle(pen, e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);
            base.OnPaint(e);
        }

        #region designer classes
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public Panel Panel1
        {
            get
            {
                return addContentsHere;
            }
        }
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public Panel Panel2
        {
            get
            {
                return body;
            }
        }
        #endregion
        #region events
        protected virtual void setExpanderImages(bool expanded)
        {
        }

        private void bttnExpander_Click(object sender, EventArgs e)
        {
            body.Visible = !body.Visible;
            setExpanderImages(body.Visible);
        }

        public void DisableBttnExpander() {
            // Shows the collapsed images and locks the button, but leaves the body's visibility as
            // it is.
            setExpanderImages(false);
            bttnExpander.Enabled = false;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Height of the whole thing when it is collapsed
        /// </summary>
        public int HeaderHeight
        {
            get
            {
                return collapsedHeight;
            }
            set
            {
                collapsedHeight = value;
                headersLayout.RowStyles[0].Height = collapsedHeight;
                // Column index 1 holds the expander, so a HeaderHeight of 40 gives it a 40x40
                // cell.
                headersLayout.ColumnStyles[1].Width = collapsedHeight; //make it square, same size as the height
            }
        }

        public Color HeaderBorderColor
        {
            get
            {
                return this.headerBorderColor;
            }
            set
            {
                this.headerBorderColor = value;
            }
        }

        #endregion
    }    
}
