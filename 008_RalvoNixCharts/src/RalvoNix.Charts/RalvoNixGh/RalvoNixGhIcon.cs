/*
 * Supplies 24×24 bitmaps for Grasshopper component icons. The shared icon comes from the first
 * source that loads: a file named by the RALVONIX_GH_ICON environment variable, then the fixed
 * default path, then an embedded favicon PNG, and if all of these fail, a drawn placeholder. That
 * result is cached for the life of the process. Per-name icons are rendered from embedded SVG
 * resources, fall back to the shared icon, and are cached by name. File and PNG resource images
 * pass through ScaleTo24, so they come out at the same 24×24 size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Rhino.UI;

namespace RalvoNix.Gh
{
    /// <summary>Official RalvoNix products-menu icon (24×24) for Grasshopper components.</summary>
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;
        public const string DefaultIconPath = @"C:\Users\jdoe\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";
        private static Bitmap _cached;
        /// <summary>
        /// Keys compare ignoring case, so "Chart" and "chart" share one entry; the dictionary is
        /// also the lock object in For.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _svgCache = new Dictionary<string, Bitmap>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>24×24 icon: checks RALVONIX_GH_ICON, Website default path, then embedded favicon.</summary>
        public static Bitmap Bitmap24
        {
            get
            {
                if (_cached != null)
                    return _cached;
                // Load returns null only when no source yields an image, so the fallback keeps the
                // property non-null, and the sources are probed only on first access.
                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        /// <summary>Per-component icon. Falls back to the shared RalvoNix icon.</summary>
        public static Bitmap For(string name)
        {
            // The lock makes lookup and insert one step, so concurrent callers with the same name
            // share one cached result.
            lock (_svgCache)
            {
                if (_svgCache.TryGetValue(name, out var cached)) return cached;
                var bmp = TryLoadSvg(name) ?? Bitmap24;
                // A failed SVG load stores the shared icon under the name, so a missing resource
                // is not looked up again.
                _svgCache[name] = bmp;
                return bmp;
            }
        }

        static Bitmap TryLoadSvg(string name)
        {
            try
            {
                using var stream = typeof(RalvoNixGhIcon).Assembly
                    .GetManifestResourceStream($"RalvoNix.icons.{name}.svg");
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                var svg = reader.ReadToEnd();
                return DrawingUtilities.BitmapFromSvg(svg, Size, Size);
            }
            catch
            {
                // Any failure while reading or rendering the SVG becomes null, which lets For fall
                // back.
                return null;
            }
        }

        static Bitmap Load()
        {
            var env = System.Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            if (!string.IsNullOrWhiteSpace(env))
            {
                // Whitespace around the variable's value is trimmed, and if that file fails, the
                // default path is still tried.
                var fromEnv = TryLoadFile(env.Trim());
                if (fromEnv != null) return fromEnv;
            }

            var fromDefault = TryLoadFile(DefaultIconPath);
            if (fromDefault != null) return fromDefault;

            return TryLoadEmbedded();
        }

        static Bitmap TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                // The source is disposed after scaling because ScaleTo24 draws it into a new
                // bitmap.
                using var src = new Bitmap(path);
                return ScaleTo24(src);
            }
            catch
            {
                return null;
            }
        }

        static Bitmap TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            foreach (var res in asm.GetManifestResourceNames())
            {
                // Any resource ending in favicon.png matches, and the first one in enumeration
                // order wins.
                if (res.Equals("RalvoNix.favicon.png", System.StringComparison.OrdinalIgnoreCase)
                    || res.EndsWith("favicon.png", System.StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = asm.GetManifestResourceStream(res);
                    using var src = new Bitmap(stream);
                    return ScaleTo24(src);
                }
            }
            return null;
        }

        static Bitmap ScaleTo24(Bitmap src)
        {
            // The whole source is stretched onto a 24×24 ARGB canvas, so a 100×50 image loses its
            // aspect ratio.
            var bmp = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, Size, Size);
            }
            return bmp;
        }

        static Bitmap FallbackBitmap()
        {
            var bmp = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(bmp))
            {
                // This placeholder is used only when Load returned null.
                g.Clear(Color.FromArgb(145, 173, 211));
                g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2, 4);
            }
            return bmp;
        }
    }
}
