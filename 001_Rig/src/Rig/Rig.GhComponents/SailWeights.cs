/*
 * Turns sails and battens into weight rows and JSON text. ClothRow weighs cloth from area and
 * areal density, and BattenRow weighs a solid from its volume. JsSummary folds all rows into one
 * total with a weight-weighted centre of gravity. JdRow and JsSummary both write through RowJson,
 * so every row has the same fields and units.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino.Geometry;
using RalvoNix.Common.Weights;
using RalvoNix.Engineering;

namespace RalvoNix.Rig
{
    /// <summary>
    /// One weight row - a sail or a batten - with its centroid, in the Jd/Js grammar.
    /// </summary>
    public sealed class SailWeightRow
    {
        public string Item { get; set; }
        public string Model { get; set; }
        public double WeightKg { get; set; }
        public double LengthMm { get; set; }
        public double AreaMm2 { get; set; }
        public Point3d CoG { get; set; }
    }

    /// <summary>
    /// Weighing the sails (cloth area times areal density times the finishing factor) and the
    /// battens (solid volume times density).
    /// </summary>
    public static class SailWeights
    {
        // Seam-included finishing factor applied to the cloth weight.
        public const double FinishingFactor = 1.7;

        /// <summary>
        /// A sail's cloth row.
        /// </summary>
        public static SailWeightRow ClothRow(string item, double areaMm2, Point3d coe,
                                             SailMaterial mat, IList<string> messages)
        {
            // With no material the row still carries the area and centre, so the sail stays listed
            // in Jd at zero weight and adds nothing to the weighted CoG.
            if (mat == null)
            {
                if (messages != null) messages.Add(item + " has no material wired - it weighs 0.");
                return new SailWeightRow { Item = item, Model = "no material", WeightKg = 0.0,
                                           AreaMm2 = areaMm2, CoG = coe };
            }
            // Area in mm² divided by 1e6 gives m². For example, 2.0e7 mm² at 0.3 kg/m² gives 20 ×
            // 0.3 × 1.7 = 10.2 kg.
            double kg = areaMm2 / 1.0e6 * mat.DaKgM2 * FinishingFactor;
            return new SailWeightRow
            {
                Item = item, Model = mat.Name, WeightKg = kg,
                AreaMm2 = areaMm2, CoG = coe
            };
        }

        /// <summary>The batten solids, weighed by volume.</summary>
        public static SailWeightRow BattenRow(string item, Brep solid, double lengthMm,
                                              RigMaterial mat, IList<string> messages)
        {
            // The bounding-box centre is the fallback centroid, or the origin when there is no
            // solid. Below, it is replaced only by the centroid of a positive computed volume.
            Point3d cog = solid != null ? solid.GetBoundingBox(true).Center : Point3d.Origin;
            if (mat == null)
            {
                if (messages != null) messages.Add(item + " has no batten material wired - it weighs 0.");
                return new SailWeightRow { Item = item, Model = "no material", WeightKg = 0.0,
                                           LengthMm = lengthMm, CoG = cog };
            }
            double volMm3 = 0.0;
            // Open or missing breps keep zero volume, so they weigh 0 kg even with a real
            // material.
            if (solid != null && solid.IsSolid)
            {
                VolumeMassProperties vmp = VolumeMassProperties.Compute(solid);
                if (vmp != null && vmp.Volume > 0.0) { volMm3 = vmp.Volume; cog = vmp.Centroid; }
            }
            // mm³ divided by 1e9 gives m³. For example, a 1000 × 20 × 50 mm rod is 1.0e6 mm³ =
            // 0.001 m³, which at 1800 kg/m³ is 1.8 kg.
            double kg = volMm3 / 1.0e9 * mat.DensityKgM3;
            return new SailWeightRow
            {
                Item = item, Model = mat.Name, WeightKg = kg, LengthMm = lengthMm, CoG = cog
            };
        }

        /// <summary>One Jd row.</summary>
        public static string JdRow(SailWeightRow r)
        {
            return RowJson(r.Item, r.WeightKg, r.CoG, r.Model, r.LengthMm, r.AreaMm2);
        }

        /// <summary>Js: one "Sails" row totalling the rows; the combined CoG also goes back to
        /// the caller.</summary>
        public static string JsSummary(IList<SailWeightRow> rows, out double totalKg, out Point3d cog)
        {
            totalKg = 0.0;
            // Only batten rows add to the summed length, since ClothRow never sets LengthMm.
            double mx = 0, my = 0, mz = 0, lenMm = 0.0;
            foreach (SailWeightRow r in rows)
            {
                totalKg += r.WeightKg;
                lenMm += r.LengthMm;
                mx += r.CoG.X * r.WeightKg;
                my += r.CoG.Y * r.WeightKg;
                mz += r.CoG.Z * r.WeightKg;
            }
            // This is the weight-weighted mean position. When the total is zero (no rows, or only
            // unweighted ones), the origin is used instead of dividing by zero.
            cog = totalKg > 0.0
                ? new Point3d(mx / totalKg, my / totalKg, mz / totalKg)
                : Point3d.Origin;
            // The summary reports zero area, only the total weight, combined CoG and summed
            // length.
            return RowJson("Sails", totalKg, cog, "N/A", lenMm, 0.0);
        }

        // One Jd/Js row. Model carries the material.
        internal static string RowJson(string item, double kg, Point3d cog, string model,
                                      double lengthMm, double areaMm2)
        {
            // The JSON object is built by hand. Numbers use the invariant culture, so the decimal
            // mark is a point whatever the locale.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": ").Append(MiniJson.Quote(item)).Append(",\n");
            sb.Append("  \"Weight\": ").Append(kg.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"CoG\": ").Append(LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": ").Append(MiniJson.Quote(model)).Append(",\n");
            // Length goes out in metres to three places and area in m² to six; for example, 2.0e7
            // mm² prints as 20.000000.
            sb.Append("  \"Length\": ").Append((lengthMm / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"Area\": ").Append((areaMm2 / 1.0e6).ToString("0.000000", CultureInfo.InvariantCulture)).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }
    }
}
