using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Rhino.UI;

namespace RalvoNix.Gh
{
  /// <summary>Component / sidebar icons.</summary>
  public static class RalvoNixGhIcon
  {
    private const int Size = 24;

    /// <summary>Where the source PNG is on the build machine (optional; embedded copy is used when missing).</summary>
    public const string DefaultIconPath =
      @"C:\Users\designer\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

    // SVG artwork embedded for named Gh buttons, rendered so it stays crisp at 24 px.
    // Name → RalvoNix.icons.<name>.svg. Any name without an SVG falls back to the shared bitmap.
    private static readonly Dictionary<string, Bitmap> _svgCache =
      new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Resource manifest prefix — svg is embedded as e.g. RalvoNix.icons.networklib.svg</summary>
    private const string SvgResourcePrefix = "RalvoNix.icons.";

    private static Bitmap _cached;

    /// <summary>Shared icon bitmap (24×24).</summary>
    public static Bitmap Bitmap24
    {
      get
      {
        if (_cached != null)
          return _cached;

        _cached = Load() ?? FallbackBitmap();
        return _cached;
      }
    }

    /// <summary>Per-name icon, so each Gh button is distinguishable. A name with an embedded
    /// SVG resolves to that artwork; any other name falls back to the shared bitmap. Cached.</summary>
    public static Bitmap For(string name)
    {
      lock (_svgCache)
      {
        if (_svgCache.TryGetValue(name, out Bitmap cached))
          return cached;
        Bitmap bmp = TryLoadSvg(name) ?? Bitmap24;
        _svgCache[name] = bmp;
        return bmp;
      }
    }

    /// <summary>Renders the embedded SVG for a name to a 24×24 bitmap, or null if it has none.</summary>
    private static Bitmap TryLoadSvg(string name)
    {
      try
      {
        using Stream s = typeof(RalvoNixGhIcon).Assembly.GetManifestResourceStream(SvgResourcePrefix + name + ".svg");
        if (s == null)
          return null;

        using var reader = new StreamReader(s);
        return DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
      }
      catch
      {
        return null;
      }
    }

    private static Bitmap Load()
    {
      string explicitPath = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
      if (!string.IsNullOrWhiteSpace(explicitPath))
      {
        Bitmap fromEnv = TryLoadFile(explicitPath.Trim());
        if (fromEnv != null)
          return fromEnv;
      }

      Bitmap fromDefault = TryLoadFile(DefaultIconPath);
      if (fromDefault != null)
        return fromDefault;

      return TryLoadEmbedded();
    }

    private static Bitmap TryLoadFile(string path)
    {
      if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        return null;

      try
      {
        using var source = new Bitmap(path);
        return ScaleTo24(source);
      }
      catch
      {
        return null;
      }
    }

    private static Bitmap TryLoadEmbedded()
    {
      var asm = typeof(RalvoNixGhIcon).Assembly;
      foreach (string name in asm.GetManifestResourceNames())
      {
        if (!name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase) &&
            !name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
          continue;

        using Stream stream = asm.GetManifestResourceStream(name);
        using var source = new Bitmap(stream);
        return ScaleTo24(source);
      }

      return null;
    }

    private static Bitmap ScaleTo24(Bitmap src)
    {
      var dst = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(dst))
      {
        g.Clear(Color.Transparent);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(src, 0, 0, Size, Size);
      }

      return dst;
    }

    private static Bitmap FallbackBitmap()
    {
      var bmp = new Bitmap(Size, Size);
      using Graphics g = Graphics.FromImage(bmp);
      g.Clear(Color.FromArgb(145, 173, 211));
      g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2, 4);
      return bmp;
    }
  }
}
