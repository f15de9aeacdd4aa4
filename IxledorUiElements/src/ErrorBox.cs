/*
 * A hidden 16x16 picture box that appears when SetError receives non-empty text and shows that
 * text as a balloon tooltip. When a URL comes with the text, the cursor becomes a hand and a click
 * starts a background thread that opens the URL. It uses the browser command found in the registry
 * or, if none is found, the shell's default handler.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Ixledor.UiElements
{
    [ToolboxBitmap(typeof(ErrorProvider))]
    public class ErrorBox : PictureBox
    {
        ToolTip toolTip;
        String tipText;
        String url;
        public ErrorBox()
        {
            this.Width = 16;
            this.Height = 16;
            this.Margin = new Padding(0);
            this.Visible = false;

            toolTip = new ToolTip();
            toolTip.ShowAlways = true;
            toolTip.IsBalloon = true;

            this.Click += new EventHandler(ErrorBox_Click);
        }

        private static String getBrowserPath()
        {
            try
            {
                // Takes the text between the first pair of quotes in the HTTP open command, so
                // "C:\app\b.exe" "%1" yields C:\app\b.exe; a missing key or value, or a value
                // without quotes, ends in the catch with an empty string.
                var key = @"HTTP\shell\open\command";
                using (var registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(key, false))
                    return ((String)registryKey.GetValue(null, null)).Split('"')[1];
            } 
            catch (Exception)
            {
                return String.Empty;
            }
        }

        private void ErrorBox_Click(Object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(url))
            {
                // The work runs on a new thread so starting the process does not hold up the UI
                // thread.
                new Thread(new ThreadStart(this.OpenBrowser)).Start();
            }
        }

        public void SetError(String text)
        {
            SetError(text, null);
        }

        public void SetError(String text, String url)
        {
            tipText = text;
            this.url = url;
            // Null or empty text hides the box and puts back the default cursor.
            if (String.IsNullOrEmpty(text))
            {
                this.Visible = false;
                this.Cursor = Cursors.Default;
            }
            else
            {
                this.Visible = true;
                toolTip.SetToolTip(this, text);
                if (String.IsNullOrEmpty(url))
                    this.Cursor = Cursors.Default;
                else
                    this.Cursor = Cursors.Hand;
            }
        }

        private void OpenBrowser()
        {
            try
            {
                Uri uri;
                // Only absolute http or https URLs are opened; anything else returns without
                // starting a process, and any later exception is swallowed.
                if (!Uri.TryCreate(this.url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return;
                String browserPath = getBrowserPath();
                if (String.IsNullOrEmpty(browserPath))
                {
                    Process.Start(uri.AbsoluteUri);
                }
                else
                {
                    Process.Start(browserPath, uri.AbsoluteUri);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
