/*
 * Supplies a 24×24 icon bitmap and caches it in a static field. On the first read of Bitmap24,
 * sources are tried in order: a file named by the RALVONIX_GH_ICON environment variable, a fixed
 * file path, and then an embedded manifest resource. Each loaded image is redrawn at 24×24. If no
 * source yields an image, a filled square with text is drawn and cached instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace RalvoNix.Gh
{
    /// <summary>24×24 RalvoNix favicon — bundled PNG (embedded resource)</summary>
    public static class RalvoNixGhIcon
    {
        // Icon file used during development:
        public const string DefaultIconPath =
            @"C:\Users\devuser\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        private const int Size = 24;
        private static Bitmap? _cached;

        /// <summary>
        /// Load runs only while _cached is null, and FallbackBitmap never returns null, so later
        /// reads reuse the first result.
        /// </summary>
        public static Bitmap Bitmap24 =>
            _cached ??= Load() ?? FallbackBitmap();

        private static Bitmap? Load()
        {
            var envPath = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            // A blank variable is skipped, and a path that fails to load falls through to the next
            // source.
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                var bmp = TryLoadFile(envPath.Trim());
                if (bmp != null) return bmp;
            }

            var web = TryLoadFile(DefaultIconPath);
            if (web != null) return web;

            return TryLoadEmbedded();
        }

        private static Bitmap? TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            // Any decoding failure returns null, so Load can try the next source.
            try
            {
                using var src = new Bitmap(path);
                return ScaleTo24(src);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap? TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                // The first resource whose name ends in favicon.png is used, ignoring case; the
                // suffix test also covers the exact name.
                if (name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = asm.GetManifestResourceStream(name)!;
                    using var src = new Bitmap(stream);
                    return ScaleTo24(src);
                }
            }

            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            // The ARGB canvas is cleared to transparent so source alpha is kept, and images of any
            // aspect ratio are stretched to fill it.
            var bmp = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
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
