/*
 * Holds up to four source icons for a ribbon item (small and large, light and dark) and hands out
 * WPF BitmapSource versions of them. Each property converts its source on first read and caches
 * the result, and a missing dark source falls back to the light icon. Conversion fits the source
 * into 16 or 32 pixels, encodes it as PNG into a BitmapImage, then copies the pixels into a new
 * bitmap at 96 DPI.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

using FenroNor.AcPlantCommon;
using FenroNor.PlantToolLogger;
using log4net;

namespace FenroNor.BelvoVia.AcadRibbon
{
  public class MenuSchemeImage
  {
    /// <summary>
    /// The source images as the constructor received them; any of them may be null.
    /// </summary>
    private readonly Image _smallImageOri;
    private readonly Image _largeImageOri;
    private readonly Image _smallImageDarkOri;
    private readonly Image _largeImageDarkOri;

    private BitmapSource _smallImageLight;
    private BitmapSource _largeImageLight;
    private BitmapSource _smallImageDark;
    private BitmapSource _largeImageDark;

    private static ILog Log => LogHelper.Log();

    public MenuSchemeImage(Image smallImage,
                           Image largeImage,
                           Image smallImageDark = null,
                           Image largeImageDark = null)
    {
      _smallImageOri = smallImage;
      _largeImageOri = largeImage;
      _smallImageDarkOri = smallImageDark;
      _largeImageDarkOri = largeImageDark;
    }

    public BitmapSource SmallImageLight => _smallImageLight ??= _smallImageOri is null ? null : LoadImage(_smallImageOri, 16);

    public BitmapSource LargeImageLight => _largeImageLight ??= _largeImageOri is null ? null : LoadImage(_largeImageOri, 32);

    /// <summary>
    /// With no dark source, the dark icon is the light icon object itself, so both schemes then
    /// share one cached bitmap.
    /// </summary>
    public BitmapSource SmallImageDark => _smallImageDark ??= _smallImageDarkOri is null ? SmallImageLight : LoadImage(_smallImageDarkOri, 16);

    public BitmapSource LargeImageDark => _largeImageDark ??= _largeImageDarkOri is null ? LargeImageLight : LoadImage(_largeImageDarkOri, 32);

    /// <summary>
    /// Light, other-background and any unlisted scheme values get the light icon, and only the two
    /// dark-background schemes get the dark one. isLarge chooses the 32-pixel icon over the
    /// 16-pixel one.
    /// </summary>
    public BitmapSource this[ColorScheme scheme, bool isLarge]
    {
      get
      {
        BitmapSource icon = null;
        switch(scheme)
        {
          default:
          case ColorScheme.DefaultForLightBackground:
          case ColorScheme.DefaultForOtherBackgorund:
            icon = isLarge ? LargeImageLight : SmallImageLight;
            break;
          case ColorScheme.DefaultForDarkBackground:
          case ColorScheme.PelberaForDarkBackground:
            icon = isLarge ? LargeImageDark : SmallImageDark;
            break;
        }

        return icon;
      }
    }

    private BitmapSource LoadImage(Image image, int size)
    {
      var sizedImage = ResizeImage(image, new Size(size, size));
      var bitmap = ConvertToBitmapImage(sizedImage);
      // ResizeImage returns the input itself when it already has the target size, so only a newly
      // made copy is disposed and the source image stays usable.
      if (!ReferenceEquals(sizedImage, image))
        sizedImage.Dispose();
      return ConvertBitmapTo96DPI(bitmap);
    }

    public static Image ResizeImage(Image image, Size size, bool preserveAspectRatio = true)
    {
      int newWidth;
      int newHeight;
      int originalWidth = image.Width;
      int originalHeight = image.Height;

      if(!(originalWidth != size.Width || originalHeight != size.Height))
      {
        return image;
      }

      if(preserveAspectRatio)
      {
        // Scaling by the smaller ratio keeps the result inside the box. For a 64x48 source into
        // 16x16, the ratios are 0.25 and 0.333, so 0.25 is used and the result is 16x12, smaller
        // than requested on one side.
        float percentWidth = (float)size.Width / originalWidth;
        float percentHeight = (float)size.Height / originalHeight;
        float percent = percentHeight < percentWidth ? percentHeight : percentWidth;
        newWidth = (int)(originalWidth * percent);
        newHeight = (int)(originalHeight * percent);
      }
      else
      {
        newWidth = size.Width;
        newHeight = size.Height;
      }

      Image newImage = new Bitmap(newWidth, newHeight);
      using (Graphics graphicsHandle = Graphics.FromImage(newImage))
      {
        graphicsHandle.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphicsHandle.DrawImage(image, 0, 0, newWidth, newHeight);
      }
      return newImage;
    }

    private BitmapImage ConvertToBitmapImage(Image image)
    {
      using (MemoryStream memory = new MemoryStream())
      {
        image.Save(memory, ImageFormat.Png);
        memory.Seek(0, SeekOrigin.Begin);

        var bitmapimage = new BitmapImage();
        bitmapimage.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed when
        // the using block ends while the BitmapImage stays valid.
        bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapimage.StreamSource = memory;
        bitmapimage.EndInit();

        return bitmapimage;
      }
    }

    /// <summary>
    /// Rebuilds the bitmap from its raw pixels with a fixed 96 DPI, so WPF draws it at its pixel
    /// size rather than scaling it by the resolution stored in the PNG.
    /// </summary>
    private BitmapSource ConvertBitmapTo96DPI(BitmapImage bitmapImage)
    {
      // assume 96 DPI
      double dpiX = 96;
      double dpiY = 96;

      // get actual width
      int width = bitmapImage.PixelWidth;

      // get bit depth to calculate stride
      int bitDepth = bitmapImage.Format.BitsPerPixel;

      // calculate stride
      int stride = width * bitDepth;

      // allocate data
      byte[] image = new byte[stride * bitmapImage.PixelHeight];

      // copy pixels
      bitmapImage.CopyPixels(image, stride, 0);

      // create a new bitmapsource with default 96dpi
      return BitmapSource.Create(width, bitmapImage.PixelHeight, dpiX, dpiY,
                       bitmapImage.Format, null, image, stride);
    }
  }
}
