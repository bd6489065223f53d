using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    /// <summary>One weight row - a spar, spreader, hardware panel or wire - with its centroid, in the Jd/Js grammar.</summary>
    public sealed class RigWeightRow
    {
        public string Item { get; set; }
        public string Model { get; set; }
        public double WeightKg { get; set; }
        public double LengthMm { get; set; }
        public double AreaMm2 { get; set; }
        public Point3d CoG { get; set; }
    }

    /// <summary>
    /// Weighing the rig: each solid's volume times its material's density (mast material for the
    /// mast and headstay foil, boom, spreader for spreaders and their hardware, wire for the rest).
    /// </summary>
    public static class RigWeights
    {
        /// <summary>
        /// A solid whose material is null still gets a row, with weight 0. Its name is collected
        /// for one summary message.
        /// </summary>
        public static List<RigWeightRow> Rows(List<RigSolid> solids, RigSections sections, RigMaterial mast, RigMaterial boom,
                                              RigMaterial spreader, RigMaterial wire, List<string> messages)
        {
            List<RigWeightRow> rows = new List<RigWeightRow>();
            List<string> noMaterial = new List<string>();
            foreach (RigSolid s in solids)
            {
                string group = s.Member.Group;
                RigMaterial mat = group == MemberGroup.Mast || group == MemberGroup.Headstay ? mast
                    : group == MemberGroup.Boom ? boom : group == MemberGroup.Spreaders ? spreader : wire;
                // Hardware gets no length, so it adds nothing to the length total and gets area 0.
                double length = s.IsHardware ? 0.0 : s.Member.LengthMm;
                VolumeMassProperties vmp = VolumeMassProperties.Compute(s.Geometry);
                if (vmp == null) messages.Add(s.Name + " is not a closed solid - it weighs 0.");
                if (mat == null) noMaterial.Add(s.Name);
                double volMm3 = vmp != null ? vmp.Volume : 0.0;
                rows.Add(new RigWeightRow
                {
                    Item = s.Name,
                    Model = mat != null ? mat.Name : "no material",
                    WeightKg = mat != null ? volMm3 / 1.0e9 * mat.DensityKgM3 : 0.0,
                    LengthMm = length,
                    AreaMm2 = length > 0.0 ? volMm3 / length : 0.0,
                    CoG = vmp != null ? vmp.Centroid : s.Geometry.GetBoundingBox(true).Center
                });
            }
            if (noMaterial.Count > 0)
                messages.Add("No material wired for " + string.Join(", ", noMaterial) + " - they weigh 0.");
            return rows;
        }

        /// <summary>One Jd row.</summary>
        public static string JdRow(RigWeightRow r)
        {
            return SailWeights.RowJson(r.Item, r.WeightKg, r.CoG, r.Model, r.LengthMm, r.AreaMm2);
        }

        /// <summary>Js: one "Spars & Rigging" row totalling the rows; the combined CoG also goes back to the caller.</summary>
        public static string JsSummary(List<RigWeightRow> rows, out double totalKg, out Point3d cog)
        {
            // Weight-weighted mean of the row CoGs. A zero total puts the CoG at the origin and
            // avoids dividing by 0.
            totalKg = 0.0;
            double mx = 0, my = 0, mz = 0, lenMm = 0.0;
            foreach (RigWeightRow r in rows)
            {
                totalKg += r.WeightKg;
                lenMm += r.LengthMm;
                mx += r.CoG.X * r.WeightKg;
                my += r.CoG.Y * r.WeightKg;
                mz += r.CoG.Z * r.WeightKg;
            }
            cog = totalKg > 0.0 ? new Point3d(mx / totalKg, my / totalKg, mz / totalKg) : Point3d.Origin;
            return SailWeights.RowJson("Spars & Rigging", totalKg, cog, "N/A", lenMm, 0.0);
        }
    }
}
