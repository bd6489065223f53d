/*
 * Supplies the 24×24 bitmaps Grasshopper shows as component icons, and caches them for as long as
 * the class is loaded. Bitmap24 builds one shared placeholder the first time it is read. It tries
 * the file named by the RALVONIX_GH_ICON environment variable, then DefaultIconPath, then an
 * embedded resource ending in favicon.png, and draws a plain fallback when none of these loads.
 * Every image it loads is scaled to 24×24. For(name) looks for an embedded SVG named after the
 * component, uses the placeholder when there is none, and remembers the result by name, ignoring
 * case, under a lock on that cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace RalvoNix.Gh
{
    /// <summary>
    /// Shared 24×24 toolbar icon for RalvoNix Grasshopper components.
    /// Priority: RALVONIX_GH_ICON env var → favicon PNG → embedded favicon → plain fallback.
    /// </summary>
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;
        public const string DefaultIconPath =
            @"C:\Users\designer\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";
        private static Bitmap _cached;

        /// <summary>Favicon-derived placeholder, used where a component has no icon of its own.</summary>
        public static Bitmap Bitmap24
        {
            get
            {
                // Once set, the placeholder is never rebuilt, so changing the environment variable
                // or the icon file takes effect only after the class is loaded again.
                if (_cached != null) return _cached;
                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        /// <summary>Icons already loaded, by component name.</summary>
        private static readonly Dictionary<string, Bitmap> _svgCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Bitmap for a named component, read from the embedded RalvoNix.icons.{name}.svg,
        /// or the placeholder when there is none.
        /// </summary>
        public static Bitmap For(string name)
        {
            lock (_svgCache)
            {
                Bitmap cached;
                // A name with no SVG is cached with the placeholder too, so each name's resource
                // is looked up at most once.
                if (_svgCache.TryGetValue(name, out cached)) return cached;
                var bitmap = TryLoadSvg(name) ?? Bitmap24;
                _svgCache[name] = bitmap;
                return bitmap;
            }
        }

        private static Bitmap TryLoadSvg(string name)
        {
            try
            {
                // The icon is an embedded resource, so it travels with the .gha.
                using (Stream s = typeof(RalvoNixGhIcon).Assembly.GetManifestResourceStream(
                    "RalvoNix.icons." + name + ".svg"))
                {
                    if (s == null) return null;                 // not bundled: placeholder.
                    using (var reader = new StreamReader(s))
                        return Rhino.UI.DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
                }
            }
            catch
            {
                // Any failure reading or rasterising the SVG yields null, so For falls back to the
                // placeholder instead of throwing.
                return null;
            }
        }

        private static Bitmap Load()
        {
            string env = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            if (!string.IsNullOrWhiteSpace(env))
            {
                // A variable that is set but points at an unreadable file falls through to the
                // default path.
                var direct = TryLoadFile(env.Trim());
                if (direct != null) return direct;
            }
            var fromPath = TryLoadFile(DefaultIconPath);
            if (fromPath != null) return fromPath;
            return TryLoadEmbedded();
        }

        private static Bitmap TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // The loaded file is disposed once ScaleTo24 has drawn it into a new bitmap, which
                // frees the file.
                using (var raw = new Bitmap(path))
                    return ScaleTo24(raw);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                // Any resource whose name ends in favicon.png is accepted, and the first one in
                // manifest order wins.
                if (!name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase) &&
                    !name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
                    continue;
                using (var stream = asm.GetManifestResourceStream(name))
                using (var raw = new Bitmap(stream))
                    return ScaleTo24(raw);
            }
            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            // A 32-bit ARGB target cleared to transparent keeps the source's alpha at the icon
            // edges.
            var dest = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dest))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The image is stretched to 24×24 without keeping its aspect ratio, so a
                // non-square source is distorted.
                g.DrawImage(src, 0, 0, Size, Size);
            }
            return dest;
        }

        private static Bitmap FallbackBitmap()
        {
            var bmp = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(0x91, 0xAD, 0xD3));
                g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2, 4);
            }
            return bmp;
        }
    }
}
