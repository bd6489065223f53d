/*
 * Supplies 24x24 bitmaps for the component icons, caching each so later lookups return the same
 * instance. For renders an embedded SVG named after the component and, when that is absent or
 * unreadable, falls back to one shared bitmap. That shared bitmap comes, in order, from a file
 * named by the RALVONIX_GH_ICON environment variable, a fixed file path, an embedded resource
 * ending in favicon.png, and finally a drawn placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace RalvoNix.Gh
{
    /// <summary>
    /// 24x24 icons for the RalvoNix Grasshopper components.
    ///
    /// Every icon is one SVG per component, embedded as RalvoNix.icons.&lt;Name&gt;.svg,
    /// drawn through Rhino.UI.DrawingUtilities.BitmapFromSvg.
    /// </summary>
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;
        public const string DefaultIconPath =
            @"C:\Users\jdoe\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        private static Bitmap _cached;

        public static Bitmap Bitmap24
        {
            get
            {
                // The first result is kept for the process lifetime, placeholder included, so an
                // icon file that appears later is not picked up.
                if (_cached != null) return _cached;

                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, so "NewDir" and "newdir" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _svgCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The SVG embedded as RalvoNix.icons.&lt;Name&gt;.svg, as a 24x24 bitmap.
        /// Falls back to <see cref="Bitmap24"/> when it is missing or unreadable.
        /// </summary>
        public static Bitmap For(string name)
        {
            lock (_svgCache)
            {
                if (_svgCache.TryGetValue(name, out Bitmap cached)) return cached;
                Bitmap loaded = TryLoadSvg(name) ?? Bitmap24;
                // Fallbacks are cached under the name too, so a missing SVG is looked up only
                // once.
                _svgCache[name] = loaded;
                return loaded;
            }
        }

        /// <summary>Reads RalvoNix.icons.&lt;name&gt;.svg and renders it at 24x24 through Rhino.UI.DrawingUtilities.BitmapFromSvg.</summary>
        private static Bitmap TryLoadSvg(string name)
        {
            try
            {
                using (Stream stream = typeof(RalvoNixGhIcon).Assembly.GetManifestResourceStream("RalvoNix.icons." + name + ".svg"))
                {
                    // GetManifestResourceStream returns null for an unknown resource name, which
                    // sends For to the shared bitmap.
                    if (stream == null) return null;
                    using (StreamReader reader = new StreamReader(stream))
                        return Rhino.UI.DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
                }
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap Load()
        {
            string fromEnv = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                // If the variable names no loadable image, the search continues with the next
                // source instead of failing.
                Bitmap b = TryLoadFile(fromEnv.Trim());
                if (b != null) return b;
            }

            Bitmap fromFile = TryLoadFile(DefaultIconPath);
            if (fromFile != null) return fromFile;

            return TryLoadEmbedded();
        }

        private static Bitmap TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // The source bitmap is disposed once copied, which works because ScaleTo24 draws
                // into a new bitmap.
                using (Bitmap raw = new Bitmap(path))
                    return ScaleTo24(raw);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap TryLoadEmbedded()
        {
            Assembly asm = typeof(RalvoNixGhIcon).Assembly;
            foreach (string name in asm.GetManifestResourceNames())
            {
                // Any resource name ending in favicon.png matches, and the first one in
                // enumeration order is used.
                if (name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (Bitmap raw = new Bitmap(s))
                        return ScaleTo24(raw);
                }
            }
            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            // The source is stretched to fill the whole square, so a non-square image loses its
            // aspect ratio; the transparent clear lets the source's own transparency show through.
            Bitmap dest = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(dest))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, Size, Size);
            }
            return dest;
        }

        private static Bitmap FallbackBitmap()
        {
            Bitmap bmp = new Bitmap(Size, Size);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Reached only when every image source fails: a flat colored square with two white
                // letters.
                g.Clear(Color.FromArgb(0x91, 0xad, 0xd3));
                g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2f, 4f);
            }
            return bmp;
        }
    }
}
