/*
 * Serves each of the theme's images through a property that builds a new 1×1 bitmap on every read,
 * so nothing is cached or shared. Two reads of one property give two distinct objects, and each
 * caller owns the bitmap it receives.
 */
using System.Drawing;

namespace Iridium {
  /// <summary>
  /// The theme's images. The product's art is not part of this project: each is a blank
  /// placeholder.
  /// </summary>
  internal static class Resource {
    /// <summary>
    /// Bitmap holds a GDI+ handle; a caller that does not dispose it leaves the release to the
    /// finalizer.
    /// </summary>
    static Bitmap Blank() {
      return new Bitmap(1, 1);
    }

    /// <summary>
    /// Because nothing is cached, code that compares images by reference never finds two reads
    /// equal.
    /// </summary>
    internal static Bitmap ProgressPro { get { return Blank(); } }
    internal static Bitmap LogoDefaultPro { get { return Blank(); } }
    internal static Bitmap LogoDownPro { get { return Blank(); } }
    internal static Bitmap LogoOverPro { get { return Blank(); } }
    internal static Bitmap LogoProgressPro { get { return Blank(); } }
    internal static Bitmap EmptyPo { get { return Blank(); } }
    internal static Bitmap ListCollapseCo { get { return Blank(); } }
    internal static Bitmap ListCollapseCt { get { return Blank(); } }
    internal static Bitmap ListExpandCo { get { return Blank(); } }
    internal static Bitmap ListExpandCt { get { return Blank(); } }
    internal static Bitmap EmptyAbout { get { return Blank(); } }
    internal static Bitmap TitleMinimizeDefault { get { return Blank(); } }
    internal static Bitmap TitleMinimizeDown { get { return Blank(); } }
    internal static Bitmap TitleMinimizeOver { get { return Blank(); } }
    internal static Bitmap EmptyRo { get { return Blank(); } }
    internal static Bitmap LogoBoxPro { get { return Blank(); } }
    internal static Bitmap AboutPro { get { return Blank(); } }
  }
}
