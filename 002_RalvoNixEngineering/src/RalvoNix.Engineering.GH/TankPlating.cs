using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RalvoNix.Engineering
{
    public static class TankPlating
    {
        public sealed class Part
        {
            public string Name;
            public Brep Geo;
            public double Kg;
            public double AreaM2;
            public Point3d Cog;
        }

        public sealed class Result
        {
            public string TankName;
            public string Material;
            public double ThkMm;

            public List<Part> Top = new List<Part>();
            public List<Part> Sides = new List<Part>();
            public List<Part> Base = new List<Part>();
            public List<Part> Traps = new List<Part>();

            public Part Total;

            /// <summary>False when the side plates do not join the top into one polysurface.</summary>
            public bool TopAndSidesJoined;

            /// <summary>The shell with its trap boxes united onto it, for a preview. The shell itself when there are no traps or the union fails.</summary>
            public Brep ViewSolid;

            /// <summary>This tank's plating as one JdTable row.</summary>
            public string JdRow;

            public List<Brep> SideGeo = new List<Brep>();
        }

        public static Result Apply(TankResult r, List<Curve> trapCurves, double mmScale, double tol, TankReport report)
        {
            TankSettings s = r.Settings;
            string tank = "'" + r.Name + "'";
            double toM = 1.0 / mmScale;

            PlateLib.Material mat = PlateLib.Get(s.Mat);
            if (mat == null)
            {
                mat = PlateLib.Get("Alloy") ?? PlateLib.Items[0];
                if (!string.IsNullOrWhiteSpace(s.Mat)) report.Fail(tank + ": plate material '" + s.Mat + "' is not in the list; " + mat.Name + " used.", "Pick one from the Mat dropdown (" + string.Join(", ", PlateLib.Names) + ").");
            }

            double thk = double.IsNaN(s.ThkMm) ? mat.DefaultThkMm : s.ThkMm;

            Result res = new Result { TankName = r.Name, Material = mat.Name, ThkMm = thk };

            // The plate top when there is one, otherwise the plain top.
            bool poly = r.PlateTop != null && r.TopOutline != null;
            List<Brep> topBreps = poly ? new List<Brep> { r.PlateTop } : new List<Brep>(r.Top);
            List<Brep> sideBreps = poly ? r.PlateSides : r.Sides;

            List<Curve> cutCurves = new List<Curve>(); // every trap opening, for the shell view.
            int cut = 0;

            if (trapCurves.Count > 0 && topBreps.Count > 0)
            {
                // The top's outline is needed as a single closed curve, so join the top into one face.
                Curve face = poly ? r.TopOutline : null;
                if (face == null)
                {
                    Brep[] flat = Brep.JoinBreps(r.Top, tol);
                    Brep top = flat != null && flat.Length == 1 ? flat[0] : null;
                    if (top != null) top.MergeCoplanarFaces(tol);
                    if (top != null && top.Faces.Count == 1) face = top.Faces[0].OuterLoop.To3dCurve();
                }

                if (face == null)
                {
                    report.Fail(tank + ": the tank top is not one flat face, so no traps were cut.", "Check the side plates do not split the top; a 0 deg side angle usually clears it.");
                }
                else
                {
                    // The drawn curves are projected onto the top's plane to be tested against its outline.
                    Plane at = new Plane(new Point3d(0.0, 0.0, r.TopZ), Vector3d.ZAxis);
                    Curve onTop = face;

                    List<Curve> inside = new List<Curve>();
                    foreach (Curve tc in trapCurves)
                    {
                        if (tc == null || !tc.IsClosed) continue;
                        Curve flat = Curve.ProjectToPlane(tc, at);
                        if (flat != null && Curve.PlanarClosedCurveRelationship(flat, onTop, at, tol) == RegionContainment.AInsideB) inside.Add(flat);
                    }

                    if (inside.Count > 0)
                    {
                        // The outline and every opening in one call, so the top comes back with its holes.
                        List<Curve> hole = new List<Curve> { onTop };
                        hole.AddRange(inside);

                        Brep[] bored = Brep.CreatePlanarBreps(hole, tol);
                        if (bored == null || bored.Length != 1) report.Fail(tank + ": the trap openings could not be cut from the top.", "Keep each trap curve inside the top and clear of the other traps.");
                        else
                        {
                            topBreps = new List<Brep> { bored[0] };
                            cutCurves.AddRange(inside);

                            double trapH = s.TrapHMm * toM;
                            foreach (Curve tc in inside)
                            {
                                cut++;
                                if (!AddTrap(res, r.Name + " Trap" + cut, tc, trapH, thk * toM, tol)) report.Fail(tank + ": trap " + cut + " flange could not be built.", "Use a simple closed curve with corners larger than the flange height.");
                            }
                        }
                    }
                }
            }

            // Only the valid side plates.
            res.SideGeo = sideBreps.Where(b => b != null && b.IsValid).ToList();

            // The top and the side plates joined into one polysurface where they meet.
            List<Brep> allTop = new List<Brep>(topBreps);
            allTop.AddRange(res.SideGeo);
            Brep[] joined = Brep.JoinBreps(allTop, tol);
            if (joined != null && joined.Length == 1)
            {
                res.Top.Add(new Part { Name = r.Name + " Top", Geo = joined[0] });
                res.TopAndSidesJoined = true;
            }
            else
            {
                AddParts(res.Top, topBreps, r.Name + " Top");
                AddParts(res.Sides, res.SideGeo, r.Name + " Side");
                report.Info(tank + ": the top and side plates did not join into one polysurface; weighed separately.");
            }

            AddParts(res.Base, r.Base, r.Name + " Base");

            // Every part, weighed below.
            List<Part> everything = res.Top.Concat(res.Sides).Concat(res.Base).Concat(res.Traps).ToList();

            // DensityKgM3 is kg/m3; thk mm, so the square metres times it gives kg.
            double dens = thk / 1000.0 * mat.DensityKgM3;

            double kg = 0, m2 = 0, mx = 0, my = 0, mz = 0;
            foreach (Part p in everything)
            {
                AreaMassProperties amp = AreaMassProperties.Compute(p.Geo);
                if (amp == null) continue;

                p.AreaM2 = amp.Area * mmScale * mmScale * 1e-6;
                p.Kg = p.AreaM2 * dens;
                p.Cog = amp.Centroid; // model units
                kg += p.Kg;
                m2 += p.AreaM2;
                mx += p.Kg * p.Cog.X;
                my += p.Kg * p.Cog.Y;
                mz += p.Kg * p.Cog.Z;
            }

            Brep[] all = Brep.JoinBreps(everything.Select(x => x.Geo), tol);
            Brep merged = all != null && all.Length == 1 ? all[0] : Merge(all);
            res.Total = new Part { Name = r.Name + "-Pl", Geo = merged, Kg = kg, AreaM2 = m2, Cog = kg > 0 ? new Point3d(mx / kg, my / kg, mz / kg) : Point3d.Unset };

            r.Plating = merged;

            // The shell with the trap boxes added, for the preview only; the weights above are not changed.
            res.ViewSolid = ViewSolid(r.SolidJoined, cutCurves, s.TrapHMm * toM, tol);

            Point3d cogMm = res.Total.Cog.IsValid ? new Point3d(res.Total.Cog.X * mmScale, res.Total.Cog.Y * mmScale, res.Total.Cog.Z * mmScale) : Point3d.Origin;

            res.JdRow = Row(r.Name + " plating", kg, cogMm, "Tank plating " + mat.Name, m2);
            report.Detail("Plating " + mat.Name + " " + thk.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm: " + kg.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " kg.");
            return res;
        }

        /// <summary>The tank with a box of height h united on over each hole. No holes give the tank back; a failed union keeps the shell as it is.</summary>
        static Brep ViewSolid(Brep tank, List<Curve> holes, double h, double tol)
        {
            if (tank == null || holes.Count == 0) return tank;

            // The tank plus one capped extrusion per hole, united together.
            List<Brep> parts = new List<Brep> { tank };
            foreach (Curve hole in holes)
            {
                Extrusion q = Extrusion.Create(hole, h, true);
                if (q == null) continue;

                // Lift the box onto the top when the extrusion ran downward.
                Brep cut = q.ToBrep();
                if (cut.GetBoundingBox(true).Max.Z < hole.PointAtStart.Z + h * 0.5) cut.Translate(Vector3d.ZAxis * h);

                parts.Add(cut);
            }

            Brep[] union = Brep.CreateBooleanUnion(parts, tol);
            return union != null && union.Length == 1 && union[0].IsSolid ? union[0] : tank;
        }

        static void AddParts(List<Part> into, List<Brep> breps, string baseName)
        {
            List<Brep> b = breps.Where(x => x != null && x.IsValid).ToList();

            for (int i = 0; i < b.Count; i++)
                into.Add(new Part { Name = b.Count == 1 ? baseName : baseName + " " + (i + 1), Geo = b[i] });
        }

        /// <summary>A vertical flange up from the hole, a horizontal lip stepped out, and a lid at the top.</summary>
        static bool AddTrap(Result res, string name, Curve hole, double h, double t, double tol)
        {
            // The wall: the hole's loop, extruded up by h.
            Surface wall = Surface.CreateExtrusion(hole, Vector3d.ZAxis * h);
            if (wall == null) return false;

            Curve box = hole.DuplicateCurve();
            box.Translate(Vector3d.ZAxis * h);

            // Offset both ways and keep the closed loop with the largest area, which is the outward one.
            Plane top = new Plane(box.PointAtStart, Vector3d.ZAxis);
            double shut = Area(box, tol);

            Curve outer = null;
            double outerArea = shut;

            foreach (double sign in new[] { 1.0, -1.0 })
            {
                Curve[] off = box.Offset(top, sign * h, tol, CurveOffsetCornerStyle.Sharp);
                if (off == null) continue;

                foreach (Curve c in off)
                {
                    if (c == null || !c.IsClosed) continue;
                    double a = Area(c, tol);
                    if (a > outerArea) { outerArea = a; outer = c; }
                }
            }

            if (outer == null) return false;

            Brep[] lip = Brep.CreatePlanarBreps(new[] { outer, box }, tol);

            Curve lidLoop = outer.DuplicateCurve();
            lidLoop.Translate(Vector3d.ZAxis * t);
            Brep[] lid = Brep.CreatePlanarBreps(new[] { lidLoop }, tol);

            if (lip == null || lip.Length == 0 || lid == null || lid.Length == 0) return false;

            res.Traps.Add(new Part { Name = name + " upstand", Geo = wall.ToBrep() });
            res.Traps.Add(new Part { Name = name + " lip", Geo = lip[0] });
            res.Traps.Add(new Part { Name = name + " lid", Geo = lid[0] });
            return true;
        }

        static double Area(Curve c, double tol)
        {
            AreaMassProperties amp = AreaMassProperties.Compute(c, tol * 10.0);
            return amp != null ? amp.Area : 0.0;
        }

        static Brep Merge(Brep[] parts)
        {
            if (parts == null || parts.Length == 0) return null;

            Brep all = new Brep();
            foreach (Brep p in parts) all.Append(p);
            return all;
        }

        /// <summary>One JdTable row for all tanks together, the centre of gravity weighted by kg.</summary>
        public static string JsRow(List<Result> results, double mmScale)
        {
            // centre of gravity converted from model units to mm below
            double kg = 0, m2 = 0, mx = 0, my = 0, mz = 0;
            foreach (Result r in results)
            {
                if (r.Total == null || !r.Total.Cog.IsValid) continue;
                kg += r.Total.Kg; m2 += r.Total.AreaM2;
                mx += r.Total.Kg * r.Total.Cog.X;
                my += r.Total.Kg * r.Total.Cog.Y;
                mz += r.Total.Kg * r.Total.Cog.Z;
            }
            if (results.Count == 0) return "";

            Point3d cog = kg > 0 ? new Point3d(mx / kg * mmScale, my / kg * mmScale, mz / kg * mmScale) : Point3d.Origin;
            string mat = string.Join("/", results.Select(r => r.Material).Distinct());
            return Row("Tank plating", kg, cog, "Tank plating " + mat, m2);
        }

        static string Row(string item, double kg, Point3d cogMm, string model, double areaM2)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"Item\": \"").Append((item ?? "").Replace("\"", "\\\"")).Append("\",\n");
            sb.Append("  \"Weight\": ").Append(kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"CoG\": \"").Append(Mm(cogMm.X)).Append(',').Append(Mm(cogMm.Y)).Append(',').Append(Mm(cogMm.Z)).Append("\",\n");
            sb.Append("  \"Model\": \"").Append((model ?? "").Replace("\"", "\\\"")).Append("\",\n");
            sb.Append("  \"Length\": 0.000,\n");
            sb.Append("  \"Area\": ").Append(areaM2.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)).Append("\n");
            sb.Append("}");
            return sb.ToString();
        }

        static string Mm(double v)
        {
            double r = Math.Round(v);
            return r == 0 ? "0" : r.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A model object on the S-tank layer carrying the part's weight, area, thickness and material.</summary>
        public static object ToPart(RhinoDoc doc, Part part, Result res, TankReport report)
        {
            if (part == null || part.Geo == null || !part.Geo.IsValid) return null;
            if (doc == null) return part.Geo;

            Layer lyr = doc.Layers.FindName("S-tank");

            ObjectAttributes att = new ObjectAttributes
            {
                Name = part.Name ?? string.Empty,
                LayerIndex = lyr != null ? lyr.Index : doc.Layers.CurrentLayerIndex,
                WireDensity = -1
            };

            att.SetUserString("Weight <kg>", part.Kg.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            att.SetUserString("Area <m2>", part.AreaM2.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            att.SetUserString("Thick <mm>", res.ThkMm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            att.SetUserString("Material", res.Material ?? "");

            return new ModelObject(doc, att, part.Geo.DuplicateBrep());
        }
    }
}
