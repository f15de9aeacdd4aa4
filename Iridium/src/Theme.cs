/*
 * A Theme holds branding defaults as public instance fields: bitmaps from Resource, text strings,
 * one background color and two startup flags. Each field gets its value from an initializer when a
 * Theme is constructed. Since the fields are public and writable, a subclass or caller can change
 * any value on an instance after construction.
 */
using System.Drawing;

namespace Iridium {
  public class Theme {
    #region CustomizationOverride
    public string NameLong = "Iridium";
    public string NameShort = "IridiumBeta";
    public Bitmap RowProgress = Resource.ProgressPro;
    
    public Bitmap ClientDefault = Resource.LogoDefaultPro;
    public Bitmap ClientDown = Resource.LogoDownPro;
    public Bitmap ClientOver = Resource.LogoOverPro;
    public Bitmap ClientProgress = Resource.LogoProgressPro;

    /// <summary>
    /// The three-argument FromArgb makes an opaque color (alpha 255) from red 140, green 150, blue
    /// 160.
    /// </summary>
    public Color ColorBackDark = Color.FromArgb(140,150,160);
    
    /// <summary>
    /// Each logo state uses the same resource, as do the box and refresh states below.
    /// </summary>
    public Bitmap LogoDefault = Resource.EmptyPo;
    public Bitmap LogoDown = Resource.EmptyPo;
    public Bitmap LogoOver = Resource.EmptyPo;
    
    /// <summary>
    /// Collapse and expand each use one image for default and over, and a second for down.
    /// </summary>
    public Bitmap ListCollapseDefault = Resource.ListCollapseCo;
    public Bitmap ListCollapseDown = Resource.ListCollapseCt;
    public Bitmap ListCollapseOver = Resource.ListCollapseCo;
    public Bitmap ListExpandDefault = Resource.ListExpandCo;
    public Bitmap ListExpandDown = Resource.ListExpandCt;
    public Bitmap ListExpandOver = Resource.ListExpandCo;
    public Bitmap BoxDefault = Resource.EmptyAbout;
    public Bitmap BoxDown = Resource.EmptyAbout;
    public Bitmap BoxOver = Resource.EmptyAbout;
    public Bitmap MinimizeDefault = Resource.TitleMinimizeDefault;
    public Bitmap MinimizeDown = Resource.TitleMinimizeDown;
    public Bitmap MinimizeOver = Resource.TitleMinimizeOver;
    public Bitmap RefreshDefault = Resource.EmptyRo;
    public Bitmap RefreshDown = Resource.EmptyRo;
    public Bitmap RefreshOver = Resource.EmptyRo;
    public Bitmap RefreshProgress = Resource.EmptyRo;
    public Bitmap LogoBox = Resource.LogoBoxPro;
    public Bitmap About = Resource.AboutPro;

    /// <summary>
    /// A query-string fragment of key=value pairs joined by '&amp;', with no leading '?' or
    /// '&amp;'.
    /// </summary>
    public string URLModifier = "utm_source=pro&utm_medium=client";
    public string SsidExtension = "Mi";
    public bool Prepend = true;
    public string DefaultSsid = "IxleDor PRO";
    public string DefaultInternetSelection = DirectInternetDialer.Direct.ToString();
    
    public bool LicenseDialogStartup = false;
    public bool ShowBanners = false;

    #endregion
    /// <summary>
    /// The body is empty because every value comes from the field initializers, which run before
    /// it.
    /// </summary>
    public Theme(){
    }

  }
}
