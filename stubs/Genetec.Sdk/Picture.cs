// Part of the stand-in for the Genetec Security Center SDK: draws the placeholder pictures that stand
// in for the archiver's thumbnails, live/playback frames and exported frames.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Genetec.Sdk;

internal static class Picture
{
  static readonly object DrawLock = new object();

  // A dark grey JPEG, width x 16:9, with the camera name and the UTC time on it.
  public static byte[] Jpeg(string cameraName, DateTime timeUtc, int width)
  {
    width = Math.Max(32, Math.Min(4096, width <= 0 ? 480 : width));
    int height = Math.Max(18, width * 9 / 16);
    var time = Journal.Utc(timeUtc).ToString("yyyy-MM-dd HH:mm:ss.fff");
    lock (DrawLock)
    {
      using (var bmp = new Bitmap(width, height))
      using (var g = Graphics.FromImage(bmp))
      using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(6f, width / 28f), GraphicsUnit.Pixel))
      using (var ms = new MemoryStream())
      {
        g.Clear(Color.FromArgb(48, 48, 48));
        float y = height / 2f - font.Height;
        g.DrawString(cameraName ?? "(unnamed camera)", font, Brushes.White, width / 20f, y);
        g.DrawString(time + " UTC", font, Brushes.White, width / 20f, y + font.Height * 1.2f);
        bmp.Save(ms, ImageFormat.Jpeg);
        return ms.ToArray();
      }
    }
  }
}
