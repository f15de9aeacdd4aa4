/*
 * Builds one form whose top-down FlowLayoutPanel stacks a sample of each IxledorUiElements
 * control. Every image is a solid-colour bitmap from Plain. The two buttons at the end act on
 * controls made earlier: the text button adds numbered rows to the ListPanel, and the picture
 * button calls SetError on the ErrorBox with an empty message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Ixledor.UiElements;

namespace UiElementsExample
{
    /// <summary>
    /// One window with each control of IxledorUiElements in use.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// A row of the ListPanel that sorts by its number.
        /// </summary>
        class NumberLabel : Label, IComparable
        {
            public int Number;
            public NumberLabel(int number) { Number = number; Text = "Item " + number; AutoSize = true; }
            /// <summary>
            /// The other object is cast to NumberLabel, so a row of any other type makes this throw
            /// InvalidCastException.
            /// </summary>
            public int CompareTo(object other) { return Number.CompareTo(((NumberLabel)other).Number); }
        }

        /// <summary>
        /// The Graphics is disposed right after filling, while the bitmap itself passes to the
        /// caller.
        /// </summary>
        static Bitmap Plain(Color color, int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(color);
            return bitmap;
        }

        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var form = new Form { Text = "IxledorUiElements", ClientSize = new Size(460, 520) };
            // TopDown with WrapContents false keeps every control in one column, and AutoScroll
            // adds a scroll bar once they outgrow the 520-pixel client height.
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            form.Controls.Add(flow);

            // Panel1 is the 30-pixel header and Panel2 is the body.
            var box = new CollapsibleBox { HeaderHeight = 30, HeaderBorderColor = Color.SteelBlue, Width = 420 };
            box.Panel1.Controls.Add(new Label { Text = "CollapsibleBox header", Dock = DockStyle.Fill });
            box.Panel2.Controls.Add(new Label { Text = "Body: the expander hides and shows it", AutoSize = true });
            flow.Controls.Add(box);

            // The bitmap matches the area's 420×60 size, and the label's transparent BackColor
            // lets it show through behind the text.
            var area = new DrawingArea { Size = new Size(420, 60), BackgroundImage = Plain(Color.LightSteelBlue, 420, 60) };
            area.Controls.Add(new Label { Text = "DrawingArea: a child over its background", Location = new Point(10, 15), AutoSize = true, BackColor = Color.Transparent });
            flow.Controls.Add(area);

            var errorRow = new FlowLayoutPanel { AutoSize = true };
            var error = new ErrorBox { Image = Plain(Color.Red, 16, 16) };
            // The second argument is the link that goes with the message.
            error.SetError("Something went wrong; click for help", "https://example.com/help");
            errorRow.Controls.Add(new Label { Text = "ErrorBox:", AutoSize = true });
            errorRow.Controls.Add(error);
            flow.Controls.Add(errorRow);

            var ssid = new ExtensionedTextBox { Width = 200, BorderColor = Color.SteelBlue };
            ssid.SetExtension("Mi");
            ssid.SetPrepend(true);
            ssid.Text = "Hotspot";
            var weight = new ExtensionedTextBox { Width = 200 };
            weight.SetExtension(" kg");
            weight.SetPrepend(false);
            weight.Text = "5";
            flow.Controls.Add(ssid);
            flow.Controls.Add(weight);

            var combo = new FlatComboBox { Width = 200, BorderColor = Color.SteelBlue };
            combo.Items.AddRange(new object[] { "Direct", "Dialer", "None" });
            // Index 0 shows Direct from the start instead of an empty box.
            combo.SelectedIndex = 0;
            flow.Controls.Add(combo);

            var list = new ListPanel { Width = 200, AutoSize = true, BorderColor = Color.Gray };
            // The rows are added out of order, 3, 1 and 2, so NumberLabel.CompareTo has an order
            // to set.
            foreach (int n in new[] { 3, 1, 2 })
                list.Add(new NumberLabel(n));
            flow.Controls.Add(list);

            var button = new PictureButton { Size = new Size(60, 24), SizeMode = PictureBoxSizeMode.StretchImage,
                RestImage = Plain(Color.SteelBlue, 60, 24), HoverImage = Plain(Color.LightSkyBlue, 60, 24),
                PressedImage = Plain(Color.Navy, 60, 24), DisabledImage = Plain(Color.Gray, 60, 24) };
            var textButton = new PictureButtonWithText { Size = new Size(120, 30), SizeMode = PictureBoxSizeMode.StretchImage,
                RestImage = Plain(Color.SeaGreen, 120, 30), HoverImage = Plain(Color.MediumSeaGreen, 120, 30) };
            textButton.setText("Add item");
            // The click handler captures next, which starts after the three rows above: the first
            // click adds Item 4, the next adds Item 5.
            int next = 4;
            textButton.Click += delegate { list.Add(new NumberLabel(next++)); };
            // SetError is called here with only an empty message and no link.
            button.Click += delegate { error.SetError(string.Empty); };
            flow.Controls.Add(button);
            flow.Controls.Add(textButton);

            // Run shows the form and returns once it is closed.
            Application.Run(form);
        }
    }
}
