/*
 * Turns a built member and its config into take-off rows and formats them as JSON. RowsFor picks
 * the laminate or metal path from config.IsLaminate. Each Add method checks its own inputs and
 * warns or returns quietly when one is missing. Otherwise it appends one row with a weight, a run
 * length, a section or band area and a centre of gravity taken from the geometry. BuildJdRowJson
 * renders one row and BuildJsSummaryJson folds many rows into a single weight-weighted total, both
 * through the same RowJson layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Weights;

namespace RalvoNix.Structure
{
    /// <summary>One Weight Take-off row for a transverse component.</summary>
    public sealed class TransverseWeightRow
    {
        /// <summary>
        /// Item and Model are free text, escaped by JsonString when written; Item names the part
        /// and Model its section or laminate.
        /// </summary>
        public string Item { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// WeightKg is in kilograms, LengthMm and AreaMm2 in millimetres and square millimetres;
        /// RowJson converts the last two to metres and square metres.
        /// </summary>
        public double WeightKg { get; set; }
        public double LengthMm { get; set; }
        public double AreaMm2 { get; set; }
        /// <summary>
        /// CoG is a model-space point that RowJson writes as millimetres; it is Point3d.Origin when
        /// no centre could be found.
        /// </summary>
        public Point3d CoG { get; set; }
    }

    /// <summary>
    /// Weights and centres of gravity for a built member's flange and stiffeners (metal)
    /// or its flange and bond laminate (FRP).
    ///
    /// <para>
    /// Metal: weight = section area x run length x the material's density.
    /// </para>
    /// <para>
    /// FRP: the flange band's area is the inner edge length x the member thickness, the
    /// bond's the outer edge length x the bond width x 2 (both sides); each weighs its
    /// area x the laminate row's DA, centred on the member's plate.
    /// </para>
    /// </summary>
    public static class TransverseWeights
    {
        /// <summary>
        /// Rows for a member. Empty when the member carries none.
        /// </summary>
        public static List<TransverseWeightRow> RowsFor(TransverseMember member,
            TransverseConfig config, IList<string> messages)
        {
            // The list is created first, so null input yields an empty list rather than null.
            var rows = new List<TransverseWeightRow>();
            if (member == null || config == null)
            {
                return rows;
            }
            // IsLaminate alone chooses the path: a laminate config never gets metal flange or
            // stiffener rows, and a metal config never gets FRP flange or bond rows.
            if (config.IsLaminate)
            {
                AddFrpFlange(rows, member, config, messages);
                AddFrpBond(rows, member, config, messages);
            }
            else
            {
                AddMetalFlange(rows, member, config, messages);
                AddStiffeners(rows, member, config, messages);
            }
            return rows;
        }

        private static void AddMetalFlange(List<TransverseWeightRow> rows, TransverseMember member,
            TransverseConfig config, IList<string> messages)
        {
            // Members without a valid flange body add nothing and raise no warning.
            if (member.Flange == null || !member.Flange.IsValid)
            {
                return;
            }
            // The section is bf x tf from the config, e.g. 50 mm x 6 mm gives 300 mm2; a zero
            // flange width makes it 0 and stops the row with a warning.
            double csa = config.FlangeCsaMm2;
            if (csa <= 0.0)
            {
                Warn(messages, member.Name + ": the flange has no section (Flange W x Flange T); no weight row written.");
                return;
            }
            if (config.DensityKgM3 <= 0.0)
            {
                Warn(messages, member.Name + ": no material density; the flange weighs 0.");
                return;
            }
            // The run comes from the flange geometry, so the row is priced by the area the flange
            // body actually has rather than by the full inner edge.
            double run = FlangeRunMm(member, config);
            if (run <= 0.0)
            {
                return;
            }
            rows.Add(new TransverseWeightRow
            {
                Item = SurfacePanelNaming.FlangeName(member.Name),
                Model = FormatBarModel(config.FlangeWidthMm, config.FlangeThicknessMm),
                WeightKg = StringerSurfaceBuilder.ResolveWeightKg(csa, run, config.DensityKgM3),
                LengthMm = run,
                AreaMm2 = csa,
                CoG = CentreOf(member.Flange)
            });
        }

        /// <summary>
        /// The run of a flange: its body area over the flange width, else the inner
        /// edge length.
        /// </summary>
        private static double FlangeRunMm(TransverseMember member, TransverseConfig config)
        {
            // Dividing the flange body's area by its width recovers its length: 150000 mm2 over a
            // 50 mm width gives a 3000 mm run. Without a width or a positive area, the inner edge
            // length is used instead.
            double bf = config.FlangeWidthMm;
            if (bf <= 0.0)
            {
                return member.InnerEdgeLengthMm;
            }
            double flangeLength = TransverseBuilder.AreaOf(member.Flange) / bf;
            return flangeLength > 0.0 ? flangeLength : member.InnerEdgeLengthMm;
        }

        private static void AddStiffeners(List<TransverseWeightRow> rows, TransverseMember member,
            TransverseConfig config, IList<string> messages)
        {
            // Only members whose builder produced stiffener bodies reach the pricing below.
            if (member.Stiffeners == null || member.Stiffeners.Count == 0)
            {
                return;
            }
            double csa = ResolveStiffenerCsa(config);
            if (csa <= 0.0)
            {
                Warn(messages, member.Name + ": the bulkhead stiffener has no section area; no weight rows written.");
                return;
            }
            if (config.DensityKgM3 <= 0.0)
            {
                Warn(messages, member.Name + ": no material density; the stiffeners weigh 0.");
                return;
            }
            // The index i goes into each stiffener's name even when a bar is skipped, so names
            // keep their position in the member's list and may leave gaps.
            for (int i = 0; i < member.Stiffeners.Count; i++)
            {
                Brep bar = member.Stiffeners[i];
                if (bar == null || !bar.IsValid)
                {
                    continue;
                }
                // A bar with no positive run is skipped silently, which happens for every bar when
                // the config has no stiffener spec or a zero height.
                double height = StiffenerRunMm(bar, config);
                if (height <= 0.0)
                {
                    continue;
                }
                rows.Add(new TransverseWeightRow
                {
                    Item = SurfacePanelNaming.StiffenerName(member.Name, i),
                    Model = FormatSpecModel(config.BulkheadStiffener),
                    WeightKg = StringerSurfaceBuilder.ResolveWeightKg(csa, height, config.DensityKgM3),
                    LengthMm = height,
                    AreaMm2 = csa,
                    CoG = CentreOf(bar)
                });
            }
        }

        /// <summary>
        /// The section area a bulkhead's stiffener row is priced by: the supplied area
        /// where there is one, else <see cref="StringerSurfaceBuilder.ResolveCsaMm2"/>.
        /// </summary>
        public static double ResolveStiffenerCsa(TransverseConfig config)
        {
            if (config == null)
            {
                return 0.0;
            }
            // The area supplied with the stiffener row wins; only when it is 0 or less is one
            // derived from the spec, which is passed on as it is and may be null.
            if (config.StiffenerCsaMm2 > 0.0)
            {
                return config.StiffenerCsaMm2;
            }
            return StringerSurfaceBuilder.ResolveCsaMm2(config.BulkheadStiffener, 0.0);
        }

        /// <summary>
        /// The run of a stiffener bar: its area over the stiffener height.
        /// </summary>
        private static double StiffenerRunMm(Brep bar, TransverseConfig config)
        {
            // Run = bar area / stiffener height, e.g. 120000 mm2 over an 80 mm height is 1500 mm;
            // the bar body is treated as a strip as wide as the section is high.
            double height = config.BulkheadStiffener != null ? config.BulkheadStiffener.Height : 0.0;
            if (height <= 0.0)
            {
                return 0.0;
            }
            double area = TransverseBuilder.AreaOf(bar);
            return area > 0.0 ? area / height : 0.0;
        }

        private static void AddFrpFlange(List<TransverseWeightRow> rows, TransverseMember member,
            TransverseConfig config, IList<string> messages)
        {
            // A member with no inner edge length has no flange band and is skipped without a
            // warning.
            if (member.InnerEdgeLengthMm <= 0.0)
            {
                return;
            }
            if (config.FlangeDaKgM2 <= 0.0)
            {
                Warn(messages, member.Name + ": no Flange laminate row supplied; the edge laminate is not weighed.");
                return;
            }
            // ThicknessFor uses the member's laminate thickness when one was read and otherwise
            // falls back to the frame, floor or bulkhead thickness, so a member without its own
            // laminate row can still get a band width.
            double thickness = config.ThicknessFor(member.Type);
            if (thickness <= 0.0)
            {
                Warn(messages, member.Name + ": no laminate thickness, so the flange band has no width; not weighed.");
                return;
            }
            // Band area = inner edge x thickness, then mm2 to m2 times DA: 4000 mm x 10 mm = 40000
            // mm2 = 0.04 m2, which at 1.5 kg/m2 is 0.06 kg.
            double areaMm2 = member.InnerEdgeLengthMm * thickness;
            rows.Add(new TransverseWeightRow
            {
                Item = SurfacePanelNaming.FlangeName(member.Name),
                Model = "Flange laminate " + Fmt(config.FlangeDaKgM2) + " kg/m2",
                WeightKg = (areaMm2 / (1e6)) * config.FlangeDaKgM2,
                LengthMm = member.InnerEdgeLengthMm,
                AreaMm2 = areaMm2,
                CoG = CentreOf(member.Plate)
            });
        }

        private static void AddFrpBond(List<TransverseWeightRow> rows, TransverseMember member,
            TransverseConfig config, IList<string> messages)
        {
            if (member.OuterEdgeLengthMm <= 0.0)
            {
                return;
            }
            if (config.BondDaKgM2 <= 0.0)
            {
                Warn(messages, member.Name + ": no Bond laminate row supplied; the bonding is not weighed.");
                return;
            }
            // A non-positive width ends the row without a warning, unlike a missing DA.
            if (config.BondWidthMm <= 0.0)
            {
                return;
            }
            // Both sides of the bond strip.
            double areaMm2 = member.OuterEdgeLengthMm * config.BondWidthMm * 2.0;
            // Example: a 3000 mm outer edge with the default 200 mm width gives 1200000 mm2 = 1.2
            // m2, which at 2.0 kg/m2 is 2.4 kg; both FRP rows take the plate's centre as their
            // CoG.
            rows.Add(new TransverseWeightRow
            {
                Item = SurfacePanelNaming.BondName(member.Name),
                Model = "Bond laminate " + Fmt(config.BondDaKgM2) + " kg/m2, " + Fmt(config.BondWidthMm) + " mm both sides",
                WeightKg = (areaMm2 / (1e6)) * config.BondDaKgM2,
                LengthMm = member.OuterEdgeLengthMm,
                AreaMm2 = areaMm2,
                CoG = CentreOf(member.Plate)
            });
        }

        /// <summary>The take-off row JSON for one weight row.</summary>
        public static string BuildJdRowJson(TransverseWeightRow row)
        {
            // A null row gives an empty string rather than a JSON object.
            if (row == null)
            {
                return "";
            }
            return RowJson(row.Item, row.WeightKg, row.CoG, row.Model, row.LengthMm, row.AreaMm2);
        }

        /// <summary>
        /// One row summarising all transverse rows: total weight, total length, the weighted
        /// centre of gravity, and the first row's area. Empty when there are no rows.
        /// </summary>
        public static string BuildJsSummaryJson(IEnumerable<TransverseWeightRow> all, string item,
            IList<string> messages)
        {
            // Sums weight and length over the non-null rows and builds weight moments for a
            // combined centre of gravity.
            double totalKg = 0.0, totalMm = 0.0, area1 = 0.0;
            double momX = 0.0, momY = 0.0, momZ = 0.0;
            int n = 0;
            if (all != null)
            {
                foreach (TransverseWeightRow row in all)
                {
                    if (row == null) continue;
                    n++;
                    totalKg += row.WeightKg;
                    totalMm += row.LengthMm;
                    // The summary's area is that of the first non-null row only, not a sum.
                    if (n == 1) area1 = row.AreaMm2;       // area of the first row
                    // Rows with no weight or an invalid CoG still count toward length and the row
                    // count but add no moment.
                    if (row.CoG.IsValid && row.WeightKg > 0.0)
                    {
                        momX += row.CoG.X * row.WeightKg;
                        momY += row.CoG.Y * row.WeightKg;
                        momZ += row.CoG.Z * row.WeightKg;
                    }
                }
            }
            if (n == 0)
            {
                return "";
            }
            // CoG = moment / total weight: 2 kg at x=0 and 6 kg at x=1000 give x = 6000 / 8 = 750.
            Point3d cog = totalKg > 0.0 ? new Point3d(momX / totalKg, momY / totalKg, momZ / totalKg) : Point3d.Origin;
            if (totalKg <= 0.0)
            {
                // The summary row is still written at 0 weight.
                Warn(messages, "Transverse rows weigh 0 - check the material density and the Flange and Bond laminate rows.");
            }
            // A blank item name becomes 'Transverse'; the model text is fixed.
            return RowJson(string.IsNullOrWhiteSpace(item) ? "Transverse" : item, totalKg, cog,
                "Transverse structure", totalMm, area1);
        }

        private static string RowJson(string item, double weightKg, Point3d cog,
            string model, double lengthMm, double areaMm2)
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": ").Append(JsonString(item)).Append(",\n");
            // Weight is printed with two decimals, length in metres with three and area in square
            // metres with six, all in the invariant culture: 1500 mm prints 1.500 and 40000 mm2
            // prints 0.040000.
            sb.Append("  \"Weight\": ").Append(weightKg.ToString("0.00", CultureInfo.InvariantCulture)).Append(",\n");
            // The CoG point is handed to LedgerCog.FromMillimetres as it is, so its coordinates
            // must already be in millimetres.
            sb.Append("  \"CoG\": ").Append(LedgerCog.FromMillimetres(cog)).Append(",\n");
            sb.Append("  \"Model\": ").Append(JsonString(model)).Append(",\n");
            sb.Append("  \"Length\": ").Append((lengthMm / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"Area\": ").Append((areaMm2 / 1e6).ToString("0.000000", CultureInfo.InvariantCulture)).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Area centroid of a brep, else its box centre, else the origin.
        /// </summary>
        private static Point3d CentreOf(Brep brep)
        {
            if (brep == null || !brep.IsValid)
            {
                return Point3d.Origin;
            }
            // The area centroid is tried first; when the computation returns null or an invalid
            // point, the centre of the accurate bounding box is used.
            AreaMassProperties mass = AreaMassProperties.Compute(brep);
            if (mass != null && mass.Centroid.IsValid)
            {
                return mass.Centroid;
            }
            BoundingBox box = brep.GetBoundingBox(true);
            return box.IsValid ? box.Center : Point3d.Origin;
        }

        private static string FormatBarModel(double widthMm, double thicknessMm)
        {
            // Gives names such as FLAT_BAR_50x6, since Fmt drops trailing zeros.
            return "FLAT_BAR_" + Fmt(widthMm) + "x" + Fmt(thicknessMm);
        }

        private static string FormatSpecModel(StringerSpec spec)
        {
            if (spec == null)
            {
                return "Stiffener";
            }
            // Joins the spec type with height, width and web thickness, so an 80 x 40 x 6 section
            // gives its type name followed by _80x40x6.
            return spec.Type.ToString() + "_" + Fmt(spec.Height) + "x" + Fmt(spec.Width) + "x" + Fmt(spec.WebThickness);
        }

        private static string Fmt(double v)
        {
            // Up to two decimals with trailing zeros dropped and a dot in any culture: 12.5 gives
            // 12.5 and 6.0 gives 6.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Minimal JSON string escape for Item and Model.</summary>
        private static string JsonString(string s)
        {
            if (s == null)
            {
                return "\"\"";
            }
            // Quote and backslash get a backslash prefix, and newline, carriage return and tab
            // become their escape sequences; every other character is copied as it is.
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    sb.Append("\\n");
                }
                else if (c == '\r')
                {
                    sb.Append("\\r");
                }
                else if (c == '\t')
                {
                    sb.Append("\\t");
                }
                else
                {
                    sb.Append(c);
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static void Warn(IList<string> messages, string text)
        {
            // Same rule as the config reader's helper: a null list or empty text is ignored.
            if (messages != null && !string.IsNullOrEmpty(text))
            {
                messages.Add(text);
            }
        }
    }
}
