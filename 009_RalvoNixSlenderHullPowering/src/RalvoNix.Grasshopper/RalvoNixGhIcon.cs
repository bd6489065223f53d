/*
 * Supplies one 24x24 toolbar bitmap, built on the first read of Bitmap24 and then reused. Load
 * tries the path in the environment variable, then the fixed default path, then an embedded
 * resource, and stops at the first that gives an image. The file and embedded sources are redrawn
 * through ScaleTo24. If none gives an image, a plain coloured tile with drawn text is used
 * instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace RalvoNix.Gh
{
    /// <summary>
    /// Loads the 24x24 RalvoNix cap icon. Source: <see cref="DefaultIconPath"/>
    /// (favicon.png from the app sync folder). Override with RALVONIX_GH_ICON.
    /// </summary>
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;

        /// <summary>Canonical source path for Grasshopper component toolbar icons.</summary>
        public const string DefaultIconPath =
            @"C:\Users\designer\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        private static Bitmap _cached;

        public static Bitmap Bitmap24
        {
            get
            {
                // Once set, _cached is never cleared, so later changes to the variable or to the
                // files have no effect in this process.
                if (_cached != null)
                    return _cached;

                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        private static Bitmap Load()
        {
            string envPath = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            // A blank or whitespace-only value is ignored, and the value is trimmed so surrounding
            // spaces don't make File.Exists fail.
            if (!string.IsNullOrWhiteSpace(envPath))
            {
                var bmp = TryLoadFile(envPath.Trim());
                if (bmp != null)
                    return bmp;
            }

            // An unreadable override file falls through to here instead of aborting.
            var default_ = TryLoadFile(DefaultIconPath);
            if (default_ != null)
                return default_;

            return TryLoadEmbedded();
        }

        private static Bitmap TryLoadFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            // Any decode error returns null so Load moves on to the next source.
            try
            {
                // The decoded source is disposed after scaling, and only the new 24x24 copy is
                // kept.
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
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            foreach (var name in names)
            {
                // Manifest names carry a namespace prefix, hence the suffix match; the first
                // matching resource wins.
                if (name.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(name))
                    using (var raw = new Bitmap(stream))
                        return ScaleTo24(raw);
                }
            }

            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            var dest = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dest))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // The image is stretched to fill the square regardless of aspect ratio, so a 48x32
                // source is squeezed horizontally.
                g.DrawImage(src, 0, 0, Size, Size);
            }

            return dest;
        }

        private static Bitmap FallbackBitmap()
        {
            var dest = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(dest))
            {
                g.Clear(Color.FromArgb(145, 173, 211));
                g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2, 4);
            }

            return dest;
        }
    }
}
