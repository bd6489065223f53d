/*
 * Supplies 24×24 toolbar bitmaps for Grasshopper components. For looks up a per-name SVG embedded
 * in the assembly and renders it through Rhino's DrawingUtilities. If that fails, it falls back to
 * Bitmap24, which is built once from an environment-variable path, then a fixed disk path, then an
 * embedded favicon, and finally a drawn placeholder. Both results are cached in static fields, so
 * every caller gets a shared Bitmap instance that must not be disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using Rhino.UI;

namespace RalvoNix.Gh
{
    /// <summary>
    /// 24×24 toolbar icons for RalvoNix Grasshopper components.
    ///
    /// Per-component SVG flow:
    /// 1. Embed your vector art as the resource RalvoNix.icons.{name}.svg e.g. RalvoNix.icons.Libre.svg
    /// 2. Set the component's Icon property to For("Libre").
    ///
    /// Fallback flow when no SVG exists:
    /// RALVONIX_GH_ICON env var → DefaultIconPath → embedded favicon.png → drawn YS.
    /// </summary>
    public static class RalvoNixGhIcon
    {
        private const int Size = 24;

        /// <summary>Fallback PNG on disk (/public/assets/icons/favicon.png); env var overrides.</summary>
        public const string DefaultIconPath = @"C:\Users\jdoe\Dropbox\Projects\Software\Website\public\assets\icons\favicon.png";

        /// <summary>
        /// Set on the first read of Bitmap24 and returned unchanged afterwards, so later changes to
        /// the environment variable or files have no effect.
        /// </summary>
        private static Bitmap _cached;
        /// <summary>
        /// Keys ignore case, so "Libre" and "libre" share one entry, and whichever casing is
        /// requested first decides what gets cached.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _svgCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Favicon fallback (env / default path / embedded favicon / drawn YS).</summary>
        public static Bitmap Bitmap24
        {
            get
            {
                if (_cached != null) return _cached;
                _cached = Load() ?? FallbackBitmap();
                return _cached;
            }
        }

        /// <summary>
        /// Icon for a Grasshopper component: SVG embedded as RalvoNix.icons.{name}.svg
        /// (portable across PCs), else <see cref="Bitmap24"/>.
        /// Visual Studio: add the svg and set CSProj EmbeddedResource.
        /// </summary>
        public static Bitmap For(string name)
        {
            // Guards the dictionary against concurrent component loads, and it also serialises the
            // first Bitmap24 build when that build happens here.
            lock (_svgCache)
            {
                Bitmap cached;
                if (_svgCache.TryGetValue(name, out cached))
                    return cached;

                // Failures are cached as the favicon fallback too, so a missing SVG is searched
                // for only once per name.
                var bmp = TryLoadSvg(name) ?? Bitmap24;
                _svgCache[name] = bmp;
                return bmp;
            }
        }

        private static Bitmap TryLoadSvg(string name)
        {
            try
            {
                var asm = typeof(RalvoNixGhIcon).Assembly;
                // For example, name "Libre" becomes "RalvoNix.icons.Libre.svg", and this must
                // match the manifest name exactly.
                var resName = "RalvoNix.icons." + name + ".svg";
                using (var stream = asm.GetManifestResourceStream(resName))
                {
                    if (stream == null)
                        return null;

                    using (var reader = new StreamReader(stream))
                        return DrawingUtilities.BitmapFromSvg(reader.ReadToEnd(), Size, Size);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sources are tried in priority order and the first one that loads wins; null means the
        /// drawn placeholder is used.
        /// </summary>
        private static Bitmap Load()
        {
            var env = Environment.GetEnvironmentVariable("RALVONIX_GH_ICON");
            if (!string.IsNullOrWhiteSpace(env))
            {
                var fromEnv = TryLoadFile(env.Trim());
                if (fromEnv != null) return fromEnv;
            }

            var fromDefault = TryLoadFile(DefaultIconPath);
            if (fromDefault != null) return fromDefault;

            return TryLoadEmbedded();
        }

        private static Bitmap TryLoadFile(string path)
        {
            // A missing or blank path returns null without touching the disk, and decode errors
            // are caught below.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                // Scaling copies the pixels into a new bitmap, so disposing the source releases
                // the file.
                using (var src = new Bitmap(path))
                    return ScaleTo24(src);
            }
            catch
            {
                return null;
            }
        }

        private static Bitmap TryLoadEmbedded()
        {
            var asm = typeof(RalvoNixGhIcon).Assembly;
            // The first resource name ending in favicon.png, in enumeration order, is used.
            foreach (var n in asm.GetManifestResourceNames())
            {
                if (n.EndsWith("favicon.png", StringComparison.OrdinalIgnoreCase) ||
                    n.Equals("RalvoNix.favicon.png", StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(n))
                    using (var src = new Bitmap(stream))
                        return ScaleTo24(src);
                }
            }
            return null;
        }

        private static Bitmap ScaleTo24(Bitmap src)
        {
            // DrawImage stretches to 24×24 without keeping aspect ratio, so a 64×32 source is
            // squashed horizontally. The transparent ARGB canvas preserves the source's alpha.
            var dest = new Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(dest))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(src, 0, 0, Size, Size);
            }
            return dest;
        }

        private static Bitmap FallbackBitmap()
        {
            // Needs no files or resources, so Bitmap24 always ends up with a bitmap.
            var bmp = new Bitmap(Size, Size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(145, 173, 211));
                g.DrawString("YS", SystemFonts.DefaultFont, Brushes.White, 2f, 4f);
            }
            return bmp;
        }
    }
}
