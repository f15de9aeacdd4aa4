/*
 * Keeps a fixed extension string either at the start of the text (prepend, the default) or at its
 * end. Every text change, and every change of extension or mode, rewrites the text to restore the
 * extension and then clamps the selection so it cannot reach into it. Mouse and key events clamp
 * the selection again. After the base painting, a border is drawn with a pen whose color and width
 * come from BorderColor.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using log4net;

namespace Ixledor.UiElements
{
    [ToolboxBitmap(typeof(TextBox))]
    public class ExtensionedTextBox : TextBox
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ExtensionedTextBox));

        Color borderColor;
        private String extension = String.Empty;
        private String lastText = String.Empty;
        private bool prepend = true;
        Pen p = new Pen(Color.Black);

        public ExtensionedTextBox()
        {

        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // After the base handling of message 0xf, the border is drawn over the client
            // rectangle with the current pen.
            if (m.Msg == 0xf)
            {
                using (Graphics g = this.CreateGraphics())
                    g.DrawRectangle(p, this.ClientRectangle);
            }
        }

        public void SetExtension(String extension)
        {                       
            this.extension = extension;
            this.ReworkText();
            this.ReworkSelection();
        }

        public void SetPrepend(bool prepend)
        {
            this.prepend = prepend;
            this.ReworkText();
            this.ReworkSelection();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            this.ReworkText();
            this.ReworkSelection();
        }

        private void ReworkText()
        {
            try
            {
                if (this.prepend)
                {//prepend
                    // Keeps the part of the text after the longest matching start of the
                    // extension: with extension "ab" and text "a9", one character matches, so the
                    // text becomes "ab9". Assigning Text raises OnTextChanged again, but
                    // StartsWith now holds and nothing changes.
                    if (!this.Text.StartsWith(this.extension))
                    {
                        int i = 0;
                        for (i = 0; i < this.extension.Length && i < this.Text.Length; i++)
                        {
                            if (this.extension[i] != this.Text[i])
                                break;
                        }
                        String Insert = this.Text.Substring(i);
                        this.Text = this.extension + Insert;
                    }
                }
                else
                {//append
                    if (!this.Text.EndsWith(this.extension))
                    {
                        int i = 0;
                        for (i = 0; i < this.extension.Length && i < this.Text.Length; i++)
                        {
                            // Matching runs from the end instead: with extension "kg" and text
                            // "5g", one character matches, which leaves "5" and gives "5kg".
                            if (this.extension[this.extension.Length - i - 1] != this.Text[this.Text.Length - i - 1])
                                break;
                        }
                        String Insert = this.Text.Substring(0, this.Text.Length - i);
                        this.Text = Insert + this.extension;
                    }
                }
                this.lastText = this.Text;
            }
            catch (Exception x)
            {
                // On an exception the text stays as it was and the failure is logged under the
                // control's name.
                log.Error(this.Name + " could not execute ReworkText", x);
            }            
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            this.ReworkSelection();
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            base.OnMouseUp(mevent);
            this.ReworkSelection();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            this.ReworkSelection();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            this.ReworkSelection();
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            this.ReworkSelection();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            this.ReworkSelection();
        }

        private void ReworkSelection()
        {
            if (this.prepend)
            {
                // In prepend mode the caret may not sit inside the prefix; a click at position 0
                // with extension "ab" moves it to 2.
                if (this.SelectionStart < this.extension.Length) {
                    this.SelectionStart = this.extension.Length;
                }
            }
            else
            {
                // In append mode the selection must end before the suffix: with text "5kg",
                // extension "kg" and everything selected, the start stays 0 and the length drops
                // from 3 to 1.
                if(this.SelectionStart > this.Text.Length - this.extension.Length)
                {
                    this.SelectionStart = this.Text.Length - this.extension.Length;
                }
                if (this.SelectionStart + this.SelectionLength > this.Text.Length - this.extension.Length)
                    this.SelectionLength = this.Text.Length - this.extension.Length - this.SelectionStart;
            }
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
                // The previous pen is disposed before it is replaced; the new pen is 2 pixels
                // wide, while the initial one is 1.
                p.Dispose();
                p = new Pen(borderColor, 2);
                this.Invalidate();
            }
        }        
    }
}
