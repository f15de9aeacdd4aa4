namespace Ixledor.UiElements
{
    partial class CollapsibleBox
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel mainLayout;
        private System.Windows.Forms.Panel header;
        private System.Windows.Forms.TableLayoutPanel headersLayout;
        protected PictureButton bttnExpander;
        private System.Windows.Forms.Panel body;
        private System.Windows.Forms.Panel addContentsHere;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.mainLayout = new System.Windows.Forms.TableLayoutPanel();
            this.header = new System.Windows.Forms.Panel();
            this.headersLayout = new System.Windows.Forms.TableLayoutPanel();
            this.addContentsHere = new System.Windows.Forms.Panel();
            this.body = new System.Windows.Forms.Panel();
            this.bttnExpander = new PictureButton();
            this.mainLayout.SuspendLayout();
            this.header.SuspendLayout();
            this.headersLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bttnExpander)).BeginInit();
            this.SuspendLayout();
            // 
            // mainLayout
            // 
            this.mainLayout.AutoSize = true;
            this.mainLayout.BackColor = System.Drawing.Color.Transparent;
            this.mainLayout.ColumnCount = 1;
            this.mainLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainLayout.Controls.Add(this.header, 0, 0);
            this.mainLayout.Controls.Add(this.body, 0, 1);
            this.mainLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainLayout.Location = new System.Drawing.Point(0, 0);
            this.mainLayout.Margin = new System.Windows.Forms.Padding(0);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.RowCount = 2;
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.mainLayout.Size = new System.Drawing.Size(267, 150);
            this.mainLayout.TabIndex = 1;
            // 
            // header
            // 
            this.header.AutoSize = true;
            this.header.Controls.Add(this.headersLayout);
            this.header.Dock = System.Windows.Forms.DockStyle.Fill;
            this.header.Location = new System.Drawing.Point(0, 0);
            this.header.Margin = new System.Windows.Forms.Padding(0);
            this.header.Name = "header";
            this.header.Size = new System.Drawing.Size(267, 30);
            this.header.TabIndex = 2;
            // 
            // headersLayout
            // 
            this.headersLayout.AutoSize = true;
            this.headersLayout.BackColor = System.Drawing.Color.Transparent;
            this.headersLayout.ColumnCount = 2;
            this.headersLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.headersLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.headersLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.headersLayout.Controls.Add(this.bttnExpander, 1, 0);
            this.headersLayout.Controls.Add(this.addContentsHere, 0, 0);
            this.headersLayout.Dock = System.Windows.Forms.DockStyle.Top;
            this.headersLayout.Location = new System.Drawing.Point(0, 0);
            this.headersLayout.Name = "headersLayout";
            this.headersLayout.Padding = new System.Windows.Forms.Padding(2, 0, 3, 0);
            this.headersLayout.RowCount = 1;
            this.headersLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
            this.headersLayout.Size = new System.Drawing.Size(267, 30);
            this.headersLayout.TabIndex = 1;
            // 
            // addContentsHere
            // 
            this.addContentsHere.Dock = System.Windows.Forms.DockStyle.Fill;
            this.addContentsHere.Location = new System.Drawing.Point(2, 0);
            this.addContentsHere.Margin = new System.Windows.Forms.Padding(0);
            this.addContentsHere.Name = "addContentsHere";
            this.addContentsHere.Size = new System.Drawing.Size(232, 30);
            this.addContentsHere.TabIndex = 2;
            // 
            // body
            // 
            this.body.AutoSize = true;
            this.body.Dock = System.Windows.Forms.DockStyle.Fill;
            this.body.Location = new System.Drawing.Point(0, 30);
            this.body.Margin = new System.Windows.Forms.Padding(0);
            this.body.Name = "body";
            this.body.Size = new System.Drawing.Size(267, 120);
            this.body.TabIndex = 3;
            // 
            // bttnExpander
            // 
            this.bttnExpander.ActiveImage = null;
            this.bttnExpander.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.bttnExpander.BackColor = System.Drawing.Color.Transparent;
            this.bttnExpander.ForeColor = System.Drawing.SystemColors.InfoText;
            this.bttnExpander.HoverImage = null;
            this.bttnExpander.Location = new System.Drawing.Point(239, 5);
            this.bttnExpander.Name = "bttnExpander";
            this.bttnExpander.PressedImage = null;
            this.bttnExpander.RestImage = null;
            this.bttnExpander.Size = new System.Drawing.Size(20, 20);
            this.bttnExpander.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.bttnExpander.TabIndex = 1;
            this.bttnExpander.TabStop = false;
            this.bttnExpander.UseNativeDraw = false;
            this.bttnExpander.Click += new System.EventHandler(this.bttnExpander_Click);
            // 
            // CollapsibleBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.mainLayout);
            this.DoubleBuffered = true;
            this.Name = "CollapsibleBox";
            this.Size = new System.Drawing.Size(267, 150);
            this.mainLayout.ResumeLayout(false);
            this.mainLayout.PerformLayout();
            this.header.ResumeLayout(false);
            this.header.PerformLayout();
            this.headersLayout.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.bttnExpander)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
