/*
 * Builds flat end caps for a hull model in RhinoCommon, mostly on a plane of constant world X at
 * the stern, with one routine for the bow of a joined shell. Entry points either gather boundary
 * curves (panel aft edges, naked shell edges, hull and deck aft curves, or explicit corner points)
 * or fix a plane position (coplanarising points, the transom top closing curve). Curves are then
 * projected onto the aft plane, chained or ordered into a loop and passed through the same chain
 * of cap attempts: a trimmed plane whose axes follow world Y and Z, then a split plane sheet, then
 * RhinoCommon planar breps, then planes fitted to sampled points. Tolerance bands widen step by
 * step until some attempt gives a valid Brep. double.MinValue for aftPlaneX, and double.MaxValue
 * for bowPlaneX, mean no plane position was given.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Builds planar transom caps from the three aft panel pieces (topside / chine flat / bottom) and from
    /// joined hull aft-edge loops. Aft caps are coplanar on world-X = aftPlaneX.
    /// </summary>
    public static class HullTransomBuilder
    {
        // ------------------------------------------------------------------- coplanarise
        public static AftPlaneResult CoplanariseAftPoints(IReadOnlyList<Point3d> aftPoints)
        {
            // Returns a plane at world X equal to the mean X of the points, the points with only X
            // replaced by that mean, and the largest X shift any point needed. Example: points at
            // X 1000, 1002 and 1004 give PlaneX 1002, Y and Z unchanged, and MaxDrift 2.
            if (aftPoints == null || aftPoints.Count == 0)
                throw new System.ArgumentException("CoplanariseAftPoints requires at least one aft point.");

            double sumX = 0.0;
            for (int i = 0; i < aftPoints.Count; i++)
                sumX += aftPoints[i].X;

            // The mean cannot divide by zero because the guard above rejects empty input.
            double xMean = sumX / aftPoints.Count;

            var snapped = new Point3d[aftPoints.Count];
            double maxDrift = 0.0;
            for (int i = 0; i < aftPoints.Count; i++)
            {
                Point3d p = aftPoints[i];
                snapped[i] = new Point3d(xMean, p.Y, p.Z);
                double drift = System.Math.Abs(p.X - xMean);
                if (drift > maxDrift) maxDrift = drift;
            }

            // The normal is world X, so the plane is world-YZ and passes through X = xMean. Its Y
            // and Z origin are zero.
            var plane = new Plane(new Point3d(xMean, 0.0, 0.0), Vector3d.XAxis);

            return new AftPlaneResult
            {
                Plane = plane,
                Snapped = snapped,
                PlaneX = xMean,
                MaxDrift = maxDrift
            };
        }

        /// <summary>
        /// Closing polyline over the transom top: from the top aft corner of one topside, lifted by
        /// <paramref name="liftMm"/>, across to the lifted top aft corner of the other topside.
        /// With a cutter, the highest vertices lying on the cutter are used as corners.
        /// </summary>
        public static Curve BuildDemihullTopClosingCurve(
            Brep innerTopside, Brep outerTopside,
            double liftMm, double tolerance, IList<string> messages, Brep cutter = null)
        {
            // Both topsides must be present and valid. Every failure is reported through messages,
            // when it is non-null, and returns null rather than throwing.
            if (innerTopside == null || !innerTopside.IsValid || outerTopside == null || !outerTopside.IsValid)
            {
                if (messages != null) messages.Add("Transom top: need both Topside_S and Topside_P — closing curve not built.");
                return null;
            }

            Point3d innerV = Point3d.Unset;
            Point3d outerV = Point3d.Unset;
            // Corners sitting on the cutter are used only when a cutter is given and both panels
            // give a hit. If either search fails, both corners are taken again from the aft-edge
            // search below. A corner from one method is never paired with one from the other.
            if (cutter == null || !TryHighestVertexOnCutter(innerTopside, cutter, tolerance, out innerV)
                || !TryHighestVertexOnCutter(outerTopside, cutter, tolerance, out outerV))
            {
                if (!TryTopAftVertex(innerTopside, out innerV) || !TryTopAftVertex(outerTopside, out outerV))
                {
                    if (messages != null) messages.Add("Transom top: could not locate a top aft vertex on both topsides — closing curve not built.");
                    return null;
                }
            }

            // Higher-Y corner first so the curve direction is consistent.
            if (innerV.Y < outerV.Y) { var t = innerV; innerV = outerV; outerV = t; }

            // A negative lift is clamped to zero. A lift at or below tolerance only adds a
            // warning, and the curve is still built as four points with two of them doubled.
            double meshes = System.Math.Max(liftMm, 0.0);
            if (meshes <= tolerance && messages != null)
                messages.Add("Transom top: lift is zero — the deck trim will be edge-on-edge and is unlikely to cut.");

            // Each corner is raised straight up in Z by the lift. Example: innerV (5000, 300, 900)
            // with liftMm 20 gives (5000, 300, 920).
            var innerCout = new Point3d(innerV.X, innerV.Y, innerV.Z + meshes);
            var outerCout = new Point3d(outerV.X, outerV.Y, outerV.Z + meshes);

            // Open four-point path: up from one corner, across between the lifted points, and down
            // to the other corner. It is not closed, and callers add it to a larger loop.
            var poly = new Polyline(new[] { innerV, innerCout, outerCout, outerV });
            Curve closing = poly.ToNurbsCurve();
            if (closing == null || !closing.IsValid)
            {
                if (messages != null) messages.Add("Transom top: closing polyline is invalid — not built.");
                return null;
            }

            return closing;
        }

        /// <summary>Highest vertex on <paramref name="panel"/> that lies on <paramref name="cutter"/>.</summary>
        private static bool TryHighestVertexOnCutter(Brep panel, Brep cutter, double tolerance, out Point3d vertex)
        {
            vertex = Point3d.Unset;
            if (panel == null || cutter == null) return false;
            // The on-cutter test is much looser than the model tolerance and is never below 1
            // unit. Example: tolerance 0.001 gives max(0.1, 1) = 1.
            double hitTol = System.Math.Max(tolerance * 100.0, 1.0);
            double zMax = double.MinValue;
            foreach (BrepVertex bv in panel.Vertices)
            {
                Point3d p = bv.Location;
                // Distance from the vertex to its closest point on the cutter Brep. Vertices
                // farther than hitTol are ignored.
                double d = p.DistanceTo(cutter.ClosestPoint(p));
                if (d > hitTol) continue;
                if (p.Z > zMax) { zMax = p.Z; vertex = p; }
            }
            // vertex stays Point3d.Unset when no panel vertex is near the cutter, and IsValid
            // reports that as failure.
            return vertex.IsValid;
        }

        private static bool TryTopAftVertex(Brep panel, out Point3d vertex)
        {
            vertex = Point3d.Unset;
            if (panel == null || !panel.IsValid || panel.Edges.Count == 0) return false;

            try
            {
                // First choice is the endpoint with the higher Z on the panel's aft cap edge, as
                // found by HullSurfaceBuilder. An exception from that lookup, or an edge that is
                // null or invalid, drops through to the vertex scan.
                BrepEdge aftEdge = HullSurfaceBuilder.FindAftCapEdge(panel);
                if (aftEdge != null && aftEdge.IsValid)
                {
                    Point3d ps = aftEdge.PointAtStart;
                    Point3d pe = aftEdge.PointAtEnd;
                    vertex = ps.Z >= pe.Z ? ps : pe;
                    if (vertex.IsValid) return true;
                }
            }
            catch { /* vertex scan below */ }

            BoundingBox bb = panel.GetBoundingBox(true);
            if (!bb.IsValid) return false;
            // Fallback window: vertices within 2% of the box X length of the aft end, and never
            // within less than 1 unit. Example: box X 0..5000 keeps vertices with X ≥ 4900, and
            // box X 0..20 keeps X ≥ 19. Among those the highest Z wins.
            double xMax = bb.Max.X - System.Math.Max((bb.Max.X - bb.Min.X) * 0.02, 1.0);
            double zMax = double.MinValue;
            foreach (BrepVertex bv in panel.Vertices)
            {
                Point3d p = bv.Location;
                if (p.X < xMax) continue;
                if (p.Z > zMax) { zMax = p.Z; vertex = p; }
            }
            return vertex.IsValid;
        }

        public static Brep BuildTransomFromJoinedShell(Brep joinedShell, double aftPlaneX, double tolerance)
        {
            if (joinedShell == null || !joinedShell.IsValid) return null;

            // With no aft plane given (double.MinValue) the on-plane attempt is skipped, and
            // CollectAftNakedEdges then returns every naked edge of the shell.
            Plane transomPlane = aftPlaneX > double.MinValue
                ? new Plane(new Point3d(aftPlaneX, 0.0, 0.0), Vector3d.XAxis)
                : Plane.Unset;

            // Widen the band step by step: the hull is often cropped snug to the transom outline
            // and a fixed band misses the naked run.
            double[] multipliers = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0, 2500.0, 5000.0, 10000.0 };
            // For each band the attempts run in this order: cap on the fixed plane, native planar
            // breps from the raw edges, the aft-most closed naked loop as trimmed plane or planar
            // brep, and finally a plane fitted to points sampled along the edges. The first valid
            // result is returned. Example: tolerance 0.01 gives bands from 0.01 up to 100.
            foreach (double k in multipliers)
            {
                double band = tolerance * k;
                // Edges are collected again for every band because the band is also the join and
                // planar tolerance passed to the builders below.
                Curve[] edges = CollectAftNakedEdges(joinedShell, aftPlaneX, band);

                if (transomPlane.IsValid)
                {
                    Brep granted = CreatePlanarCapOnPlane(edges, transomPlane, band);
                    if (granted != null) return granted;
                }

                // Fall back to native planar breps from the raw edges.
                Brep[] capsNative = Brep.CreatePlanarBreps(edges, band);
                if (capsNative != null && capsNative.Length > 0 && capsNative[0] != null && capsNative[0].IsValid)
                    return FinishPlanarTransom(capsNative[0], band);

                Curve loop = FindAftNakedLoop(joinedShell, aftPlaneX, band);
                if (loop != null && loop.IsClosed)
                {
                    Brep trimmed = TryWorldYzTrimmedPlane(loop, band);
                    if (trimmed != null) return trimmed;

                    Brep[] caps = Brep.CreatePlanarBreps(loop, band);
                    if (caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid)
                        return FinishPlanarTransom(caps[0], band);
                }

                Brep fromPoints = CreatePlanarTransomFromEdgePoints(edges, band);
                if (fromPoints != null) return FinishPlanarTransom(fromPoints, band);
            }

            // Null only after every band and every attempt has failed.
            return null;
        }

        /// <summary>
        /// Aft cap from the hull aft edge and the deck aft station, projected onto the aft plane when one is given.
        /// </summary>
        public static Brep BuildTransomFromHullAndDeckAft(
            Brep hull,
            Brep deck,
            Curve deckAftStation,
            double aftPlaneX,
            double tolerance,
            ICollection<string> messages)
        {
            // A valid hull is required. The deck may be null when a valid deckAftStation is
            // supplied.
            if (hull == null || !hull.IsValid)
                return null;

            Curve hullAft = ExtractAftCurve(hull, aftPlaneX, tolerance);
            // An explicit, valid deck station takes priority over searching the deck Brep.
            // Otherwise the deck goes through the same aft-edge extraction as the hull.
            Curve deckAft = deckAftStation != null && deckAftStation.IsValid
                ? deckAftStation.DuplicateCurve()
                : ExtractAftCurve(deck, aftPlaneX, tolerance);

            if (hullAft == null || !hullAft.IsValid || deckAft == null || !deckAft.IsValid)
            {
                messages?.Add("Transom: need hull aft edge and deck aft station — not built.");
                return null;
            }

            // aftPlaneX counts as given when it is above half of double.MinValue. Each curve is
            // replaced by its projection only when that projection is valid, so a failed
            // projection keeps the original 3D curve.
            if (aftPlaneX > double.MinValue * 0.5)
            {
                var projected = ProjectCurvesToAftPlane(new[] { hullAft, deckAft }, aftPlaneX);
                if (projected[0] != null && projected[0].IsValid) hullAft = projected[0];
                if (projected[1] != null && projected[1].IsValid) deckAft = projected[1];
            }

            Plane transomPlane = aftPlaneX > double.MinValue * 0.5
                ? new Plane(new Point3d(aftPlaneX, 0.0, 0.0), Vector3d.XAxis)
                : Plane.Unset;
            // Order of attempts: planar cap on the fixed plane, then a cap from the joined
            // boundary curves, then a straight loft between the two curves. Only the loft can give
            // a non-planar face.
            Brep panel = transomPlane.IsValid
                ? CreatePlanarCapOnPlane(new[] { hullAft, deckAft }, transomPlane, tolerance)
                : null;

            if (panel == null)
                panel = CreatePlanarBrepFromBoundaryCurves(new[] { hullAft, deckAft }, tolerance, null);

            if (panel != null && panel.IsValid)
            {
                // Messages are optional. The null-conditional calls make a null collection a
                // silent no-op.
                messages?.Add("Transom: hull aft + deck aft (before topside split).");
                return panel;
            }

            Brep loft = HullSurfaceBuilder.TryStraightLoft(hullAft, deckAft, "Transom");
            if (loft != null && loft.IsValid)
            {
                messages?.Add("Transom: Straight loft hull aft → deck aft (before topside split).");
                return loft;
            }

            messages?.Add("Transom: hull aft + deck aft did not make a face.");
            return null;
        }

        /// <summary>
        /// Aft-most boundary curve on a hull/deck Brep: the edges at the aft plane joined into one curve,
        /// else the aft cap edge.
        /// </summary>
        private static Curve ExtractAftCurve(
            Brep brep, double aftPlaneX, double tolerance)
        {
            if (brep == null || !brep.IsValid) return null;

            // With no aft plane given, the edge search is skipped and only the aft cap edge lookup
            // at the bottom is tried.
            var edges = aftPlaneX > double.MinValue * 0.5
                ? CollectAftMostEdges(brep, aftPlaneX, tolerance)
                : new List<Curve>();

            // A single edge on the aft plane is returned as it is. Several edges are first joined
            // with a gap allowance of max(tolerance × 10, 1), and are accepted only if they join
            // into exactly one curve.
            if (edges.Count == 1 && edges[0] != null && edges[0].IsValid)
                return edges[0];
            if (edges.Count > 1)
            {
                Curve[] joined = Curve.JoinCurves(edges, System.Math.Max(tolerance * 10.0, 1.0));
                if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
                    return joined[0];
                // When the join gives several pieces, the closed chain with the largest
                // bounding-box centre X is used. This also returns null when no closed chain
                // forms.
                Curve loop = JoinAftLoop(edges.ToArray(), tolerance);
                if (loop != null && loop.IsValid) return loop;
            }

            try
            {
                // Last resort: a copy of the aft cap edge from HullSurfaceBuilder. Exceptions from
                // that lookup are swallowed, and the result is null.
                BrepEdge aftCap = HullSurfaceBuilder.FindAftCapEdge(brep);
                if (aftCap != null && aftCap.IsValid)
                    return aftCap.DuplicateCurve();
            }
            catch (System.Exception) { /* no aft cap edge */ }

            return null;
        }

        private static Brep CreatePlanarCapOnPlane(Curve[] edges, Plane plane, double tolerance)
        {
            if (edges == null || edges.Length == 0 || !plane.IsValid) return null;

            // Invalid and null edges are skipped, and each remaining edge is projected flat onto
            // the plane before any cap attempt, so every later step sees planar input.
            var projected = new List<Curve>(edges.Length);
            foreach (Curve edge in edges)
            {
                if (edge == null || !edge.IsValid) continue;
                Curve flat = Curve.ProjectToPlane(edge, plane);
                if (flat != null && flat.IsValid) projected.Add(flat);
            }
            if (projected.Count == 0) return null;

            // The fixed plane is passed as the preferred frame, so the trimmed plane is built on
            // it and not on a plane fitted to the curves.
            Brep trimmed = TryWorldYzTrimmedPlane(projected, plane, tolerance);
            if (trimmed != null) return trimmed;

            Brep[] caps = Brep.CreatePlanarBreps(projected.ToArray(), tolerance);
            if (caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid)
                return FinishPlanarTransom(caps[0], tolerance);

            // If the loose projected curves do not cap, they are chained into the closed loop with
            // the largest centre X, and the trimmed-plane and planar-brep attempts are repeated on
            // that single loop.
            Curve closed = JoinAftLoop(projected.ToArray(), tolerance);
            if (closed == null || !closed.IsClosed) return null;
            trimmed = TryWorldYzTrimmedPlane(closed, tolerance);
            if (trimmed != null) return trimmed;
            caps = Brep.CreatePlanarBreps(closed, tolerance);
            return caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid
                ? FinishPlanarTransom(caps[0], tolerance)
                : null;
        }

        private static Brep CreatePlanarTransomFromEdgePoints(Curve[] edges, double tolerance)
        {
            var points = new List<Point3d>();
            foreach (Curve edge in edges)
            {
                if (edge == null || !edge.IsValid) continue;
                // Each edge is sampled about every 50 units, and never at fewer than 4 segments.
                // Example: a 300-unit edge gives 6 segments (7 points), and a 100-unit edge gives
                // 4 segments (5 points).
                int n = System.Math.Max(4, (int)(edge.GetLength() / 50.0));
                for (int i = 0; i <= n; i++)
                    points.Add(edge.PointAtNormalizedLength(i / (double)n));
            }
            // At least four points are needed before a plane fit is tried.
            if (points.Count < 4) return null;

            // The plane is fitted to the samples rather than fixed at world X, so this path can
            // give a slightly tilted cap when the edges are not coplanar.
            if (Plane.FitPlaneToPoints(points, out Plane plane) == PlaneFitResult.Failure)
                return null;

            var flat = new List<Curve>();
            foreach (Curve edge in edges)
            {
                if (edge == null || !edge.IsValid) continue;
                Curve projected = Curve.ProjectToPlane(edge, plane);
                if (projected != null && projected.IsValid) flat.Add(projected);
            }
            if (flat.Count == 0) return null;

            Brep[] caps = Brep.CreatePlanarBreps(flat.ToArray(), tolerance);
            if (caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid) return caps[0];

            // This result is not passed through FinishPlanarTransom here.
            // BuildTransomFromJoinedShell does that itself, while the bow routine uses the raw
            // result.
            Curve loop = JoinAftLoop(flat.ToArray(), tolerance);
            if (loop == null || !loop.IsClosed) return null;
            caps = Brep.CreatePlanarBreps(loop, tolerance);
            return caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid ? caps[0] : null;
        }

        private static Brep BuildPlanarCapFromEdgeEndpoints(Curve[] edges, double tolerance)
        {
            if (edges == null || edges.Length == 0) return null;

            var points = new List<Point3d>();
            foreach (Curve edge in edges)
            {
                if (edge == null || !edge.IsValid) continue;
                points.Add(edge.PointAtStart);
                points.Add(edge.PointAtEnd);
            }
            if (points.Count < 4) return null;

            if (Plane.FitPlaneToPoints(points, out Plane plane) == PlaneFitResult.Failure)
                return null;

            var planar = new List<Point3d>();
            foreach (Point3d p in points)
            {
                plane.ClosestParameter(p, out double u, out double v);
                planar.Add(plane.PointAt(u, v));
            }
            planar = DedupePoints(planar, tolerance * 10.0);
            if (planar.Count < 4) return null;

            // Cyclic order around the centroid; the raw hull chains are often not one loop.
            Point3d center = plane.Origin;
            planar.Sort((a, b) =>
            {
                Vector3d va = a - center;
                Vector3d vb = b - center;
                double aa = System.Math.Atan2(va * plane.YAxis, va * plane.XAxis);
                double ab = System.Math.Atan2(vb * plane.YAxis, vb * plane.XAxis);
                return aa.CompareTo(ab);
            });
            planar.Add(planar[0]);

            Polyline poly = new Polyline(planar);
            Curve loop = poly.ToNurbsCurve();
            Brep trimmed = TryWorldYzTrimmedPlane(loop, tolerance);
            if (trimmed != null) return trimmed;
            Brep[] caps = Brep.CreatePlanarBreps(loop, tolerance);
            return caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid
                ? FinishPlanarTransom(caps[0], tolerance)
                : null;
        }

        /// <summary>
        /// Keeps the first point of each cluster and preserves input order. Each point is compared
        /// with every point already kept, so the cost grows with the square of the count.
        /// </summary>
        private static List<Point3d> DedupePoints(IList<Point3d> points, double tolerance)
        {
            var unique = new List<Point3d>();
            foreach (Point3d p in points)
            {
                bool dup = false;
                foreach (Point3d u in unique)
                {
                    if (p.DistanceTo(u) <= tolerance) { dup = true; break; }
                }
                if (!dup) unique.Add(p);
            }
            return unique;
        }

        /// <summary>
        /// Overload with no aft plane: all naked edges of the shell are candidates, and the cap
        /// plane comes from the curves themselves.
        /// </summary>
        public static Brep BuildTransomFromJoinedShell(Brep joinedShell, double tolerance)
        {
            return BuildTransomFromJoinedShell(joinedShell, double.MinValue, tolerance);
        }

        /// <summary>
        /// Bow (negative-X) end cap for the joined shell, built from the upper bow naked edges.
        /// </summary>
        public static Brep BuildBowCapFromJoinedShell(Brep joinedShell, double bowPlaneX, double tolerance)
        {
            if (joinedShell == null || !joinedShell.IsValid)
                return null;

            // Works like the aft version, with a shorter band ladder (up to tolerance × 1000). It
            // uses only the upper bow naked edges and returns caps without the world-YZ finishing
            // step.
            double[] multipliers = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0 };
            foreach (double k in multipliers)
            {
                double band = tolerance * k;
                Curve[] edges = CollectBowDeckNakedEdges(joinedShell, bowPlaneX, band);

                Brep[] caps = Brep.CreatePlanarBreps(edges, band);
                if (caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid)
                    return caps[0];

                // The loop search picks the closed loop with the smallest centre X, which is the
                // bow-most one.
                Curve loop = FindBowDeckNakedLoop(joinedShell, bowPlaneX, band);
                if (loop != null && loop.IsClosed)
                {
                    Brep[] loopCaps = Brep.CreatePlanarBreps(loop, band);
                    if (loopCaps != null && loopCaps.Length > 0 && loopCaps[0] != null && loopCaps[0].IsValid)
                        return loopCaps[0];
                }

                Brep fromPoints = CreatePlanarTransomFromEdgePoints(edges, band);
                if (fromPoints != null) return fromPoints;
            }

            return null;
        }

        /// <summary>
        /// Both counters collect the matching naked edges and count them. CapAftChineCornerLoops
        /// uses the aft count to decide whether a change reduced the open boundary.
        /// </summary>
        public static int CountBowNakedEdges(Brep shell, double bowPlaneX, double tolerance)
        {
            return CollectBowNakedEdges(shell, bowPlaneX, tolerance).Length;
        }

        public static int CountAftNakedEdges(Brep shell, double aftPlaneX, double tolerance)
        {
            return CollectAftNakedEdges(shell, aftPlaneX, tolerance).Length;
        }

        /// <summary>
        /// Caps only the aft chine corner lips (naked edges at X max). Keeps bow arc panels intact.
        /// </summary>
        public static Brep CapAftChineCornerLoops(Brep shell, double aftPlaneX, double tolerance, List<string> messages = null)
        {
            if (shell == null || !shell.IsValid) return null;

            Brep current = shell;
            // The HullScale helpers set the size limits for this pass. Edges longer than maxEdge
            // are not treated as corner lips. The X window reaches five plane margins forward of
            // the aft plane, which is wider than the window CollectAftNakedEdges uses.
            double length = HullScale.CharacteristicLength(shell);
            double maxEdge = HullScale.SmallCapEdgeMax(length);
            double aftBand = aftPlaneX > double.MinValue
                ? aftPlaneX - HullScale.PlaneMargin(length, tolerance) * 5.0
                : double.MinValue;

            double[] multipliers = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0 };
            // Each pass re-collects the short aft naked edges from the current shell, so edges
            // closed by an earlier pass drop out. The loop stops early once none remain.
            foreach (double k in multipliers)
            {
                double band = tolerance * k;
                var corners = new List<Curve>();
                foreach (BrepEdge edge in current.Edges)
                {
                    if (edge.Valence != EdgeAdjacency.Naked) continue;
                    double pm = edge.PointAtNormalizedLength(0.5).X;
                    if (pm < aftBand) continue;
                    if (edge.GetLength() > maxEdge) continue;
                    corners.Add(edge.DuplicateCurve());
                }
                if (corners.Count == 0) break;

                // Only closed chains come back. Open runs of corner edges are dropped and the pass
                // moves on to the next band.
                Curve[] loops = ChainEdgesToClosedLoops(corners.ToArray(), band);
                if (loops.Length == 0) continue;

                var chainFaces = new List<Brep> { current };
                foreach (Curve loop in loops)
                {
                    // Each loop must be closed and planar within ten times the band before it is
                    // capped.
                    if (loop == null || !loop.IsClosed || !loop.IsPlanar(band * 10.0)) continue;
                    Brep[] piece = Brep.CreatePlanarBreps(loop, band);
                    if (piece != null) chainFaces.AddRange(piece);
                }
                if (chainFaces.Count <= 1) continue;

                // The joined result replaces the shell only if it is a single valid Brep with
                // fewer aft naked edges than before, so a join that worsens the boundary is thrown
                // away.
                Brep[] joined = Brep.JoinBreps(chainFaces, band);
                if (joined != null && joined.Length == 1 && joined[0].IsValid
                    && CountAftNakedEdges(joined[0], aftPlaneX, band) < CountAftNakedEdges(current, aftPlaneX, band))
                    current = joined[0];

                // CapPlanarHoles is kept under the same rule: it must reduce the aft naked-edge
                // count.
                Brep capped = current.CapPlanarHoles(band);
                if (capped != null && capped.IsValid
                    && CountAftNakedEdges(capped, aftPlaneX, band) < CountAftNakedEdges(current, aftPlaneX, band))
                {
                    current = capped;
                    messages?.Add($"transom: CapPlanarHoles closed aft corners (tol {band:G}).");
                }

                // Straight-loft fillers are tried on every pass that gets this far, after the
                // planar capping steps.
                Brep filled = CapAftNakedEdgeFillers(current, aftPlaneX, band, messages);
                if (filled != null) current = filled;
            }

            // Null means no pass changed the shell, so callers can keep the original when nothing
            // was closed.
            return ReferenceEquals(current, shell) ? null : current;
        }

        /// <summary>
        /// Short naked edges near the aft plane: a straight loft from each edge to its projection on the
        /// aft plane, joined into the shell.
        /// </summary>
        private static Brep CapAftNakedEdgeFillers(
            Brep shell, double aftPlaneX, double tolerance, List<string> messages)
        {
            if (shell == null || !shell.IsValid) return null;

            // The projection plane is the world-YZ plane at aftPlaneX. Fillers run from each edge
            // straight to its flattened copy on that plane.
            var plane = new Plane(new Point3d(aftPlaneX, 0.0, 0.0), Vector3d.XAxis);
            Brep current = shell;
            int filled = 0;
            var edges = new List<BrepEdge>();
            // The edge list is copied once from the starting shell. Joined results are new Breps,
            // so every edge tested below belongs to the original shell even after current has been
            // replaced.
            foreach (BrepEdge e in current.Edges) edges.Add(e);

            foreach (BrepEdge edge in edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                var mid = edge.PointAtNormalizedLength(0.5);
                // Only naked edges whose midpoint lies within tolerance × 500 of the aft plane (or
                // aft of it) and that are at most 400 units long get a filler. Example: tolerance
                // 0.01 sets the window at 5 units.
                if (mid.X < aftPlaneX - tolerance * 500.0) continue;
                if (edge.GetLength() > 400.0) continue;
                var edgeCurve = edge.DuplicateCurve();
                Curve proj = Curve.ProjectToPlane(edgeCurve, plane);
                if (proj == null || !proj.IsValid) continue;
                var fillers = Brep.CreateFromLoft(
                    new[] { edgeCurve, proj }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
                if (fillers == null || fillers.Length == 0 || fillers[0] == null) continue;

                // Join tolerances widen from tolerance × 1 up to × 1000. The first join that gives
                // one valid Brep is kept, and if none does the filler is skipped.
                double[] tol = { 1.0, 2.0, 5.0, 10.0, 25.0, 50.0, 100.0, 250.0, 500.0, 1000.0 };
                foreach (double k in tol)
                {
                    double t = tolerance * k;
                    var joined = Brep.JoinBreps(new[] { current, fillers[0] }, t);
                    if (joined != null && joined.Length == 1 && joined[0].IsValid)
                    {
                        current = joined[0];
                        filled++;
                        break;
                    }
                }
            }

            // Null when no filler joined, so the caller keeps its current shell.
            return filled > 0 ? current : null;
        }

        private static Curve[] CollectAftNakedEdges(Brep shell, double aftPlaneX, double tolerance)
        {
            var edges = new List<Curve>();
            double length = HullScale.CharacteristicLength(shell);
            // The window starts PlaneMargin forward of the aft plane. Naked edges whose midpoint
            // lies at or aft of that X are kept, including any beyond the plane.
            double aftBand = aftPlaneX > double.MinValue
                ? aftPlaneX - HullScale.PlaneMargin(length, tolerance)
                : double.MinValue;

            foreach (BrepEdge edge in shell.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                Point3d mid = edge.PointAtNormalizedLength(0.5);
                if (aftPlaneX > double.MinValue && mid.X < aftBand) continue;
                edges.Add(edge.DuplicateCurve());
            }

            return edges.ToArray();
        }

        private static Curve[] CollectBowNakedEdges(Brep shell, double bowPlaneX, double tolerance)
        {
            var edges = new List<Curve>();
            double length = HullScale.CharacteristicLength(shell);
            BoundingBox bb = shell.GetBoundingBox(true);
            // Without a bow plane (double.MaxValue) the shell's minimum X is used. The window
            // reaches PlaneMargin aft of that, and only edges with a midpoint at or forward of it
            // are kept.
            double bowBand = (bowPlaneX < double.MaxValue ? bowPlaneX : (bb.IsValid ? bb.Min.X : double.MinValue))
                             + HullScale.PlaneMargin(length, tolerance);

            foreach (BrepEdge edge in shell.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                Point3d mid = edge.PointAtNormalizedLength(0.5);
                if (mid.X > bowBand) continue;
                edges.Add(edge.DuplicateCurve());
            }

            return edges.ToArray();
        }

        /// <summary>Upper sheer/deck lip only (excludes low chine arc that crosses the cutter).</summary>
        private static Curve[] CollectBowDeckNakedEdges(Brep shell, double bowPlaneX, double tolerance)
        {
            Curve[] all = CollectBowNakedEdges(shell, bowPlaneX, tolerance);
            if (all.Length == 0) return all;

            double zMax = double.MinValue;
            double zMin = double.MaxValue;
            foreach (Curve c in all)
            {
                Point3d m = c.PointAtNormalizedLength(0.5);
                if (m.Z > zMax) zMax = m.Z;
                if (m.Z < zMin) zMin = m.Z;
            }
            // Keeps edges whose midpoint Z is within BowDeckZBand of the highest midpoint. If that
            // removes everything, all bow naked edges are returned instead.
            double threshold = zMax - HullScale.BowDeckZBand(zMax, zMin);

            var deck = new List<Curve>();
            foreach (Curve c in all)
            {
                if (c.PointAtNormalizedLength(0.5).Z >= threshold)
                    deck.Add(c);
            }
            return deck.Count > 0 ? deck.ToArray() : all;
        }

        private static Curve JoinAftLoop(Curve[] edges, double tolerance)
        {
            if (edges == null || edges.Length == 0) return null;

            // Closed chains from the local chainer are preferred. Only when none form is
            // RhinoCommon JoinCurves tried, and its open results are then filtered out below.
            Curve[] chains = ChainEdgesToClosedLoops(edges, tolerance);
            if (chains.Length == 0)
            {
                chains = Curve.JoinCurves(edges, tolerance, false);
                chains ??= System.Array.Empty<Curve>();
            }

            // Among the closed chains, the one whose bounding-box centre has the largest X wins.
            // Null when no chain is closed.
            Curve aft = null;
            double bestCenterX = double.MinValue;
            foreach (Curve chain in chains)
            {
                if (chain == null || !chain.IsClosed) continue;
                double cx = chain.GetBoundingBox(true).Center.X;
                if (cx > bestCenterX) { bestCenterX = cx; aft = chain; }
            }
            return aft;
        }

        /// <summary>
        /// Mirror of JoinAftLoop: it picks the closed chain with the smallest centre X.
        /// </summary>
        private static Curve JoinBowLoop(Curve[] edges, double tolerance)
        {
            if (edges == null || edges.Length == 0) return null;

            Curve[] chains = ChainEdgesToClosedLoops(edges, tolerance);
            if (chains.Length == 0)
            {
                chains = Curve.JoinCurves(edges, tolerance, false);
                chains ??= System.Array.Empty<Curve>();
            }

            Curve bow = null;
            double bestCenterX = double.MaxValue;
            foreach (Curve chain in chains)
            {
                if (chain == null || !chain.IsClosed) continue;
                double cx = chain.GetBoundingBox(true).Center.X;
                if (cx < bestCenterX) { bestCenterX = cx; bow = chain; }
            }
            return bow;
        }

        private static Curve FindAftNakedLoop(Brep shell, double aftPlaneX, double tolerance)
        {
            // First choice is a closed loop built only from edges inside the aft window. If that
            // fails, the loops come from every naked edge of the shell.
            Curve loop = JoinAftLoop(CollectAftNakedEdges(shell, aftPlaneX, tolerance), tolerance);
            if (loop != null && loop.IsClosed) return loop;

            Curve[] joined = JoinAllNakedLoops(shell, tolerance);
            if (joined.Length == 0) return loop;

            Curve best = null;
            double bestCx = double.MinValue;
            // Loops centred more than tolerance × 5000 forward of the aft plane are rejected.
            // Example: tolerance 0.01 allows 50 units. The aft-most remaining loop wins, or else
            // the first attempt's result is returned, which may be open or null.
            double minX = aftPlaneX > double.MinValue ? aftPlaneX - tolerance * 5000.0 : double.MinValue;
            foreach (Curve c in joined)
            {
                if (c == null || !c.IsClosed) continue;
                double cx = c.GetBoundingBox(true).Center.X;
                if (cx < minX) continue;
                if (cx > bestCx) { bestCx = cx; best = c; }
            }
            return best ?? loop;
        }

        private static Curve[] JoinAllNakedLoops(Brep shell, double tolerance)
        {
            var naked = new List<Curve>();
            foreach (BrepEdge edge in shell.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                naked.Add(edge.DuplicateCurve());
            }
            if (naked.Count == 0) return System.Array.Empty<Curve>();

            // Local chaining is preferred. Only if it gives no closed loop are all naked edges
            // passed to JoinCurves, whose output may include open curves.
            Curve[] chained = ChainEdgesToClosedLoops(naked.ToArray(), tolerance);
            if (chained.Length > 0) return chained;

            Curve[] joined = Curve.JoinCurves(naked, tolerance, false);
            return joined ?? System.Array.Empty<Curve>();
        }

        /// <summary>
        /// Greedy chaining: it starts from the first curve in the pool, then keeps attaching any
        /// pool curve whose end lies within tolerance of the chain's tail or head, reversing it as
        /// needed, until a full sweep adds nothing. Only closed results are returned. Input curves
        /// are copied and never modified.
        /// </summary>
        private static Curve[] ChainEdgesToClosedLoops(Curve[] edges, double tolerance)
        {
            if (edges == null || edges.Length == 0) return System.Array.Empty<Curve>();
            var pool = new List<Curve>(edges.Length);
            foreach (Curve e in edges)
            {
                if (e != null && e.IsValid) pool.Add(e.DuplicateCurve());
            }

            var results = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] };
                pool.RemoveAt(0);

                bool extended;
                do
                {
                    extended = false;
                    // The pool is scanned backwards so RemoveAt(i) does not shift indices still to
                    // be visited in this sweep.
                    for (int i = pool.Count - 1; i >= 0; i--)
                    {
                        if (TryAppendToChain(chain, pool[i], tolerance, out bool rev))
                        {
                            Curve part = pool[i].DuplicateCurve();
                            if (rev) part.Reverse();
                            chain.Add(part);
                            pool.RemoveAt(i);
                            extended = true;
                        }
                        else if (TryPrependToChain(chain, pool[i], tolerance, out rev))
                        {
                            Curve part = pool[i].DuplicateCurve();
                            if (rev) part.Reverse();
                            chain.Insert(0, part);
                            pool.RemoveAt(i);
                            extended = true;
                        }
                    }
                } while (extended);

                if (chain.Count == 0) continue;
                // A single curve that is already closed is taken as a finished loop.
                if (chain.Count == 1 && chain[0].IsClosed)
                {
                    results.Add(chain[0]);
                    continue;
                }

                // If the chain's two ends are within ten times the tolerance, JoinCurves is asked
                // for one closed curve. Otherwise, or if that fails, any closed pieces JoinCurves
                // gives are kept and the open remainder is dropped.
                if (chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= tolerance * 10.0)
                {
                    Curve[] joined = Curve.JoinCurves(chain, tolerance, false);
                    Curve poly = joined?[0];
                    if (poly != null && poly.IsClosed) { results.Add(poly); continue; }
                }

                Curve[] col = Curve.JoinCurves(chain, tolerance, false);
                if (col != null)
                    foreach (Curve p in col)
                        if (p != null && p.IsClosed) results.Add(p);
            }

            return results.ToArray();
        }

        private static bool TryAppendToChain(List<Curve> chain, Curve candidate, double tolerance, out bool reverse)
        {
            reverse = false;
            if (chain.Count == 0 || candidate == null || !candidate.IsValid) return false;
            Point3d tip = chain[chain.Count - 1].PointAtEnd;
            double ds = tip.DistanceTo(candidate.PointAtStart);
            double de = tip.DistanceTo(candidate.PointAtEnd);
            // Either end of the candidate may meet the chain tail. reverse is set when its end is
            // the nearer one, so after reversal its start meets the tail. Example: ds 0.5 and de
            // 0.001 give reverse = true.
            if (ds <= tolerance || de <= tolerance) { reverse = de < ds; return true; }
            return false;
        }

        private static bool TryPrependToChain(List<Curve> chain, Curve candidate, double tolerance, out bool reverse)
        {
            reverse = false;
            if (chain.Count == 0 || candidate == null || !candidate.IsValid) return false;
            Point3d head = chain[0].PointAtStart;
            double ds = head.DistanceTo(candidate.PointAtEnd);
            double de = head.DistanceTo(candidate.PointAtStart);
            // The same test at the chain head: the candidate's end should meet the head, so it is
            // reversed when its start is the nearer one.
            if (ds <= tolerance || de <= tolerance) { reverse = de < ds; return true; }
            return false;
        }

        private static Curve FindBowDeckNakedLoop(Brep shell, double bowPlaneX, double tolerance)
        {
            // The first try uses only the upper bow edges. If no closed loop forms and the shell
            // has no naked loops at all, that first result is returned as it is, even if null.
            Curve loop = JoinBowLoop(CollectBowDeckNakedEdges(shell, bowPlaneX, tolerance), tolerance);
            if (loop != null && loop.IsClosed) return loop;

            Curve[] joined = JoinAllNakedLoops(shell, tolerance);
            Curve bestDeck = null;
            double bestCx = double.MaxValue;
            if (joined.Length == 0)
            {
                Curve fallback = JoinBowLoop(CollectBowDeckNakedEdges(shell, bowPlaneX, tolerance), tolerance);
                return fallback;
            }

            // Candidate loops must be centred no more than tolerance × 5000 aft of the bow plane,
            // and reach no lower than 200 units under the highest bow naked-edge midpoint. If
            // there are no bow naked edges, deckZMax stays double.MinValue and the Z filter lets
            // every loop through.
            double maxX = bowPlaneX < double.MaxValue ? bowPlaneX + tolerance * 5000.0 : double.MaxValue;
            double deckZMax = double.MinValue;
            foreach (Curve naked in CollectBowNakedEdges(shell, bowPlaneX, tolerance))
            {
                double z = naked.PointAtNormalizedLength(0.5).Z;
                if (z > deckZMax) deckZMax = z;
            }

            foreach (Curve c in joined)
            {
                if (c == null || !c.IsClosed) continue;
                BoundingBox bb = c.GetBoundingBox(true);
                if (bb.Center.X > maxX) continue;
                if (bb.Min.Z < deckZMax - 200.0) continue;
                // Among the survivors, the loop with the smallest centre X (bow-most) wins.
                if (bb.Center.X < bestCx) { bestCx = bb.Center.X; bestDeck = c; }
            }
            return bestDeck ?? loop;
        }

        /// <summary>
        /// Builds the aft cap from the panels' aft-most edges, projected onto the aft plane.
        /// </summary>
        public static Brep BuildTransomFromPanelAftCaps(
            Brep topside,
            Brep chineFlat,
            Brep bottom,
            Brep deck,
            Transform mirror,
            double tolerance,
            Brep topsidePort = null,
            Brep chineFlatPort = null,
            Brep bottomPort = null,
            Brep stemBot = null,
            double aftPlaneX = double.MinValue,
            Brep topsideLower = null,
            Brep topsideLowerPort = null,
            Curve topClosingCurve = null)
        {
            // Contributors are collected in a fixed order: starboard pieces, deck and stem, then
            // port pieces. Order matters only as the tie-break between equally high curves in
            // OrderAndOrientAftLoop.
            var contributors = new List<Brep>();

            void Add(Brep b)
            {
                // Skips nulls, invalid Breps and ones already in the list, so passing the same
                // Brep under two parameters adds it once.
                if (b != null && b.IsValid && !contributors.Contains(b))
                    contributors.Add(b);
            }

            Add(topside);
            Add(topsideLower);
            Add(chineFlat);
            Add(bottom);
            Add(deck);
            Add(stemBot);

            Add(topsidePort);
            Add(topsideLowerPort);
            Add(chineFlatPort);
            Add(bottomPort);

            // A missing port panel is made by mirroring its starboard panel, unless that panel
            // already crosses the centreline (Y below −1 and above 1). Mirroring a panel that
            // spans both sides would duplicate it.
            if (mirror != Transform.Unset && mirror != Transform.Identity)
            {
                if (topsidePort == null && !SpansCentreline(topside))
                    Add(MirrorBrep(topside, mirror));
                if (topsideLowerPort == null && topsideLower != null && !SpansCentreline(topsideLower))
                    Add(MirrorBrep(topsideLower, mirror));
                if (chineFlatPort == null && !SpansCentreline(chineFlat))
                    Add(MirrorBrep(chineFlat, mirror));
                if (bottomPort == null && bottom != null && !SpansCentreline(bottom))
                    Add(MirrorBrep(bottom, mirror));
            }

            // With no aft plane given, the plane is placed at the largest bounding-box X of all
            // contributors. If none has a valid box, the estimate stays double.MinValue and no
            // panel edge matches.
            if (aftPlaneX <= double.MinValue * 0.5)
                aftPlaneX = EstimatePanelsAftX(contributors);

            var loop = new List<Curve>();
            foreach (Brep b in contributors)
            {
                List<Curve> aft = CollectAftMostEdges(b, aftPlaneX, tolerance);
                loop.AddRange(aft);
            }

            // The caller's top closing curve is copied into the loop, typically from
            // BuildDemihullTopClosingCurve.
            if (topClosingCurve != null && topClosingCurve.IsValid)
                loop.Add(topClosingCurve.DuplicateCurve());

            if (loop.Count == 0)
                return null;

            Curve[] flat = ProjectCurvesToAftPlane(loop.ToArray(), aftPlaneX);
            // Ordered boundary is tried first. If ordering gives nothing, the flattened curves are
            // used in the order they were collected.
            Curve[] ordered = OrderAndOrientAftLoop(flat, tolerance);
            if (ordered == null || ordered.Length == 0)
                ordered = flat;
            // The fallback delegate runs only after every join and planar attempt in
            // CreatePlanarBrepFromBoundaryCurves has failed. It then builds a corner wreath from
            // the curve endpoints.
            return CreatePlanarBrepFromBoundaryCurves(ordered, tolerance,
                () => FallbackTransomFromLoopEndpoints(ordered, tolerance));
        }

        /// <summary>
        /// Short overload: no port panels, stem, aft plane, lower topsides or closing curve, so
        /// port sides come only from mirroring.
        /// </summary>
        public static Brep BuildTransomFromPanelAftCaps(
            Brep topside, Brep chineFlat, Brep bottom, Brep deck,
            Transform mirror, double tolerance)
            => BuildTransomFromPanelAftCaps(topside, chineFlat, bottom, deck, mirror, tolerance,
                null, null, null, null, double.MinValue, null, null, null);

        public static Brep BuildTransomFromPanelAftCaps(
            Brep topside, Brep chineFlat, Brep bottom, Brep deck,
            Transform mirror, double tolerance, Curve deckAftCamberIgnored)
            => BuildTransomFromPanelAftCaps(topside, chineFlat, bottom, deck, mirror, tolerance,
                null, null, null, null, double.MinValue, null, null, null);

        /// <summary>
        /// Returns a transformed copy, so the caller's Brep is never moved.
        /// </summary>
        private static Brep MirrorBrep(Brep source, Transform mirror)
        {
            if (source == null || !source.IsValid) return null;
            var mirrored = source.DuplicateBrep();
            mirrored.Transform(mirror);
            return mirrored;
        }

        private static bool SpansCentreline(Brep panel)
        {
            if (panel == null || !panel.IsValid) return false;
            var bb = panel.GetBoundingBox(true);
            // Uses ±1 unit around Y = 0 as the centreline test. A panel that only touches zero is
            // still treated as one-sided.
            return bb.Min.Y < -1.0 && bb.Max.Y > 1.0;
        }

        private static double EstimatePanelsAftX(IList<Brep> panels)
        {
            double aftX = double.MinValue;
            foreach (var panel in panels)
            {
                if (panel == null || !panel.IsValid) continue;
                var bb = panel.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                if (bb.Max.X > aftX)
                    aftX = bb.Max.X;
            }
            return aftX;
        }

        public static List<Curve> CollectAftMostEdges(Brep brep, double aftPlaneX, double tolerance)
        {
            var found = new List<Curve>();
            if (brep == null || !brep.IsValid || brep.Edges.Count == 0) return found;

            // Capture band around the aft plane is max(tolerance × 50, 5). Example: tolerance 0.01
            // gives 5 units, and tolerance 0.2 gives 10.
            double band = System.Math.Max(tolerance * 50.0, 5.0);
            double maxEdgeLen = 0.0;
            foreach (BrepEdge edge in brep.Edges) maxEdgeLen = System.Math.Max(maxEdgeLen, edge.GetLength());

            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge == null || !edge.IsValid) continue;
                double len = edge.GetLength();
                // Edges no longer than tolerance are ignored as slivers.
                if (len <= tolerance) continue;

                Point3d mid = edge.PointAtNormalizedLength(0.5);
                // An edge qualifies when its midpoint, or both of its endpoints, lie within the
                // band of the aft plane.
                bool onAftPlane = System.Math.Abs(mid.X - aftPlaneX) <= band;
                var ps = edge.PointAtStart;
                var pe = edge.PointAtEnd;
                bool chordAtAft = System.Math.Abs(ps.X - aftPlaneX) <= band
                    && System.Math.Abs(pe.X - aftPlaneX) <= band;
                if (!onAftPlane && !chordAtAft) continue;

                // Rejects an edge that runs mostly along X and is longer than half the Brep's
                // longest edge. Example: with a 4000-unit longest edge, a 3000-unit edge whose
                // ends differ by 2900 in X is dropped, while a 300-unit edge is kept.
                bool runsLengthwise = System.Math.Abs(ps.X - pe.X) > 0.5 * len;
                bool veryLongRun = len > 0.5 * maxEdgeLen;
                if (runsLengthwise && veryLongRun) continue;

                found.Add(edge.DuplicateCurve());
            }

            return found;
        }

        private static Curve[] OrderAndOrientAftLoop(Curve[] curves, double tolerance)
        {
            if (curves == null || curves.Length == 0) return curves;

            var pool = new List<Curve>();
            foreach (Curve c in curves)
                if (c != null && c.IsValid) pool.Add(c.DuplicateCurve());
            if (pool.Count == 0) return curves;

            // The chain starts from the curve with the highest midpoint Z. That fixes where the
            // boundary begins and matches the higher-first order of the closing curve.
            int startIndex = 0;
            double maxZ = double.MinValue;
            for (int i = 0; i < pool.Count; i++)
            {
                double z = pool[i].PointAtNormalizedLength(0.5).Z;
                if (z > maxZ) { maxZ = z; startIndex = i; }
            }

            var ordered = new List<Curve>();
            Curve current = pool[startIndex];
            pool.RemoveAt(startIndex);
            ordered.Add(current);

            // joinTol is max(tolerance × 10, 1). The nearest-end search stops once the best gap
            // exceeds 50 × joinTol. Example: tolerance 0.01 allows gaps up to 50 units.
            double joinTol = System.Math.Max(tolerance * 10.0, 1.0);
            while (pool.Count > 0)
            {
                Point3d tail = current.PointAtEnd;
                int bestIndex = -1;
                double bestDist = double.MaxValue;
                bool bestReverse = false;

                for (int i = 0; i < pool.Count; i++)
                {
                    Curve cand = pool[i];
                    double dStart = tail.DistanceTo(cand.PointAtStart);
                    double dEnd = tail.DistanceTo(cand.PointAtEnd);
                    // Both ends of each remaining curve are measured from the current tail. When
                    // the end is nearer, the curve is reversed so that its start follows the tail.
                    if (dStart < bestDist) { bestDist = dStart; bestIndex = i; bestReverse = false; }
                    if (dEnd < bestDist) { bestDist = dEnd; bestIndex = i; bestReverse = true; }
                }

                if (bestIndex < 0 || bestDist > joinTol * 50.0) break;

                current = pool[bestIndex];
                pool.RemoveAt(bestIndex);
                if (bestReverse) current.Reverse();
                ordered.Add(current);
            }

            // Curves that were never reached are appended at the end in their remaining pool
            // order, not dropped, so later join steps can still try them.
            ordered.AddRange(pool);
            return ordered.ToArray();
        }

        /// <summary>
        /// Build a planar transom from four boundary anchors and their mirror images.
        ///
        /// Boundary polyline (closed):
        ///   sheerAft → outerChineAft → innerChineAft → keelAft → innerChineAft_port
        ///   (mirrored about Y=keelAft.Y) → outerChineAft_port (mirrored) → sheerAft_port (mirrored) → sheerAft
        ///
        /// Finally we create a planar Brep from the closed NurbsCurve.
        /// The points are used as given; callers should run <see cref="CoplanariseAftPoints"/> first.
        /// </summary>
        public static Brep BuildPlanarTransom(
            Point3d sheerAft,
            Point3d outerChineAft,
            Point3d innerChineAft,
            Point3d keelAft,
            double tolerance = 0.01)
        {
            // Port points are reflected across the plane Y = keelAft.Y. Example: with keel Y 0,
            // sheer Y 300 maps to −300; with keel Y 10, it maps to −280. X and Z are unchanged.
            double clY = keelAft.Y;
            Point3d sheerPort = MirrorPointAboutTransomCl(sheerAft, clY);
            Point3d outerPort = MirrorPointAboutTransomCl(outerChineAft, clY);
            Point3d innerPort = MirrorPointAboutTransomCl(innerChineAft, clY);

            // Closed loop, mirrored about the keel centreline.
            var loop = new Polyline(new[]
            {
                sheerAft,
                outerChineAft,
                innerChineAft,
                keelAft,
                innerPort,
                outerPort,
                sheerPort,
                sheerAft         // closure
            });

            Curve nurbs = loop.ToNurbsCurve();

            // The world-YZ trimmed plane is tried first. Unlike the other builders, this one
            // throws InvalidOperationException when the planar-brep fallback also fails.
            Brep capped = TryWorldYzTrimmedPlane(nurbs, tolerance);
            if (capped != null) return capped;

            Brep[] caps = Brep.CreatePlanarBreps(nurbs, tolerance);
            if (caps == null || caps.Length == 0 || caps[0] == null || !caps[0].IsValid)
                throw new System.InvalidOperationException("Failed to build planar transom from aft curve endpoints.");
            return FinishPlanarTransom(caps[0], tolerance);
        }

        /// <summary>Planar cap from an arbitrary-length corner wreath (ordered cyclically).</summary>
        public static Brep BuildPlanarTransomFromCorners(IList<Point3d> corners, double tolerance)
        {
            // At least four corners must remain after duplicates within tolerance × 10 are merged.
            if (corners == null || corners.Count < 4) return null;

            var pts = DedupePoints(corners, tolerance * 10.0);
            if (pts.Count < 4) return null;

            if (Plane.FitPlaneToPoints(pts, out Plane fitPlane) == PlaneFitResult.Failure)
                return null;

            // Cyclic order around the fitted plane origin.
            Point3d center = fitPlane.Origin;
            var projected = new List<Point3d>(pts.Count);
            foreach (Point3d p in pts)
            {
                fitPlane.ClosestParameter(p, out double u, out double v);
                projected.Add(fitPlane.PointAt(u, v));
            }

            // Points are ordered by polar angle about the fitted plane origin, from −π to π
            // (Atan2), measured in the plane's own X and Y axes. Input order is therefore ignored.
            projected.Sort((a, b) =>
            {
                Vector3d va = a - center;
                Vector3d vb = b - center;
                double aa = System.Math.Atan2(va * fitPlane.YAxis, va * fitPlane.XAxis);
                double ab = System.Math.Atan2(vb * fitPlane.YAxis, vb * fitPlane.XAxis);
                return aa.CompareTo(ab);
            });

            // The first point is repeated so the polyline closes.
            projected.Add(projected[0]);

            Polyline poly = new Polyline(projected);
            Curve loop = poly.ToNurbsCurve();

            Brep trimmed = TryWorldYzTrimmedPlane(loop, tolerance);
            if (trimmed != null) return trimmed;

            Brep[] caps = Brep.CreatePlanarBreps(loop, tolerance);
            if (caps == null || caps.Length == 0 || caps[0] == null || !caps[0].IsValid)
                return null;
            return FinishPlanarTransom(caps[0], tolerance);
        }

        /// <summary>
        /// A world-YZ cap should have isocurves along world Y and world Z; otherwise it is rebuilt
        /// as a world-YZ trimmed plane from its outer loop.
        /// </summary>
        private static Brep FinishPlanarTransom(Brep cap, double tolerance)
        {
            // A missing or empty cap is returned unchanged. Only the first face is checked.
            if (cap == null || !cap.IsValid || cap.Faces.Count == 0)
                return cap;

            BrepFace face = cap.Faces[0];
            // The isocurve check uses max(tolerance, 0.01), so very small tolerances do not make
            // it impossible to pass.
            if (HasWorldYzIsos(face, System.Math.Max(tolerance, 0.01)))
                return cap;

            // Rebuild as a YZ cap from the outer loop.
            Curve outer = OuterLoop3d(face, tolerance);
            if (outer == null || !outer.IsClosed)
                return cap;
            // If the outer loop cannot be found or rebuilt, the original cap is returned. The
            // caller therefore always gets a usable Brep back.
            Brep yz = TryWorldYzTrimmedPlane(outer, tolerance);
            if (yz != null && yz.IsValid)
                return yz;
            return cap;
        }

        private static bool HasWorldYzIsos(Surface srf, double tol)
        {
            if (srf == null || !srf.IsValid) return false;
            // Takes the mid-domain isocurve in each parameter direction.
            Curve u0 = srf.IsoCurve(0, srf.Domain(1).Mid);
            Curve v0 = srf.IsoCurve(1, srf.Domain(0).Mid);
            if (u0 == null || v0 == null) return false;

            // One isocurve must stay within tol × 10 in Y while changing in Z, and the other the
            // reverse. Either pairing counts. Example: tol 0.01 sets the threshold at 0.1.
            bool u0YFlat = CoordSpan(u0, 1) <= tol * 10.0 && CoordSpan(u0, 2) > tol * 10.0;
            bool v0YFlat = CoordSpan(v0, 1) <= tol * 10.0 && CoordSpan(v0, 2) > tol * 10.0;
            bool u0ZFlat = CoordSpan(u0, 2) <= tol * 10.0 && CoordSpan(u0, 1) > tol * 10.0;
            bool v0ZFlat = CoordSpan(v0, 2) <= tol * 10.0 && CoordSpan(v0, 1) > tol * 10.0;

            return (u0YFlat && v0ZFlat) || (v0YFlat && u0ZFlat);
        }

        /// <summary>
        /// Span (max minus min) of one coordinate over 9 samples spaced evenly along the curve
        /// length: 0 is X, 1 is Y, anything else is Z.
        /// </summary>
        private static double CoordSpan(Curve c, int xyz)
        {
            if (c == null || !c.IsValid) return 0.0;
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i <= 8; i++)
            {
                Point3d p = c.PointAtNormalizedLength(i / 8.0);
                double v = xyz == 0 ? p.X : xyz == 1 ? p.Y : p.Z;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
            return hi - lo;
        }

        /// <summary>World-3D closed loop on a cap brep (prefers the face's outer loop).</summary>
        private static Curve OuterLoop3d(BrepFace face, double tolerance)
        {
            if (face == null) return null;
            double join = System.Math.Max(tolerance, 0.01);

            foreach (BrepLoop loop in face.Loops)
            {
                // Only outer loops are used. An open 3D loop curve is joined and kept only if the
                // join closes it.
                if (loop.LoopType != BrepLoopType.Outer) continue;
                Curve c = loop.To3dCurve();
                if (c == null || !c.IsValid) continue;
                if (c.IsClosed) return c;
                Curve[] parts = Curve.JoinCurves(new[] { c }, join);
                if (parts != null && parts.Length > 0 && parts[0] != null && parts[0].IsClosed)
                    return parts[0];
            }

            // If no usable outer loop is found, the face is duplicated and its outer naked edges
            // are joined with a looser gap of max(join × 10, 1).
            Brep tmp = face.DuplicateFace(false);
            if (tmp == null) return null;
            Curve[] edges = tmp.DuplicateNakedEdgeCurves(nakedOuter: true, nakedInner: false);
            if (edges == null || edges.Length == 0) return null;
            Curve[] joined = Curve.JoinCurves(edges, System.Math.Max(join * 10.0, 1.0));
            if (joined != null && joined.Length > 0 && joined[0] != null && joined[0].IsClosed)
                return joined[0];
            return null;
        }

        /// <summary>
        /// Plane through the source origin with X along world Y and Y along world Z, both projected
        /// into the source plane.
        /// </summary>
        private static bool TryWorldYzUvPlane(Plane source, out Plane uv)
        {
            uv = Plane.Unset;
            var n = source.Normal;
            if (!n.IsValid || !n.Unitize()) return false;

            // World Y and Z are projected into the source plane by removing their normal
            // components. The attempt fails when either is parallel to the normal, for example a
            // source normal along world Y.
            var vAxis = Vector3d.YAxis - n * (n * Vector3d.YAxis);
            var wAxis = Vector3d.ZAxis - n * (n * Vector3d.ZAxis);
            if (!vAxis.Unitize() || !wAxis.Unitize()) return false;

            // Keep the frame normal on the side of the source normal.
            if (Vector3d.CrossProduct(vAxis, wAxis) * n < 0.0)
                wAxis = -wAxis;

            uv = new Plane(source.Origin, vAxis, wAxis);
            return uv.IsValid;
        }

        /// <summary>Preferred transom plane from loop fit, else world-YZ through X centre.</summary>
        private static Plane SourcePlaneFromLoop(Curve closedLoop, double tolerance)
        {
            double joinTol = System.Math.Max(tolerance, 0.01);
            // Plane detection allows ten times max(tolerance, 0.01). A non-planar loop falls back
            // to the world-YZ plane through the middle of its X extent, with Y and Z origin zero.
            if (closedLoop.TryGetPlane(out Plane lp, joinTol * 10.0) && lp.IsValid)
                return lp;

            var bb = closedLoop.GetBoundingBox(true);
            if (!bb.IsValid) return Plane.Unset;
            double x = 0.5 * (bb.Min.X + bb.Max.X);
            return new Plane(new Point3d(x, 0.0, 0.0), Vector3d.XAxis);
        }

        private static Brep TryWorldYzTrimmedPlane(IList<Curve> edges, Plane preferred, double tolerance)
        {
            if (edges == null || edges.Count == 0) return null;
            // The curves are first turned into one closed loop, the aft-most closed chain. If that
            // works, the single-loop overload handles it with the same preferred plane.
            Curve joined = JoinAftLoop(edges is Curve[] arr ? arr : ToCurveArray(edges), tolerance);
            if (joined != null && joined.IsClosed)
                return TryWorldYzTrimmedPlane(joined, preferred, tolerance);

            // Without a closed loop, the frame comes from the preferred plane or from the first
            // curve's own plane. The loose curves are then passed to CreateTrimmedPlane as they
            // are.
            Plane src = preferred.IsValid ? preferred : Plane.Unset;
            if (!src.IsValid && edges[0] != null)
                edges[0].TryGetPlane(out src, System.Math.Max(tolerance, 0.01) * 10.0);
            if (!src.IsValid || !TryWorldYzUvPlane(src, out Plane uv))
                return null;

            try
            {
                // Any exception from CreateTrimmedPlane is treated as failure and null is
                // returned. This overload has no split fallback.
                Brep capped = Brep.CreateTrimmedPlane(uv, (IEnumerable<Curve>)edges);
                if (capped != null && capped.IsValid) return capped;
            }
            catch { /* not trimmable */ }

            return null;
        }

        private static Curve[] ToCurveArray(IList<Curve> edges)
        {
            var arr = new Curve[edges.Count];
            for (int i = 0; i < edges.Count; i++) arr[i] = edges[i];
            return arr;
        }

        private static Brep TryWorldYzTrimmedPlane(Curve closedLoop, double tolerance)
            => TryWorldYzTrimmedPlane(closedLoop, Plane.Unset, tolerance);

        private static Brep TryWorldYzTrimmedPlane(Curve closedLoop, Plane preferred, double tolerance)
        {
            if (closedLoop == null || !closedLoop.IsValid || !closedLoop.IsClosed)
                return null;

            // A valid preferred plane overrides the loop's own plane. The loop is then flattened
            // onto the world-aligned frame before trimming, and if projection fails the raw loop
            // is used.
            Plane src = preferred.IsValid ? preferred : SourcePlaneFromLoop(closedLoop, tolerance);
            if (!src.IsValid || !TryWorldYzUvPlane(src, out Plane uv))
                return null;

            Curve loop = Curve.ProjectToPlane(closedLoop, uv);
            if (loop == null || !loop.IsValid) loop = closedLoop;

            try
            {
                Brep capped = Brep.CreateTrimmedPlane(uv, loop);
                if (capped != null && capped.IsValid) return capped;
            }
            catch { /* CreateTrimmedPlane is picky; split fallback handles odd loops */ }

            // When CreateTrimmedPlane throws or gives an invalid Brep, the plane sheet is cut with
            // the loop instead.
            return TrySplitWorldYzSheet(uv, loop, System.Math.Max(tolerance, 0.01));
        }

        private static Brep TrySplitWorldYzSheet(Plane uv, Curve loop, double tolerance)
        {
            double minU = double.MaxValue, maxU = double.MinValue;
            double minV = double.MaxValue, maxV = double.MinValue;
            // Plane parameter bounds are found from 49 samples along the loop. A loop with almost
            // no extent in either direction is rejected.
            for (int i = 0; i <= 48; i++)
            {
                Point3d p = loop.PointAtNormalizedLength(i / 48.0);
                uv.ClosestParameter(p, out double u, out double v);
                if (u < minU) minU = u;
                if (u > maxU) maxU = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            if (maxU - minU < tolerance || maxV - minV < tolerance) return null;

            // The sheet is padded beyond the sampled bounds by max(tolerance × 100, 10). Example:
            // tolerance 0.01 pads 10 units on every side, so the loop lies inside the sheet.
            double pad = System.Math.Max(tolerance * 100.0, 10.0);
            var plane = new PlaneSurface(uv,
                new Interval(minU - pad, maxU + pad),
                new Interval(minV - pad, maxV + pad));
            Brep sheet = Brep.CreateFromSurface(plane);
            if (sheet == null || !sheet.IsValid) return null;

            Brep[] pieces;
            try
            {
                // Split exceptions return null rather than propagating to the caller.
                pieces = sheet.Split(new[] { loop }, tolerance);
            }
            catch
            {
                return null;
            }
            if (pieces == null || pieces.Length == 0) return null;

            // Pick the smallest piece whose centroid is not outside the loop; else the smallest piece.
            Brep best = null;
            double bestArea = double.MaxValue;
            Brep fallback = null;
            double fallbackArea = double.MaxValue;
            foreach (Brep part in pieces)
            {
                if (part == null || !part.IsValid) continue;
                var amp = Rhino.Geometry.AreaMassProperties.Compute(part);
                if (amp == null) continue;
                double area = amp.Area;
                if (area < fallbackArea)
                {
                    fallbackArea = area;
                    fallback = part;
                }
                // A piece qualifies when its area centroid is inside the loop or on it, tested in
                // the uv plane. The smallest qualifying piece wins, and the smallest piece overall
                // is used when none qualifies.
                bool isHole = loop.Contains(amp.Centroid, uv, tolerance) != PointContainment.Outside;
                if (isHole && area < bestArea)
                {
                    bestArea = area;
                    best = part;
                }
            }
            return best ?? fallback;
        }

        private static Brep CreatePlanarBrepFromBoundaryCurves(
            Curve[] loop,
            double tolerance,
            System.Func<Brep> fallback)
        {
            // Only the first joined curve is considered, and only if it is closed. Any other
            // joined pieces are ignored.
            Curve[] joined = Curve.JoinCurves(loop, tolerance);
            if (joined != null && joined.Length > 0 && joined[0].IsClosed)
            {
                Brep trimmed = TryWorldYzTrimmedPlane(joined[0], tolerance);
                if (trimmed != null) return trimmed;

                Brep[] caps = Brep.CreatePlanarBreps(joined[0], tolerance);
                if (caps != null && caps.Length > 0 && caps[0] != null && caps[0].IsValid)
                    return FinishPlanarTransom(caps[0], tolerance);
            }

            // Join tolerance widens from 2 to 100 times the base. The larger value is also used
            // for the cap, so small gaps between boundary pieces can still close.
            double[] mult = { 2.0, 5.0, 10.0, 25.0, 50.0, 100.0 };
            foreach (double k in mult)
            {
                Curve[] j2 = Curve.JoinCurves(loop, tolerance * k);
                if (j2 == null || j2.Length == 0 || !j2[0].IsClosed)
                    continue;
                Brep trimmed = TryWorldYzTrimmedPlane(j2[0], tolerance * k);
                if (trimmed != null) return trimmed;
                Brep[] caps2 = Brep.CreatePlanarBreps(j2[0], tolerance * k);
                if (caps2 != null && caps2.Length > 0 && caps2[0] != null && caps2[0].IsValid)
                    return FinishPlanarTransom(caps2[0], tolerance * k);
            }

            // World-YZ trimmed plane from the loose boundary curves.
            Brep axisAligned = TryWorldYzTrimmedPlane(loop, Plane.Unset, tolerance);
            if (axisAligned != null) return axisAligned;

            Brep[] capsNative = Brep.CreatePlanarBreps(loop, tolerance);
            if (capsNative != null && capsNative.Length > 0 && capsNative[0] != null && capsNative[0].IsValid)
                return FinishPlanarTransom(capsNative[0], tolerance);

            // The optional fallback runs last, and its result is still passed through
            // FinishPlanarTransom.
            Brep fb = fallback?.Invoke();
            if (fb == null) return null;
            return FinishPlanarTransom(fb, tolerance);
        }

        private static Brep FallbackTransomFromLoopEndpoints(Curve[] loop, double tolerance)
        {
            // Needs at least four boundary curves. Their start and end points, after merging
            // within tolerance × 10, become the corners for BuildPlanarTransomFromCorners.
            if (loop == null || loop.Length < 4) return null;
            var points = new List<Point3d>();
            foreach (Curve c in loop)
            {
                if (c == null || !c.IsValid) continue;
                points.Add(c.PointAtStart);
                points.Add(c.PointAtEnd);
            }
            points = DedupePoints(points, tolerance * 10.0);
            if (points.Count < 4) return null;
            return BuildPlanarTransomFromCorners(points, tolerance);
        }

        private static Curve[] ProjectCurvesToAftPlane(Curve[] loop, double aftX)
        {
            var aftPlane = new Plane(new Point3d(aftX, 0.0, 0.0), Vector3d.XAxis);
            // The projection transform is applied only when Curve.ProjectToPlane fails.
            var mirror = Transform.PlanarProjection(aftPlane);
            var flat = new Curve[loop.Length];
            for (int i = 0; i < loop.Length; i++)
            {
                Curve edge = loop[i];
                // Null or invalid entries are passed through in place, so the output stays
                // index-aligned with the input. BuildTransomFromHullAndDeckAft relies on this when
                // it reads slots 0 and 1.
                if (edge == null || !edge.IsValid) { flat[i] = edge; continue; }
                Curve c = Curve.ProjectToPlane(edge, aftPlane);
                if (c != null && c.IsValid) { flat[i] = c; continue; }
                var dup = edge.DuplicateCurve();
                dup.Transform(mirror);
                flat[i] = dup;
            }
            return flat;
        }

        private static Curve MirrorCurve(Curve source, Transform mirror)
        {
            var copy = source.DuplicateCurve();
            copy.Transform(mirror);
            return copy;
        }

        private static void OrientChain(Curve from, Curve to)
        {
            double dEndStart = from.PointAtEnd.DistanceTo(to.PointAtStart);
            double dEndEnd   = from.PointAtEnd.DistanceTo(to.PointAtEnd);
            if (dEndEnd < dEndStart) to.Reverse();
        }

        private static Point3d MirrorPointAboutTransomCl(Point3d p, double clY)
        {
            return new Point3d(p.X, 2.0 * clY - p.Y, p.Z);
        }
    }
}
