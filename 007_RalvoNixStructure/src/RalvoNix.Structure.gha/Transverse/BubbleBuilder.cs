/*
 * Builds ring-and-text bubbles that label transverse curves. BuildAll keeps the valid curves and
 * sorts them by station, which is the X coordinate at half their length. It numbers them from 1
 * and calls Build for each one. Build centres a horizontal circle, three text heights across, one
 * radius beyond the curve's upper end along its horizontal exit direction. The label text uses a
 * dimension style that EnsureAnnoStyle finds or creates in the active document and sizes through
 * its dimension scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace RalvoNix.Structure
{
    /// <summary>
    /// One bubble: the label, its circle, its text (null when no style or label was available) and
    /// the station of the labelled curve.
    /// </summary>
    public sealed class TransverseBubble
    {
        public string Label { get; set; }
        public Curve Ring { get; set; }
        public TextEntity Text { get; set; }
        public double StationMm { get; set; }
    }

    public static class TransverseAnnotation
    {
        public const string AnnotationLayer = "M-anno";
        /// <summary>
        /// The ring diameter is this many text sizes, and the default model text size together with
        /// the paper height gives a dimension scale of 100 / 2.5 = 40.
        /// </summary>
        public const double DiameterInTextHeights = 3.0;
        public const double DefaultTextSizeMm = 100.0;
        public const double PaperTextMm = 2.5;
        public const string AnnoStyleName = "YS-Anno";

        public static string LabelPrefix(TransverseType type)
        {
            switch (type)
            {
                case TransverseType.WT: return "bw";
                case TransverseType.BH: return "bh";
                case TransverseType.FR: return "fr";
                case TransverseType.FL: return "fl";
                default: return "fr";
            }
        }

        /// <summary>
        /// Ordinals below 1 are treated as 1. Ordinals under 100 are padded to two digits and
        /// larger ones are left unpadded: (BH, 7) gives "bh07" and (FR, 123) gives "fr123".
        /// </summary>
        public static string Label(TransverseType type, int ordinal)
        {
            if (ordinal < 1) ordinal = 1;
            string num = ordinal < 100
                ? ordinal.ToString("D2", CultureInfo.InvariantCulture)
                : ordinal.ToString(CultureInfo.InvariantCulture);
            return LabelPrefix(type) + num;
        }

        /// <summary>
        /// Null or invalid curves report station 0.
        /// </summary>
        public static double StationOf(Curve curve)
        {
            if (curve == null || !curve.IsValid) return 0.0;
            return curve.PointAtNormalizedLength(0.5).X;
        }

        public static TransverseBubble Build(Curve curve, TransverseType type, string label, double textSizeMm, DimensionStyle style)
        {
            if (curve == null || !curve.IsValid) return null;
            double size = textSizeMm > 0.0 ? textSizeMm : DefaultTextSizeMm;
            // For example, a text size of 100 gives a ring of diameter 300 and radius 150. Its
            // centre sits 150 from the top end, so the ring passes through that end point.
            double radius = size * DiameterInTextHeights * 0.5;

            Point3d topEnd = TopEnd(curve);
            Vector3d dir = ExitDirection(curve);
            Point3d centre = topEnd + dir * radius;

            Plane ringPlane = new Plane(centre, Vector3d.ZAxis);
            Curve ring = new Circle(ringPlane, radius).ToNurbsCurve();
            if (ring == null || !ring.IsValid) return null;

            TextEntity text = BuildText(label, ringPlane, size, style);

            return new TransverseBubble
            {
                Label = label,
                Ring = ring,
                Text = text,
                StationMm = StationOf(curve)
            };
        }

        /// <summary>
        /// When both ends are at equal height, the end point is chosen.
        /// </summary>
        public static Point3d TopEnd(Curve curve)
        {
            Point3d s = curve.PointAtStart;
            Point3d e = curve.PointAtEnd;
            return e.Z >= s.Z ? e : s;
        }

        /// <summary>
        /// Uses the tangent at the upper end, pointing away from the curve (the start tangent is
        /// negated), flattened to XY. If that is vertical, the horizontal bottom-to-top chord is
        /// used. If both ends coincide in XY, it falls back to ±Y by the sign of the top end's Y,
        /// with 0 counting as +Y.
        /// </summary>
        public static Vector3d ExitDirection(Curve curve)
        {
            Point3d s = curve.PointAtStart;
            Point3d e = curve.PointAtEnd;
            bool endIsTop = e.Z >= s.Z;

            Vector3d tangent = endIsTop ? curve.TangentAtEnd : -curve.TangentAtStart;
            Vector3d dir = new Vector3d(tangent.X, tangent.Y, 0.0);
            if (!dir.Unitize())
            {
                Point3d top = endIsTop ? e : s;
                Point3d bottom = endIsTop ? s : e;
                dir = new Vector3d(top.X - bottom.X, top.Y - bottom.Y, 0.0);
                if (!dir.Unitize())
                {
                    double y = endIsTop ? e.Y : s.Y;
                    dir = new Vector3d(0.0, y < 0.0 ? -1.0 : 1.0, 0.0);
                }
            }
            return dir;
        }

        /// <summary>
        /// Style preference is the managed annotation style, then the passed style, then the
        /// document's current style. No style, an empty label or a failing TextEntity.Create gives
        /// null. Clearing overrides lets the text take its size and alignment from the style.
        /// </summary>
        private static TextEntity BuildText(string label, Plane plane, double textSizeMm, DimensionStyle style)
        {
            if (string.IsNullOrEmpty(label)) return null;
            RhinoDoc doc = RhinoDoc.ActiveDoc;

            double size = textSizeMm > 0.0 ? textSizeMm : DefaultTextSizeMm;
            DimensionStyle resolved = EnsureAnnoStyle(doc, size) ?? style;
            if (resolved == null && doc != null) resolved = doc.DimStyles.Current;
            if (resolved == null) return null;

            TextEntity te;
            try { te = TextEntity.Create(label, plane, resolved, false, 0.0, 0.0); }
            catch { return null; }
            if (te == null) return null;

            try { te.ClearPropertyOverrides(); } catch { }
            return te;
        }

        /// <summary>
        /// Enables annotation scaling in both spaces and fixes the text height at 2.5. The
        /// dimension scale is set to model size / 2.5, so 100 gives 40 and 250 gives 100. A failed
        /// Modify is ignored and the adjusted style object is still returned.
        /// </summary>
        public static DimensionStyle EnsureAnnoStyle(RhinoDoc doc, double modelMm)
        {
            if (doc == null) return null;
            if (modelMm <= 0.0) modelMm = DefaultTextSizeMm;

            try
            {
                doc.LayoutSpaceAnnotationScalingEnabled = true;
                doc.ModelSpaceAnnotationScalingEnabled = true;
            }
            catch { }

            DimensionStyle style = FindOrCreateEditableStyle(doc, AnnoStyleName);
            if (style == null) return null;

            style.TextHeight = PaperTextMm;
            style.DimensionScale = modelMm / PaperTextMm;
            try
            {
                style.TextHorizontalAlignment = TextHorizontalAlignment.Center;
                style.TextVerticalAlignment = TextVerticalAlignment.Middle;
            }
            catch { }

            try { doc.DimStyles.Modify(style, style.Id, true); }
            catch { /* modify failed — the style still carries the sizing */ }

            return style;
        }

        /// <summary>
        /// Tries "YS-Anno", then "YS-Anno1" up to "YS-Anno19", returning the first existing style
        /// that is not a reference style. At the first free name it adds a copy of the current
        /// style. If the add fails, that unadded copy is returned. It returns null when all 20
        /// names are reference styles or there is no current style.
        /// </summary>
        private static DimensionStyle FindOrCreateEditableStyle(RhinoDoc doc, string baseName)
        {
            for (int i = 0; i < 20; i++)
            {
                string candidate = i == 0 ? baseName : baseName + i;
                DimensionStyle existing = null;
                try { existing = doc.DimStyles.Find(candidate, false); }
                catch { /* not found */ }
                if (existing != null && !existing.IsReference) return existing;
                if (existing == null)
                {
                    DimensionStyle current = doc.DimStyles.Current;
                    if (current == null) return null;
                    DimensionStyle fresh = current.Duplicate();
                    fresh.Name = candidate;
                    int idx = -1;
                    try { idx = doc.DimStyles.Add(fresh, false); }
                    catch { /* add refused — use the unindexed copy */ }
                    return idx >= 0 ? doc.DimStyles[idx] : fresh;
                }
            }
            return null;
        }

        public static List<TransverseBubble> BuildAll(IList<Curve> curves, TransverseType type, double textSizeMm, DimensionStyle style)
        {
            var result = new List<TransverseBubble>();
            if (curves == null || curves.Count == 0) return result;

            var ordered = new List<Curve>();
            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] != null && curves[i].IsValid)
                    ordered.Add(curves[i]);
            }
            // Labels follow this sort, so numbers rise with X. A bubble that Build rejects still
            // uses up its ordinal, which leaves a gap in the numbering.
            ordered.Sort((a, b) => StationOf(a).CompareTo(StationOf(b)));

            for (int i = 0; i < ordered.Count; i++)
            {
                TransverseBubble b = Build(ordered[i], type, Label(type, i + 1), textSizeMm, style);
                if (b != null)
                    result.Add(b);
            }
            return result;
        }
    }
}
