/*
 * Supplies 24-pixel component icons and caches them. For(name) loads an embedded SVG resource per
 * name and caches the result case-insensitively, substituting the shared Bitmap24 icon when none
 * loads. Bitmap24 is resolved once from four sources in turn: an environment variable path, a
 * fixed file path, an embedded favicon PNG, and a generated solid-colour bitmap with text. Every
 * raster source passes through ScaleTo24 before use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace RalvoNix.Gh
{
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;

        public const string DefaultIconPath =
            @"C:\Users\builder\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        // Fallback when no SVG resource is present.
        private static Bitmap _cached;
        /// <summary>
        /// Built on first read and then reused; the generated fallback is cached the same way, so
        /// the loaders run at most once after a successful build.
        /// </summary>
        public static Bitmap Bitmap24 => _cached ??= Load() ?? FallbackBitmap();

        private static readonly Dictionary<string, Bitmap> _svgCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        public static Bitmap For(string name)
        {
            // The lock guards the dictionary, and a missing SVG is cached as Bitmap24 too, so each
            // name triggers at most one resource lookup.
            lock (_svgCache)
            {
                if (_svgCache.TryGetValue(name, out var cached)) return cached;
                var bmp = TryLoadSvg(name) ?? Bitmap24;   // falls back to Bitmap24 if missing
                _svgCache[name] = bmp;
                return bmp;
            }
        }

        private static Bitmap TryLoadSvg(string name)
        {
            try
            {
                var asm = typeof(RalvoNixGhIcon).Assembly;
                // A missing resource returns null, and any read or render error is swallowed to
                // null; either way For substitutes Bitmap24.
                using var stream = asm.GetManifestResourceStream($"RalvoNix.icons.{name}.svg");
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                return Rhino.UI.DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
            }
            catch { return null; }
        }

        private static Bitmap Load()
        {
            var envPath = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            // A set, trimmed environment path takes precedence; if it is unset or fails to load,
            // the fixed path is tried next.
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                var fromEnv = TryLoadFile(envPath.Trim());
                if (fromEnv != null) return fromEnv;
            }

            var fromDisk = TryLoadFile(DefaultIconPath);
            if (fromDisk != null) return fromDisk;

            return TryLoadEmbedded();
        }

        private static Bitmap TryLoadFile(string path)
        {
            // A missing or unreadable file returns null so Load moves on to the next source; the
            // loaded original is disposed once scaled.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                using var original = new Bitmap(path);
                return ScaleTo24(original);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            foreach (var resource in asm.GetManifestResourceNames())
            {
                // Accepts the exact resource name or any name ending in favicon.png, and uses the
                // first match in manifest order.
                if (!resource.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase) &&
                    !resource.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var stream = asm.GetManifestResourceStream(resource);
                using var original = new Bitmap(stream);
                return ScaleTo24(original);
            }
            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            // Premultiplied ARGB over a transparent clear keeps the source's alpha; the image is
            // stretched to 24×24 without keeping its aspect ratio.
            var bmp = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(src, 0, 0, Size, Size);
            return bmp;
        }

        private static Bitmap FallbackBitmap()
        {
            var bmp = new Bitmap(Size, Size);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(145, 173, 211));
            g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2, 4);
            return bmp;
        }
    }
}
