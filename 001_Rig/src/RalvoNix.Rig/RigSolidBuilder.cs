using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    /// <summary>
    /// The rig's solids from the frame: the mast, boom and spreader sections swept along their
    /// members' centrelines, every headstay section swept along "Headstay" into one foil, each wire
    /// a pipe of the diameter Sizes gives it (else the rule of thumb), and a hardware panel at
    /// each spreader root.
    /// </summary>
    public static class RigSolidBuilder
    {
        // Rule of thumb for a wire no Sizes row covers: this fraction of the mast section width, whole mm, at least 3 mm.
        public const double WireOfMastWidth = 0.1;

        public static List<RigSolid> Build(RigFrame frame, RigSections sections, List<MemberSize> sizes, double tol, List<string> messages)
        {
            List<RigSolid> solids = new List<RigSolid>();
            List<string> ruled = new List<string>();
            // Mast section 80 mm gives 8 mm. Mast 25 mm gives 2.5, which rounds half-even to 2 and
            // is then raised to the 3 mm floor.
            double ruleDia = Math.Max(3.0, Math.Round(frame.MastWidthMm * WireOfMastWidth));
            foreach (RigMember m in frame.Members)
            {
                if (m.Centreline == null) continue;
                // Centreline members are named by Id alone. Side members get the side appended so
                // that port and starboard stay distinct.
                string name = m.Side == "CL" ? m.Id : m.Id + " " + m.Side;
                if (m.Type == MemberType.Wire)
                {
                    MemberSize size = RigJson.Resolve(m, sizes);
                    double dia = size != null ? size.DiameterMm : ruleDia;
                    if (size == null) ruled.Add(name);
                    // When the pipe fails, the wire gets no solid and no message.
                    Brep[] pipe = Brep.CreatePipe(m.Centreline, dia / 2.0, false, PipeCapMode.Flat, true, tol, 0.1);
                    if (pipe != null && pipe.Length > 0)
                        solids.Add(new RigSolid { Member = m, Name = name, Layer = m.Layer, Geometry = pipe[0], DiameterMm = dia,
                            SizeSource = size != null ? size.Source : "rule of thumb", Spec = size != null ? size.Spec : null });
                    continue;
                }
                // Any group that is not mast, boom or spreader takes the headstay section. The
                // Headstay group sweeps every section in Headstays into one foil.
                Brep first = m.Group == MemberGroup.Mast ? sections.Mast : m.Group == MemberGroup.Boom ? sections.Boom
                    : m.Group == MemberGroup.Spreaders ? sections.Spreader : sections.Headstay;
                List<Brep> shapes = new List<Brep>();
                foreach (Brep profile in m.Group == MemberGroup.Headstay ? sections.Headstays : new[] { first })
                {
                    Brep swept = profile == null ? null : Sweep(profile, m.Centreline, tol);
                    if (swept != null) shapes.Add(swept);
                }
                if (shapes.Count == 0)
                {
                    messages.Add("No " + m.Group + " section in Sect - " + name + " not built.");
                    continue;
                }
                double length, width;
                // Sized from the group's single section even for the headstay foil. DiameterMm
                // then holds the section's length.
                RigSections.Size(first, out length, out width);
                solids.Add(new RigSolid { Member = m, Name = m.Group == MemberGroup.Headstay ? "Headstay foil" : name, Layer = m.Layer,
                    Geometry = Joined(shapes, tol), DiameterMm = length, SizeSource = "section" });
                if (m.Group == MemberGroup.Spreaders)
                    solids.Add(new RigSolid { Member = m, Name = name + " hardware", Layer = RigLayers.Spreaders, IsHardware = true,
                        Geometry = Panel(m.Centreline, length, width), SizeSource = "hardware" });
            }
            if (ruled.Count > 0)
                messages.Add("No size for " + string.Join(", ", ruled) + " - rule of thumb " + ruleDia.ToString(CultureInfo.InvariantCulture)
                    + " mm (a tenth of the mast section width).");
            return solids;
        }

        // The swept sections joined where they touch, every piece kept in one brep.
        private static Brep Joined(List<Brep> shapes, double tol)
        {
            // If the join fails the pieces are kept unjoined. Append keeps disjoint pieces
            // together in one brep.
            Brep[] joined = Brep.JoinBreps(shapes, tol) ?? shapes.ToArray();
            Brep all = new Brep();
            foreach (Brep piece in joined) all.Append(piece);
            return all;
        }

        // The section's outline and its holes (a tube's bore), on the plane through its centre, carried to the start
        // of the rail (its length fore and aft, or up on a member that runs fore and aft), swept along the rail and
        // capped, a hole staying a hole.
        private static Brep Sweep(Brep section, Curve rail, double tol)
        {
            if (section.Faces.Count == 0) return null;
            // The plane uses world X and Y, so the section is expected to be drawn flat in XY;
            // projection removes any drift off that plane.
            Plane centre = new Plane(section.GetBoundingBox(true).Center, Vector3d.XAxis, Vector3d.YAxis);
            Brep walls = new Brep();
            // Each loop is swept on its own so that an inner loop (a bore) stays a hole when
            // capped. If any loop fails, the whole member gets null.
            foreach (BrepLoop loop in section.Faces[0].Loops)
            {
                Curve outline = loop.To3dCurve();
                if (outline == null) return null;
                outline = Curve.ProjectToPlane(outline, centre);
                outline.Transform(Transform.PlaneToPlane(centre, Frame(rail.PointAtStart, rail.TangentAtStart)));
                Brep[] swept = Brep.CreateFromSweep(rail, outline, false, tol);
                if (swept == null || swept.Length == 0) return null;
                walls.Append(swept[0]);
            }
            return walls.CapPlanarHoles(tol) ?? walls;
        }

        // The plane across a member: normal along it, X axis fore and aft (up when the member runs fore and aft).
        private static Plane Frame(Point3d at, Vector3d along)
        {
            // Removes the member's own component from world X. Below 0.5 the member lies within 30
            // degrees of X, so Z is used instead.
            Vector3d x = Vector3d.XAxis - along * (Vector3d.XAxis * along);
            if (x.Length < 0.5) x = Vector3d.ZAxis - along * (Vector3d.ZAxis * along);
            return new Plane(at, x, Vector3d.CrossProduct(along, x));
        }

        // The spreader root panel: a block at the mast end, twice the section long, three widths across and two
        // widths out along the spreader.
        private static Brep Panel(Curve spreader, double length, double width)
        {
            // The block sits at the curve's end point and extends 2 widths back along it. The
            // spreader centreline therefore has to end at the mast.
            Vector3d along = spreader.TangentAt(spreader.Domain.T1);
            return new Box(Frame(spreader.PointAtEnd, along), new Interval(-length, length),
                new Interval(-1.5 * width, 1.5 * width), new Interval(-2.0 * width, 0.0)).ToBrep();
        }
    }
}
