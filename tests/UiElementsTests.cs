/*
 * Tests the UiElements controls by hosting each one on a shown form and driving it through its
 * protected event handlers, called by reflection instead of real input. The tests then check the
 * control's properties, or the pixels it paints into an off-screen bitmap that starts out black.
 * xUnit builds a new instance for each test, so each test gets a fresh form, which Dispose
 * releases. Parallel test runs are turned off for the assembly, so tests and their forms run one
 * after another.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Ixledor.UiElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UiElementsTests : IDisposable
{
    readonly Form form = new Form();

    public UiElementsTests() { form.Show(); }

    public void Dispose() { form.Dispose(); }

    /// <summary>
    /// Adds the control to the form and returns the same instance, so a test can build, host and
    /// keep it in one expression.
    /// </summary>
    T Shown<T>(T control) where T : Control
    {
        form.Controls.Add(control);
        return control;
    }

    // Calls a protected Control handler, so the control's own override runs.
    static void Raise(Control control, string handler, EventArgs args)
    {
        // The method is looked up by the exact runtime type of args. If no handler takes that
        // type, GetMethod returns null and the Invoke call throws.
        typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)
            .Invoke(control, new object[] { args });
    }

    static Bitmap Paint(Control control, int width, int height)
    {
        var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            // Any pixel the control leaves unpainted reads black, and the DrawingArea test relies
            // on this.
            g.Clear(Color.Black);
            Raise(control, "OnPaint", new PaintEventArgs(g, new Rectangle(0, 0, width, height)));
        }
        return bitmap;
    }

    /// <summary>
    /// Builds a solid-colour image, so one sampled pixel shows which image a control drew.
    /// </summary>
    static Bitmap Plain(Color color, int width, int height)
    {
        var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
            g.Clear(color);
        return bitmap;
    }

    /// <summary>
    /// A sortable row for ListPanel that compares by Value. Value is mutable, so a test can change
    /// a row's order and then call Update. CompareTo casts its argument, so comparing with anything
    /// other than a Row throws.
    /// </summary>
    class Row : Label, IComparable
    {
        public int Value;
        public Row(int value) { Value = value; }
        public int CompareTo(object other) { return Value.CompareTo(((Row)other).Value); }
    }

    [Fact]
    public void CollapsibleBoxExpanderHidesAndShowsTheBody()
    {
        var box = Shown(new CollapsibleBox { HeaderHeight = 40 });
        // The expander button is private, so it is read from its field by reflection.
        var expander = (Control)typeof(CollapsibleBox).GetField("bttnExpander", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
        Assert.True(box.Panel2.Visible);

        Raise(expander, "OnClick", EventArgs.Empty);
        Assert.False(box.Panel2.Visible);
        Raise(expander, "OnClick", EventArgs.Empty);
        Assert.True(box.Panel2.Visible);

        // Disabling the expander leaves the body as it was, here visible.
        box.DisableBttnExpander();
        Assert.False(expander.Enabled);
        Assert.True(box.Panel2.Visible);
    }

    [Fact]
    public void DrawingAreaDrawsItsBackgroundOnceAtItsOwnSize()
    {
        // Left half red, right half blue: a second, smaller copy would put red where blue belongs.
        var image = Plain(Color.Red, 200, 100);
        using (var g = Graphics.FromImage(image))
            g.FillRectangle(Brushes.Blue, 100, 0, 100, 100);
        var area = Shown(new DrawingArea { Size = new Size(300, 200), BackgroundImage = image });

        var painted = Paint(area, 300, 200);
        // With the image drawn once at its own size from the origin, x=120 falls in the blue half
        // (x 100 to 199). A half-size copy at x 100 to 199 would put red there.
        Assert.Equal(Color.Blue.ToArgb(), painted.GetPixel(120, 60).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), painted.GetPixel(20, 60).ToArgb());
        // (250,150) is outside the 200x100 image, so it stays black, which shows the image is
        // neither stretched nor tiled.
        Assert.Equal(Color.Black.ToArgb(), painted.GetPixel(250, 150).ToArgb());
    }

    [Fact]
    public void ErrorBoxShowsTextAndHidesWhenEmpty()
    {
        var error = Shown(new ErrorBox());
        Assert.False(error.Visible);

        // Giving a link makes the box show a hand cursor. Without one, the cursor goes back to
        // Default.
        error.SetError("No internet", "https://example.com/help");
        Assert.True(error.Visible);
        Assert.Equal(Cursors.Hand, error.Cursor);

        error.SetError("No internet");
        Assert.Equal(Cursors.Default, error.Cursor);

        error.SetError(string.Empty);
        Assert.False(error.Visible);
    }

    [Fact]
    public void ExtensionedTextBoxRepairsPrefixAndClampsCaret()
    {
        var box = Shown(new ExtensionedTextBox());
        box.SetExtension("ab");
        Assert.Equal("ab", box.Text);

        // The text lacks the full "ab" prefix, and the expected result puts "ab" back in front of
        // "Xc".
        box.Text = "aXc";
        Assert.Equal("abXc", box.Text);

        box.SelectionStart = 0;
        Raise(box, "OnKeyUp", new KeyEventArgs(Keys.Home));
        // A caret at 0, inside the prefix, is moved to 2, the prefix length.
        Assert.Equal(2, box.SelectionStart);
    }

    [Fact]
    public void ExtensionedTextBoxRepairsSuffixAndKeepsSelectionBeforeIt()
    {
        var box = Shown(new ExtensionedTextBox());
        box.SetExtension("kg");
        box.SetPrepend(false);
        // With SetPrepend(false) the extension is a suffix, so "kg" is appended after "5k".
        box.Text = "5k";
        Assert.Equal("5kkg", box.Text);

        // This selection covers "kkg", indices 1 to 3. The expected length 1 stops it at index 2,
        // where the suffix starts.
        box.Select(1, 3);
        Raise(box, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        Assert.Equal(1, box.SelectionStart);
        Assert.Equal(1, box.SelectionLength);

        box.SelectionStart = 4;
        // A caret at 4, inside "kg", is moved back to 2.
        Raise(box, "OnKeyUp", new KeyEventArgs(Keys.End));
        Assert.Equal(2, box.SelectionStart);
    }

    [Fact]
    public void FlatComboBoxIsFlat()
    {
        var combo = Shown(new FlatComboBox { BorderColor = Color.Red });
        Assert.Equal(FlatStyle.Flat, combo.FlatStyle);
    }

    [Fact]
    public void ListPanelKeepsItsRowsSorted()
    {
        var list = Shown(new ListPanel());
        // The rows are added out of order, and GetRow is expected to return each row's sorted
        // index.
        Row one = new Row(1), two = new Row(2), three = new Row(3), four = new Row(4);
        list.Add(three);
        list.Add(one);
        list.Add(four);
        list.Add(two);
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { list.GetRow(one), list.GetRow(two), list.GetRow(three), list.GetRow(four) });

        four.Value = 0;
        // After Value becomes 0, Update must move this row from last to first.
        list.Update(four);
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { list.GetRow(four), list.GetRow(one), list.GetRow(two), list.GetRow(three) });

        four.Value = 5;
        list.Update(four);
        Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { list.GetRow(one), list.GetRow(two), list.GetRow(three), list.GetRow(four) });

        // Removing a row closes the gap, so the rows after it shift up by one index.
        list.Remove(two);
        Assert.Equal(3, list.RowCount);
        Assert.Equal(new[] { 0, 1, 2 }, new[] { list.GetRow(one), list.GetRow(three), list.GetRow(four) });

        list.Clear();
        Assert.Empty(list.Controls);
        Assert.Equal(0, list.RowCount);
    }

    [Fact]
    public void PictureButtonShowsImageByState()
    {
        var button = Shown(new PictureButton { Size = new Size(10, 10), SizeMode = PictureBoxSizeMode.StretchImage,
            RestImage = Plain(Color.Green, 10, 10), HoverImage = Plain(Color.Yellow, 10, 10),
            PressedImage = Plain(Color.Red, 10, 10), DisabledImage = Plain(Color.Gray, 10, 10) });
        // StretchImage fills the 10x10 control, so the centre pixel shows which state image was
        // drawn.
        Func<int> shown = () => Paint(button, 10, 10).GetPixel(5, 5).ToArgb();

        Assert.Equal(Color.Green.ToArgb(), shown());
        Raise(button, "OnMouseEnter", EventArgs.Empty);
        Assert.Equal(Color.Yellow.ToArgb(), shown());
        Raise(button, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        Assert.Equal(Color.Red.ToArgb(), shown());

        button.Enabled = false;
        Assert.Equal(Color.Gray.ToArgb(), shown());
        // With no disabled image, a disabled button falls back to the rest image.
        button.DisabledImage = null;
        Assert.Equal(Color.Green.ToArgb(), shown());
    }

    [Fact]
    public void PictureButtonWithTextDrawsItsTextOverTheImage()
    {
        var button = Shown(new PictureButtonWithText { Size = new Size(120, 30), SizeMode = PictureBoxSizeMode.StretchImage,
            RestImage = Plain(Color.Blue, 120, 30) });
        button.setText("WWWW");

        var painted = Paint(button, 120, 30);
        bool white = false;
        // Scans the middle row (y=15 of 30) for any white pixel. This checks that the text was
        // drawn without depending on its exact position.
        for (int x = 0; x < 120; x++)
            white |= painted.GetPixel(x, 15).ToArgb() == Color.White.ToArgb();
        Assert.True(white);
        // The corner, away from the text, still shows the blue image.
        Assert.Equal(Color.Blue.ToArgb(), painted.GetPixel(1, 1).ToArgb());
    }
}
