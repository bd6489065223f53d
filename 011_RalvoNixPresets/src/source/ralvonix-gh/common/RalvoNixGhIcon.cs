/*
 * Produces 24×24 component icons for the plugin. For(name) first checks a name cache that ignores
 * case and is guarded by a lock. On a miss it rasterises an embedded SVG resource through Rhino,
 * and if that fails it uses the shared default icon. Bitmap24 builds that default lazily and only
 * once. It tries a file named by the RALVONIX_GH_ICON environment variable, then the fixed
 * DefaultIconPath file, then an embedded favicon PNG, and finally a drawn placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Rhino.UI;

namespace RalvoNix.Gh
{
    /// <summary>
    /// 24×24 icons for every RalvoNix component.
    ///
    /// Each component has its own SVG, embedded as a resource in the .gha and rendered with
    /// Rhino's own SVG rasteriser.
    ///
    /// <c>RALVONIX_GH_ICON</c> is an optional override for the default one-picture-for-everything icon.
    /// </summary>
    public static class RalvoNixGhIcon
    {
        /// <summary>
        /// Edge length in pixels for every bitmap produced here, whether rendered from SVG or
        /// scaled from a PNG.
        /// </summary>
        private const int Size = 24;

        public const string DefaultIconPath =
            @"C:\Users\sampleuser\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        /// <summary>One glyph per component, keyed by the same name as the C# class.</summary>
        private static readonly Dictionary<string, Bitmap> _svgCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Default icon, filled on the first Bitmap24 read and never cleared, so changing the
        /// environment variable later in the process has no effect.
        /// </summary>
        private static Bitmap _cached;

        /// <summary>Default / fallback icon.</summary>
        public static Bitmap Bitmap24
        {
            get
            {
                if (_cached != null)
                    return _cached;
                // Load returns null when no file or resource works; the drawn placeholder is then
                // cached instead.
                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        /// <summary>
        /// The icon for one component. <paramref name="name"/> is the component's C# type name,
        /// e.g. <c>"YsHullParametric"</c> → <c>RalvoNix.icons.YsHullParametric.svg</c>.
        /// </summary>
        public static Bitmap For(string name)
        {
            lock (_svgCache)
            {
                Bitmap hit;
                // A failed SVG lookup caches the default icon under that name, so each name's
                // resource is probed only once.
                if (_svgCache.TryGetValue(name, out hit))
                    return hit;

                var bmp = TryLoadSvg(name) ?? Bitmap24;
                _svgCache[name] = bmp;
                return bmp;
            }
        }

        private static Bitmap TryLoadSvg(string name)
        {
            try
            {
                // The resource name is built from the argument, so "Foo" looks up
                // "RalvoNix.icons.Foo.svg". A missing resource gives a null stream rather than an
                // exception.
                using (Stream st = typeof(RalvoNixGhIcon).Assembly
                    .GetManifestResourceStream("RalvoNix.icons." + name + ".svg"))
                {
                    if (st == null)
                        return null;
                    using (var reader = new StreamReader(st))
                    {
                        // Rhino's own SVG rasteriser.
                        return DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
                    }
                }
            }
            catch
            {
                // Any read or rasterising error is treated the same as a missing SVG, so For falls
                // back to Bitmap24.
                return null;
            }
        }

        private static Bitmap Load()
        {
            string fromEnv = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            // A value made only of whitespace is skipped. A value naming a missing or unreadable
            // file falls through to the default path.
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                var bmp = TryLoadFile(fromEnv.Trim());
                if (bmp != null)
                    return bmp;
            }

            var fromDefault = TryLoadFile(DefaultIconPath);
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
                // The source is disposed once its pixels are copied into a new bitmap, so the file
                // is not left open.
                using (var orig = new Bitmap(path))
                    return ScaleTo24(orig);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            var names = asm.GetManifestResourceNames();
            foreach (var name in names)
            {
                // Matches any resource whose name ends in favicon.png, ignoring case; the first
                // match in GetManifestResourceNames order wins.
                if (name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream st = asm.GetManifestResourceStream(name))
                    {
                        using (var orig = new Bitmap(st))
                            return ScaleTo24(orig);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Stretches the source to fill the square without keeping its aspect ratio, so a 64×32
        /// image becomes 24×24 distorted.
        /// </summary>
        private static Bitmap ScaleTo24(Bitmap src)
        {
            var dst = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dst))
            {
                // Clearing to transparent first keeps the source's alpha in the 32-bit ARGB
                // result.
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
            // Reached only when the environment file, the default file and the embedded favicon
            // all fail.
            var bmp = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(145, 173, 211));
                g.DrawString("YS", System.Drawing.SystemFonts.DefaultFont, Brushes.White, 2f, 4f);
            }
            return bmp;
        }
    }
}
