using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Build one transverse: bulkhead, floor or fuel.
    /// Floors and fuel members get an offset opening and are cut at the sole.
    /// </summary>
    public static class TransverseBuilder
    {
        /// <summary>How much bigger than the hull the blank is made, as a fraction.</summary>
        private const double BlankMargin = 0.25;

        /// <summary>
        /// A notch that removes more than this fraction of the plate's area is reported. Example:
        /// 2.0 m² before and 0.8 m² after is 60% removed, which is over 0.5, so a warning is given.
        /// </summary>
        private const double SuspiciousNotchFraction = 0.5;

        /// <summary>A second closed piece left by notching that is at least this fraction of the largest is reported as a possible severed member rather than a notch hole.</summary>
        private const double ComparableAreaFraction = 0.25;

        /// <summary>
        /// How far a trimmed boundary may sit from the station's plane before flattening it is reported.
        /// </summary>
        private const double SuspiciousOffPlaneMm = 5.0;

        /// <summary>
        /// The model's own absolute tolerance, or 0.01 when no document is open.
        /// </summary>
        public static double ResolveTolerance()
        {
            // With no open document, 0.01 is returned instead.
            var doc = Rhino.RhinoDoc.ActiveDoc;
            return doc != null ? doc.ModelAbsoluteTolerance : 0.01;
        }

        /// <summary>
        /// Build every member one station produces. A single-hull vessel gives one; a multihull gives one per hull,
        /// named per piece.
        /// </summary>
        public static List<TransverseMember> Build(
            Curve line, TransverseType type, Brep vessel, IList<Brep> stringerEnvelopes,
            TransverseConfig config, bool flip, double tolerance, IList<string> messages)
        {
            var built = new List<TransverseMember>();

            if (line == null || !line.IsValid)
            {
                Warn(messages, "A transverse curve is missing or invalid; skipped.");
                return built;
            }
            if (vessel == null || !vessel.IsValid)
            {
                Warn(messages, "No valid vessel Brep; nothing can be trimmed to it.");
                return built;
            }
            if (config == null)
                config = new TransverseConfig();

            // The tolerance has a floor of 0.01, so nothing below runs with a smaller value, even
            // when 0 is passed.
            double stol = Math.Max(tolerance, 0.01);
            var buildClock = System.Diagnostics.Stopwatch.StartNew();

            Plane plane;
            if (!TryVerticalPlane(line, stol, out plane, messages))
                return built;

            Point3d mid = line.PointAtNormalizedLength(0.5);

            // Midships is the middle of the hull, not of the station curve.
            var hullBox = vessel.GetBoundingBox(true);
            // When the hull box is invalid, the station's own X is used. This places the station
            // at midships, so the flange side in BuildFlangeBar is left as the plane normal.
            double midshipsMm = hullBox.IsValid ? (hullBox.Min.X + hullBox.Max.X) * 0.5 : mid.X;
            string baseName = SurfacePanelNaming.TransverseName(type, mid.X);

            // The blank is one large surface, cut against the hull.
            var blank = BuildBlank(plane, vessel, messages);
            // Timings are cumulative, so the blank time is read before any later stage starts.
            long msBlank = buildClock.ElapsedMilliseconds;
            if (blank == null)
                return built;

            var pieces = TrimToVessel(blank, vessel, baseName, stol, messages);
            long msTrim = buildClock.ElapsedMilliseconds - msBlank;
            if (pieces.Count == 0)
                return built;

            // A fuel member stops at the sole. Trimmed per piece.
            if (type == TransverseType.FL)
            {
                var stillOne = new List<Brep>();
                // A trim can return several pieces, or keep the untrimmed piece, so the list can
                // change length here.
                for (int i = 0; i < pieces.Count; i++)
                    stillOne.AddRange(TrimAtSole(pieces[i], config.SoleHeightMm, baseName, stol, messages));
                pieces = stillOne;
                if (pieces.Count == 0)
                    return built;
            }

            // A station crossing a multihull cuts every hull, and that gives one member per hull.
            if (pieces.Count > 1)
                Note(messages, baseName + ": the station crosses " + pieces.Count
                    + " hulls; one member built for each.");

            for (int i = 0; i < pieces.Count; i++)
            {
                // The pieces arrive ordered by centroid Y, so the index in each piece's name
                // follows the beam from low Y to high Y.
                var m = BuildMember(pieces[i], SurfacePanelNaming.PieceName(baseName, i, pieces.Count), type,
                    mid.X, midshipsMm, plane, vessel, stringerEnvelopes, config, flip, stol,
                    msBlank, msTrim, messages);
                if (m != null) built.Add(m);
            }
            return built;
        }

        /// <summary>The first member only, for callers that build one station at a time.</summary>
        public static TransverseMember BuildFirst(
            Curve line, TransverseType type, Brep vessel, IList<Brep> stringerEnvelopes,
            TransverseConfig config, bool flip, double tolerance, IList<string> messages)
        {
            // Every piece is still built, timed and logged. Only the first is returned.
            var all = Build(line, type, vessel, stringerEnvelopes, config, flip, tolerance, messages);
            return all.Count > 0 ? all[0] : null;
        }

        private static TransverseMember BuildMember(
            Brep plate, string name, TransverseType type, double stationMm, double midshipsMm, Plane plane,
            Brep vessel, IList<Brep> stringerEnvelopes, TransverseConfig config, bool flip, double stol,
            long msBlank, long msTrim, IList<string> messages)
        {
            // Per-stage timing, echoed on one line per member.
            var tClock = System.Diagnostics.Stopwatch.StartNew();
            long tLast = 0;
            // Each call returns the milliseconds since the previous call and then moves the marker
            // forward. The first call measures from the start of the member.
            System.Func<long> mark = delegate {
                long now = tClock.ElapsedMilliseconds;
                long d = now - tLast;
                tLast = now;
                return d;
            };

            var member = new TransverseMember
            {
                Type = type,
                StationMm = stationMm,
                MidshipsMm = midshipsMm,
                Plane = plane,
                Name = name
            };

            member.Boundary = FlattenToPlane(OuterBoundary(plate), plane, stol, member.Name, messages);

            long tOpening = 0, tNotch = 0, tSole = 0, tFinish = 0, tStiff = 0;

            // Frames and bulkheads: no opening. A bulkhead is notched to every stringer.
            if (type == TransverseType.FR || type == TransverseType.BH)
            {
                // Frames and bulkheads have no opening stage, so their surface time is blank plus
                // trim.
                member.MsSurface = msBlank + msTrim;
                if (type == TransverseType.BH)
                {
                    // The curve path is the default. Only the environment switch read into
                    // ForceBrepNotch selects the Brep path.
                    bool useCurveCut = !ForceBrepNotch;
                    if (useCurveCut)
                    {
                        var cut = NotchPlateByCurves(plate, member.Boundary, plane, stringerEnvelopes, config,
                            null, member.Name, stol, messages, false);
                        if (cut != null)
                        {
                            plate = cut;
                            // Boundary is read again from the rebuilt plate so that it follows the
                            // ratholes and notches.
                            member.Boundary = FlattenToPlane(OuterBoundary(plate), plane, stol, member.Name, messages);
                        }
                    }
                    else
                    {
                        plate = CutRatholes(plate, member.Boundary, plane, config, member.Name, stol, messages);
                        plate = Notch(plate, stringerEnvelopes, config, member.Name, stol, messages);
                    }
                    tNotch = mark();
                    member.MsNotch = tNotch;
                }
                // Finish may turn the plate into a solid. Stiffeners are built on member.Plate, so
                // a laminate member receives them on the solid.
                member.Plate = Finish(plate, member, config, stol, messages);
                tFinish = mark();
                BuildStiffeners(member, config, vessel, flip, stol, messages);
                tStiff = mark();
                // Measured on the surface plate, not the thickened solid, so a laminate member's
                // edge is a single outline.
                MeasureEdges(member, plate);
                member.WeightKg = EstimateWeight(member, config);
                StructureTiming.Line(messages, member.Name,
                    "blank=" + msBlank + "ms trim=" + msTrim + "ms notch=" + tNotch + "ms finish=" + tFinish
                    + "ms stiff=" + tStiff + "ms total=" + tClock.ElapsedMilliseconds + "ms");
                return member;
            }

            // Floor / fuel: full height, with offset openings. A fuel member's opening is not lifted by the deck offset.
            var opening = BuildOpening(member.Boundary, plane, config, stol, messages, type != TransverseType.FL);

            // A fuel member is already trimmed at the sole, so its opening is kept as built; any other member has its
            // opening closed at the sole.
            var parts = new List<Curve>();
            if (opening != null)
            {
                if (type == TransverseType.FL)
                {
                    parts.Add(opening);
                }
                else
                {
                    parts.AddRange(CloseOpeningAtSole(opening, plane, config.SoleHeightMm, true,
                        config.CornerRadiusMm, stol, member.Name, messages));
                }
            }

            // This is passed on as skipSolePlane. Only a fuel member, whose plate was cut at the
            // sole, drops the rathole corners that lie on that cut.
            bool trimOpenings = (type == TransverseType.FL);

            // Curve notching builds the plate once from its loops; a refusal keeps the original plate.
            if (!ForceBrepNotch)
            {
                tOpening = mark();
                var cut = NotchPlateByCurves(plate, member.Boundary, plane, stringerEnvelopes,
                    config, parts, member.Name, stol, messages, trimOpenings);
                if (cut != null)
                {
                    plate = cut;
                    // Openings are recorded only when the rebuild succeeded. An uncut plate has no
                    // holes, so none are listed.
                    member.Openings.AddRange(parts);
                    member.Boundary = FlattenToPlane(OuterBoundary(plate), plane, stol, member.Name, messages);
                }
                else
                    Warn(messages, member.Name + ": the curve notching could not rebuild this member; it is left uncut rather than dropped.");
                tNotch = mark();
                member.MsNotch = tNotch;
            }
            else
            {
                foreach (var loop in parts)
                {
                    // A loop that fails to cut is neither applied nor recorded. The plate carries
                    // on from its last good state.
                    var trimmed = RemoveInside(plate, loop, plane, member.Name, stol, messages);
                    if (trimmed != null)
                    {
                        plate = trimmed;
                        member.Openings.Add(loop);
                    }
                    else
                        Warn(messages, member.Name + ": a centre cutout did not cut; that part of the member is left solid.");
                }

                tOpening = mark();

                plate = CutRatholes(plate, member.Boundary, plane, config, member.Name, stol, messages,
                    trimOpenings);
                plate = Notch(plate, stringerEnvelopes, config, member.Name, stol, messages);
                tNotch = mark();
                member.MsNotch = tNotch;
            }

            if (member.Openings.Count > 0)
            {
                // Sorted by perimeter, longest first, so Opening becomes the loop with the longest
                // perimeter.
                member.Openings.Sort(delegate(Curve a, Curve b) { return b.GetLength().CompareTo(a.GetLength()); });
                member.Opening = member.Openings[0];
            }

            // Unlike frames and bulkheads, the surface time here includes the opening stage.
            member.MsSurface = msBlank + msTrim + tOpening;
            member.Plate = Finish(plate, member, config, stol, messages);
            tFinish = mark();

            // Flanges follow member.Openings and the surface plate, not the thickened one.
            BuildFlanges(member, plate, config, stol, messages);
            tStiff = mark();

            MeasureEdges(member, plate);
            member.WeightKg = EstimateWeight(member, config);

            StructureTiming.Line(messages, member.Name,
                "blank=" + msBlank + "ms trim=" + msTrim + "ms opening=" + tOpening + "ms notch=" + tNotch + "ms sole=" + tSole
                + "ms finish=" + tFinish + "ms flange=" + tStiff + "ms total=" + tClock.ElapsedMilliseconds + "ms");
            return member;
        }

        /// <summary>Outer and inner edge length, for the quote. Zero on either reads as &quot;not measured&quot;.</summary>
        private static void MeasureEdges(TransverseMember member, Brep plate)
        {
            if (member == null)
                return;
            var outer = OuterBoundary(plate);
            member.OuterEdgeLengthMm = outer != null && outer.IsValid ? outer.GetLength() : 0.0;
            double inner = 0.0;
            foreach (var c in member.Openings)
                if (c != null && c.IsValid)
                    inner += c.GetLength();
            member.InnerEdgeLengthMm = inner;
        }

        /// <summary>
        /// The sole: a horizontal blank at Sole Height, trimmed to the vessel.
        /// </summary>
        public static List<Brep> BuildSole(Brep vessel, TransverseConfig config, double tolerance, IList<string> messages)
        {
            if (vessel == null || !vessel.IsValid)
            {
                Warn(messages, "Sole: no valid vessel Brep.");
                return new List<Brep>();
            }
            if (config == null)
                return new List<Brep>();

            double stol = Math.Max(tolerance, 0.01);
            double z = config.SoleHeightMm;

            var box = vessel.GetBoundingBox(true);
            if (!box.IsValid)
            {
                Warn(messages, "Sole: the vessel has no valid bounding box.");
                return new List<Brep>();
            }
            // The sole must lie strictly inside the vessel's Z range by at least the tolerance. A
            // sole at the keel or deck height is refused.
            if (z <= box.Min.Z + stol || z >= box.Max.Z - stol)
            {
                Warn(messages, "Sole: Sole Height Z" + z.ToString("F0") + " is outside the vessel (Z"
                    + box.Min.Z.ToString("F0") + " to Z" + box.Max.Z.ToString("F0") + "); no sole built.");
                return new List<Brep>();
            }

            // A plane with a Z normal is horizontal at the sole height. The same blank and trim
            // code as the stations then applies.
            var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
            var blank = BuildBlank(plane, vessel, messages);
            if (blank == null)
                return new List<Brep>();

            return TrimToVessel(blank, vessel, "Sole", stol, messages);
        }

        /// <summary>
        /// A vertical plane through a station curve, taken from its two ends.
        /// </summary>
        public static bool TryVerticalPlane(Curve line, double tolerance, out Plane plane, IList<string> messages)
        {
            plane = Plane.Unset;
            Point3d a = line.PointAtStart;
            Point3d b = line.PointAtEnd;

            // The run is flattened to plan, so a sloping station curve does not tilt the plane.
            var run = new Vector3d(b.X - a.X, b.Y - a.Y, 0);
            // Unitize fails on a zero vector, which is what a curve whose ends share X and Y
            // gives.
            if (!run.Unitize() || run.Length <= 0.0)
            {
                Warn(messages, "A transverse curve has no horizontal run - it is vertical in plan, so no plane can be built through it.");
                return false;
            }

            // The X axis lies along the run in plan and the Y axis points straight up. The plane
            // is therefore vertical, and its local Y is height.
            plane = new Plane(a, run, Vector3d.ZAxis);
            if (!plane.IsValid)
            {
                Warn(messages, "A transverse curve gave an invalid plane; skipped.");
                return false;
            }

            // Check the rest of the curve too, so a curved section is reported rather than silently treated as planar.
            double worst = 0.0;
            // 13 samples at twelfths of the length, both ends included.
            for (int i = 0; i <= 12; i++)
            {
                Point3d p = line.PointAtNormalizedLength(i / 12.0);
                worst = Math.Max(worst, Math.Abs(plane.DistanceTo(p)));
            }
            // The allowed deviation is ten times the tolerance, but never under 1 mm. With
            // tolerance 0.01 that is 1 mm, and with 0.5 it is 5 mm. The curve is only reported,
            // never rejected.
            if (worst > Math.Max(tolerance * 10.0, 1.0))
                Warn(messages, "A transverse curve is not planar (out by " + worst.ToString("F1")
                    + " mm); its plane is taken from the two ends and the curve between them is ignored.");

            return true;
        }

        /// <summary>
        /// One plane surface, bigger than the hull, centred on the vessel box's centre projected into the plane.
        /// It is split by the hull afterwards.
        /// </summary>
        public static Brep BuildBlank(Plane plane, Brep vessel, IList<string> messages)
        {
            var box = vessel.GetBoundingBox(true);
            if (!box.IsValid)
            {
                Warn(messages, "The vessel has no valid bounding box.");
                return null;
            }
            // side is a half-width, because the surface runs from -side to side. Example: a 10 m
            // box diagonal gives side 12.5 m, so the square is 25 m across.
            double side = box.Diagonal.Length * (1.0 + BlankMargin);
            if (side <= 0.0)
            {
                Warn(messages, "The vessel bounding box is empty.");
                return null;
            }

            Point3d center = box.Center;
            Point3d local;
            plane.RemapToPlaneSpace(center, out local);

            // The square is centred on the hull box's centre projected into the plane, not on the
            // plane's origin (the curve's start). This keeps the hull inside the square wherever
            // the station curve begins.
            var squarePlane = new Plane(plane) { Origin = plane.PointAt(local.X, local.Y) };

            var srf = new PlaneSurface(squarePlane, new Interval(-side, side), new Interval(-side, side));
            var blank = srf.ToBrep();
            if (blank == null || !blank.IsValid)
            {
                Warn(messages, "Could not build the blank surface for a transverse member.");
                return null;
            }
            return blank;
        }

        /// <summary>
        /// Split the blank by the vessel and keep every piece that lies inside it, so each hull of a multihull
        /// gives its own piece. A station that misses the hull produces nothing.
        /// </summary>
        public static List<Brep> TrimToVessel(Brep blank, Brep vessel, string name, double tolerance,
                                              IList<string> messages)
        {
            double stol = Math.Max(tolerance, 0.01);

            double preArea = AreaOf(blank);
            var tr = System.Diagnostics.Stopwatch.StartNew();
            // Splitting by the vessel gives pieces inside and outside the hull. Which pieces are
            // kept is decided below by sampling, not by order.
            var pieces = blank.Split(vessel, stol);
            long msSplit = tr.ElapsedMilliseconds;
            if (pieces == null || pieces.Length == 0)
            {
                StructureTiming.Line(messages, name + ".trim",
                    "splitMs=" + msSplit + " pieces=0");
                Warn(messages, name + ": the vessel did not cut the blank (Brep.Split returned nothing). "
                    + "The station is probably clear of the hull, or the vessel is not closed.");
                return new List<Brep>();
            }

            var inside = new List<Brep>();
            for (int i = 0; i < pieces.Length; i++)
            {
                // A piece is kept when most of its samples are strictly inside the vessel. Points
                // on the hull skin do not count as inside.
                if (pieces[i] != null && pieces[i].IsValid && IsInside(pieces[i], vessel, stol))
                    inside.Add(pieces[i]);
            }

            long msInside = tr.ElapsedMilliseconds - msSplit;
            StructureTiming.Line(messages, name + ".trim",
                "splitMs=" + msSplit + " insideMs=" + msInside + " pieces=" + pieces.Length + " kept=" + inside.Count);

            if (inside.Count == 0)
            {
                Warn(messages, name + ": the blank was cut into " + pieces.Length
                    + " pieces but none lie inside the vessel; skipped.");
                return new List<Brep>();
            }

            double total = 0.0;
            var result = new List<Brep>();
            for (int i = 0; i < inside.Count; i++)
            {
                var b = inside[i];
                // A piece with several faces is cut down to its largest face here. Any smaller
                // faces are discarded.
                if (b.Faces.Count > 1)
                {
                    // One member is one panel: only the largest face is kept.
                    var single = LargestFace(b);
                    if (single != null && single.IsValid)
                    {
                        Warn(messages, name + ": one piece trimmed to " + b.Faces.Count
                            + " faces; only the largest is kept.");
                        b = single;
                    }
                }
                double area = AreaOf(b);
                if (area <= 0)
                    continue;
                total += area;
                result.Add(b);
            }

            if (result.Count == 0)
            {
                Warn(messages, name + ": the trimmed member has no area; skipped.");
                return result;
            }

            // An unchanged blank means the trim split nothing. Better to skip than to bake a member at full panel size.
            if (preArea > 0.0 && total >= preArea * 0.999)
            {
                Warn(messages, name + ": the trimmed member is the same area as the untrimmed blank, "
                    + "so the trim did not happen. Skipped rather than baked at full size.");
                result.Clear();
                return result;
            }

            // Ordered across the beam, so a multihull's members come out in order.
            result.Sort(delegate(Brep a, Brep b) { return CentroidY(a).CompareTo(CentroidY(b)); });

            return result;
        }

        /// <summary>Y of a piece's centroid, for ordering a multihull's members across the beam.</summary>
        private static double CentroidY(Brep brep)
        {
            // When area properties are unavailable, the box centre is used, and 0 when even the
            // box is invalid.
            var mp = AreaMassProperties.Compute(brep);
            if (mp != null && mp.Centroid.IsValid)
                return mp.Centroid.Y;
            var box = brep.GetBoundingBox(true);
            return box.IsValid ? box.Center.Y : 0.0;
        }

        /// <summary>
        /// The cutout as a curve, offset inward by Hull Offset and optionally lifted by the difference to Deck Offset.
        /// A zero Hull Offset means no cutout.
        /// </summary>
        /// <remarks>
        /// Offset, then lift, then simplify, then fillet the corners when a corner radius is set.
        /// </remarks>
        public static Curve BuildOpening(Curve boundary, Plane plane, TransverseConfig config,
                                         double tolerance, IList<string> messages,
                                         bool applyDeckLift = true)
        {
            if (boundary == null || !boundary.IsValid || !boundary.IsClosed)
                return null;
            // A zero or negative Hull Offset means no cutout. This is not treated as an error.
            if (config.HullOffsetMm <= 0.0)
                return null;

            double stol = Math.Max(tolerance, 0.01);
            var cut = OffsetInward(boundary, plane, config.HullOffsetMm, stol);
            if (cut == null)
            {
                Warn(messages, "The cutout offset of " + config.HullOffsetMm.ToString("F0")
                    + " mm did not produce a curve - it may be wider than the member. No cutout.");
                return null;
            }

            if (applyDeckLift)
            {
                // The lift is the difference of the two offsets. Example: Hull Offset 80 and Deck
                // Offset 50 raise the cutout 30 mm, and 50 against 80 lowers it 30 mm.
                double dz = config.HullOffsetMm - config.DeckOffsetMm;
                // A near-zero lift is skipped rather than translating by a negligible amount.
                if (Math.Abs(dz) > 2.3283064365386963e-10)
                    cut.Translate(new Vector3d(0, 0, dz));
            }

            // When Simplify returns null or an invalid curve, the unsimplified offset is kept.
            var smooth = cut.Simplify(CurveSimplifyOptions.All, stol, 0.017453292519943295);
            if (smooth != null && smooth.IsValid)
                cut = smooth;

            // Square corners to a fillet when asked.
            if (config.CornerRadiusMm > 0.0)
            {
                var rounded = Curve.CreateFilletCornersCurve(cut, config.CornerRadiusMm, stol, 0.017453292519943295);
                if (rounded != null && rounded.IsValid)
                    cut = rounded;
                else
                    Warn(messages, "Corner radius " + config.CornerRadiusMm.ToString("F0")
                        + " mm could not be applied; the cutout keeps sharp corners. A radius "
                        + "larger than the shortest side cannot be filleted.");
            }

            // Any step above that leaves an open curve means no cutout.
            if (!cut.IsClosed)
                return null;
            return cut;
        }

        /// <summary>
        /// The curve offset INWARD by this many millimetres, with no deck lift applied.
        /// </summary>
        /// <remarks>
        /// The curve is offset both ways; the valid closed curve with the smallest enclosed area that is still
        /// smaller than the original is the inset one.
        /// </remarks>
        public static Curve OffsetInward(Curve boundary, Plane plane, double distance, double tolerance)
        {
            if (boundary == null || distance <= 0.0)
                return null;

            double stol = Math.Max(tolerance, 0.01);
            double outerArea = AreaOfCurve(boundary, stol);

            Curve inset = null;
            double insetArea = double.MaxValue;

            // Both offset directions are tried. The area test below decides which result is the
            // inset, so the sign never has to match the curve's direction.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Curve[] pieces = boundary.Offset(plane, distance * sign, stol, CurveOffsetCornerStyle.Sharp);
                if (pieces == null)
                    continue;

                for (int i = 0; i < pieces.Length; i++)
                {
                    var offsetCurve = pieces[i];
                    if (offsetCurve == null || !offsetCurve.IsValid || !offsetCurve.IsClosed)
                        continue;

                    double area = AreaOfCurve(offsetCurve, stol);
                    // Outward offsets enclose more area than the original and are dropped, and so
                    // are zero-area loops. Example: a 4 m² boundary gives a 3.2 m² inset and a 4.9
                    // m² outset, and only the inset passes.
                    if (area <= 0.0 || area >= outerArea)
                        continue;

                    // When an offset falls apart into several closed loops, the smallest valid one
                    // is returned and the others are lost.
                    if (area < insetArea)
                    {
                        insetArea = area;
                        inset = offsetCurve;
                    }
                }
            }

            return inset;
        }

        /// <summary>
        /// Cut a closed opening at the sole and keep the part on the wanted side, closed along the cut.
        /// An opening wholly on one side is kept or dropped as it stands.
        /// </summary>
        public static List<Curve> CloseOpeningAtSole(Curve opening, Plane plane, double soleZ, bool keepAbove,
                                                     double cornerRadiusMm, double tolerance, string name,
                                                     IList<string> messages)
        {
            var result = new List<Curve>();
            if (opening == null || !opening.IsValid || !opening.IsClosed)
            {
                if (opening != null) result.Add(opening);
                return result;
            }

            double stol = Math.Max(tolerance, 0.01);
            var box = opening.GetBoundingBox(true);
            if (!box.IsValid)
            {
                result.Add(opening);
                return result;
            }

            // Entirely on one side: nothing to cut, and nothing to close.
            if (box.Min.Z >= soleZ - stol)
            {
                if (keepAbove) result.Add(opening);
                return result;
            }
            if (box.Max.Z <= soleZ + stol)
            {
                if (!keepAbove) result.Add(opening);
                return result;
            }

            var regions = Brep.CreatePlanarBreps(opening, stol);
            if (regions == null || regions.Length == 0)
            {
                Warn(messages, name + ": the cutout could not be read as a region to cut at Sole Height; kept as built.");
                result.Add(opening);
                return result;
            }

            // The normal points away from the side to keep. The centre-height check below still
            // drops any piece that ends up on the wrong side.
            var cutPlane = new Plane(new Point3d(0, 0, soleZ), keepAbove ? -Vector3d.ZAxis : Vector3d.ZAxis);
            var pieces = new List<Curve>();

            for (int r = 0; r < regions.Length; r++)
            {
                if (regions[r] == null || !regions[r].IsValid)
                    continue;

                var parts = regions[r].Trim(cutPlane, stol);
                if (parts == null || parts.Length == 0)
                    continue;

                for (int p = 0; p < parts.Length; p++)
                {
                    var part = parts[p];
                    if (part == null || !part.IsValid)
                        continue;

                    var partBox = part.GetBoundingBox(true);
                    if (!partBox.IsValid)
                        continue;

                    // Keep the piece that lies on the wanted side of the cut.
                    if (keepAbove ? partBox.Center.Z < soleZ : partBox.Center.Z > soleZ)
                        continue;

                    // The outer loop of each kept face is the closed opening.
                    for (int f = 0; f < part.Faces.Count; f++)
                    {
                        // Only outer loops are taken. A region built from one opening curve has no
                        // inner loops to lose.
                        var outerLoop = part.Faces[f].OuterLoop;
                        if (outerLoop == null)
                            continue;
                        var boundary = outerLoop.To3dCurve();
                        if (boundary == null || !boundary.IsValid || !boundary.IsClosed || AreaOfCurve(boundary, stol) <= 0.0)
                            continue;
                        pieces.Add(boundary);
                    }
                }
            }

            if (pieces.Count == 0)
            {
                Warn(messages, name + ": nothing of the cutout survives the cut at Sole Height Z"
                    + soleZ.ToString("F0") + "; the member is left solid there.");
                return result;
            }

            // Clean every piece.
            for (int i = 0; i < pieces.Count; i++)
            {
                Curve piece = pieces[i];
                var simplified = piece.Simplify(CurveSimplifyOptions.All, stol, 0.017453292519943295);
                if (simplified != null && simplified.IsValid && simplified.IsClosed)
                    piece = simplified;

                if (cornerRadiusMm > 0.0)
                {
                    var filleted = Curve.CreateFilletCornersCurve(piece, cornerRadiusMm, stol, 0.017453292519943295);
                    if (filleted != null && filleted.IsValid && filleted.IsClosed)
                        piece = filleted;
                }

                result.Add(piece);
            }

            if (result.Count > 1)
                Note(messages, name + ": the cutout closes at the sole as " + result.Count
                    + " separate holes, one per hull.");

            return result;
        }

        /// <summary>
        /// Split an opening that is much wider than Hull Offset into two holes either side of its midpoint.
        /// </summary>
        /// <remarks>
        /// Only openings wider than 20 x Hull Offset are split; the two halves stand Hull Offset apart.
        /// </remarks>
        public static List<Curve> SplitOpeningAtMidspan(Curve opening, Plane plane, double soleWidthMm,
                                                        double hullOffsetMm, double tolerance,
                                                        string name, IList<string> messages)
        {
            var result = new List<Curve>();
            if (opening == null)
                return result;
            if (!opening.IsValid || !opening.IsClosed || hullOffsetMm <= 0.0)
            {
                result.Add(opening);
                return result;
            }

            double stol = Math.Max(tolerance, 0.01);

            // Example: a Hull Offset of 50 splits only openings wider than 1000 mm. Zero or
            // negative widths are never split.
            if (soleWidthMm <= 0.0 || soleWidthMm <= hullOffsetMm * 20.0)
            {
                result.Add(opening);
                return result;
            }

            // The cut is measured from the centre of the curve's bounding box in the member's plane.
            Point3d localMid;
            plane.RemapToPlaneSpace(opening.GetBoundingBox(true).Center, out localMid);
            double cutX = localMid.X;
            // The two cuts sit half a Hull Offset either side of the centre. Example: a Hull
            // Offset of 50 cuts at -25 and +25, leaving 50 mm of plate between the holes.
            double half = hullOffsetMm * 0.5;

            var left  = CutOpeningSide(opening, plane, cutX - half, true,  stol, name, messages);
            var right = CutOpeningSide(opening, plane, cutX + half, false, stol, name, messages);

            if (left == null || right == null)
            {
                Warn(messages, name + ": the opening at Sole Height is wider than Hull Offset x 20 ("
                    + soleWidthMm.ToString("F0") + " mm) but could not be split into two holes; left as one.");
                result.Add(opening);
                return result;
            }

            result.Add(left);
            result.Add(right);
            return result;
        }

        /// <returns>The half of the opening on the given side of the cut, closed, or null when the cut removes it all</returns>
        private static Curve CutOpeningSide(Curve opening, Plane plane, double cutLocalX, bool keepLeft,
                                            double tolerance, string name, IList<string> messages)
        {
            // The cutting plane stands across the member's X axis at the given local X.
            var at = plane.PointAt(cutLocalX, 0.0);
            // This is a point-and-normal plane whose normal is the member's X axis, so it stands
            // across the member at that X.
            var cutPlane = new Plane(at, plane.XAxis);

            var hits = Intersection.CurvePlane(opening, cutPlane, tolerance);
            if (hits == null || hits.Count < 2)
                return null;

            var cuts = new List<double>();
            for (int i = 0; i < hits.Count; i++)
                cuts.Add(hits[i].ParameterA);
            cuts.Sort();

            // Only the lowest and highest hit parameters are used. When there are more than two
            // crossings, the middle ones do not split the curve.
            var pieces = opening.Split(new[] { cuts[0], cuts[cuts.Count - 1] });
            if (pieces == null || pieces.Length == 0)
                return null;

            Curve keep = null;
            double keepLength = -1.0;
            for (int i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                if (piece == null || !piece.IsValid)
                    continue;

                Point3d local;
                plane.RemapToPlaneSpace(piece.PointAtNormalizedLength(0.5), out local);

                // The side is judged at the piece's midpoint by length. A midpoint exactly on the
                // cut counts as left.
                bool isLeft = local.X <= cutLocalX;
                if (isLeft != keepLeft)
                    continue;

                // The longest piece on the wanted side of the cut.
                double len = piece.GetLength();
                if (len > keepLength)
                {
                    keepLength = len;
                    keep = piece;
                }
            }

            if (keep == null)
                return null;

            // Closed with a straight chord along the cut.
            var chord = new LineCurve(keep.PointAtStart, keep.PointAtEnd);
            var closed = Curve.JoinCurves(new Curve[] { keep, chord }, tolerance);
            if (closed == null || closed.Length == 0 || !closed[0].IsClosed)
            {
                Warn(messages, name + ": a midspan split line did not close cleanly.");
                return null;
            }
            return closed[0];
        }

        private static bool ResolveForceBrepNotch()
        {
            try
            {
                // Only the value "brep", in any case and ignoring surrounding spaces, forces the
                // Brep path. Any other value, or none, keeps the curve path.
                string value = Environment.GetEnvironmentVariable("RALVONIX_NOTCH");
                return !string.IsNullOrEmpty(value)
                       && value.Trim().Equals("brep", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Reading the environment can throw, for example without permission. The curve
                // path is then used.
                return false;
            }
        }
        /// <summary>
        /// Read once when the type is first used. Changing the variable later has no effect in the
        /// same process.
        /// </summary>
        private static readonly bool ForceBrepNotch = ResolveForceBrepNotch();

        /// <summary>
        /// True when the Brep notching path is forced through the environment instead of the curve notching.
        /// </summary>
        public static bool UsesBrepNotching { get { return ForceBrepNotch; } }

        /// <summary>
        /// Rebuild a plate from curves: ratholes on the outer boundary, stringer sections cut out of it, and the
        /// given openings added as inner loops. Returns null when no single plate can be built.
        /// </summary>
        public static Brep NotchPlateByCurves(Brep plate, Curve boundary, Plane plane, IList<Brep> envelopes,
                                              TransverseConfig config, IList<Curve> openings, string name,
                                              double tolerance, IList<string> messages, bool skipSolePlane)
        {
            if (plate == null || boundary == null || !boundary.IsValid || !boundary.IsClosed)
                return null;

            double stol = Math.Max(tolerance, 0.01);
            // The order is ratholes on the outer curve, then the stringer difference, then
            // openings. Rathole circles are therefore in the outline before the sections are
            // subtracted.
            var outer = CutRatholesOnCurve(boundary, plane, config, name, stol, messages, skipSolePlane);

            var innerLoops = new List<Curve>();
            var sections = EnvelopeSections(plate, envelopes, plane, name, stol, messages);
            if (sections.Count > 0)
                outer = NotchByCurves(outer, sections, plane, name, stol, innerLoops, messages);

            // Openings join as inner loops after the difference, so the stringer sections are
            // subtracted from the outer curve only.
            if (openings != null)
                for (int i = 0; i < openings.Count; i++)
                    if (openings[i] != null && openings[i].IsValid && openings[i].IsClosed)
                        innerLoops.Add(openings[i]);

            return AssemblePlate(outer, innerLoops, name, stol, messages);
        }

        /// <summary>
        /// The closed sections of every stringer envelope that reaches the plate, cut by the member's plane.
        /// </summary>
        public static List<Curve> EnvelopeSections(Brep plate, IList<Brep> envelopes, Plane plane, string name,
                                                   double tolerance, IList<string> messages)
        {
            var sections = new List<Curve>();
            if (plate == null || envelopes == null || envelopes.Count == 0)
                return sections;

            double stol = Math.Max(tolerance, 0.01);
            int boxSkipped = 0;
            int open = 0;

            for (int i = 0; i < envelopes.Count; i++)
            {
                var e = envelopes[i];
                if (e == null || !e.IsValid)
                    continue;

                // Envelopes whose boxes clearly miss the plate are counted and skipped before the
                // more costly plane intersection.
                if (!BoxesTouch(plate, e, stol))
                {
                    boxSkipped++;
                    continue;
                }

                Curve[] hit;
                Point3d[] pts;
                if (!Intersection.BrepPlane(e, plane, stol, out hit, out pts) || hit == null)
                    continue;

                for (int j = 0; j < hit.Length; j++)
                {
                    var c = hit[j];
                    if (c == null || !c.IsValid)
                        continue;
                    // Open sections are counted and reported, never closed or guessed at.
                    if (!c.IsClosed)
                        open++;
                    else
                        sections.Add(c);
                }
            }

            if (open > 0)
                Warn(messages, name + ": " + open + " stringer section" + (open == 1 ? "" : "s")
                    + " did not come back closed and were skipped; the station may just graze the end of an envelope.");

            StructureTiming.Line(messages, name + ".sections",
                "env=" + envelopes.Count + " boxSkip=" + boxSkipped + " open=" + open + " sections=" + sections.Count);
            return sections;
        }

        /// <summary>
        /// Cut a set of closed profiles out of a member's outer curve with a curve boolean difference.
        /// The largest closed result is the new outer curve; any other closed results are added to
        /// <paramref name="innerLoops"/>. On failure the outer curve is returned unchanged.
        /// </summary>
        public static Curve NotchByCurves(Curve outer, IList<Curve> sections, Plane plane, string name,
                                          double tolerance, List<Curve> innerLoops, IList<string> messages)
        {
            if (outer == null || !outer.IsValid || !outer.IsClosed)
                return outer;
            if (sections == null || sections.Count == 0)
                return outer;

            double stol = Math.Max(tolerance, 0.01);
            double preArea = AreaOfCurve(outer, stol);
            double preLen = outer.GetLength();

            var result = Curve.CreateBooleanDifference(outer, sections, stol);
            if (result == null || result.Length == 0)
            {
                Warn(messages, name + ": the stringer sections did not cut the outer curve - the boolean difference "
                    + "returned nothing. The member is left unnotched rather than guessed at.");
                return outer;
            }

            var usable = new List<Curve>();
            for (int i = 0; i < result.Length; i++)
                if (result[i] != null && result[i].IsValid && result[i].IsClosed)
                    usable.Add(result[i]);

            if (usable.Count == 0)
            {
                Warn(messages, name + ": notching produced no closed curve; the member is left unnotched.");
                return outer;
            }

            // The biggest is the outer curve.
            usable.Sort(delegate(Curve a, Curve b)
            {
                // Sorted by area, largest first. The area is recomputed on every comparison.
                return AreaOfCurve(b, stol).CompareTo(AreaOfCurve(a, stol));
            });
            Curve keeper = usable[0];
            double keeperArea = AreaOfCurve(keeper, stol);
            for (int i = 1; i < usable.Count; i++)
            {
                // The rest become inner loops. A large one is reported, since it is more likely a severed part
                // of the member than a notch hole.
                double pieceArea = AreaOfCurve(usable[i], stol);
                // Example: a 1.2 m² keeper with a 0.4 m² second piece is 33%, above the 25% limit,
                // so it is reported. A 0.05 m² notch hole is not. Either way the piece is still
                // added as an inner loop.
                if (keeperArea > 0.0 && pieceArea > keeperArea * ComparableAreaFraction)
                {
                    Warn(messages, name + ": notching left a second piece " + (pieceArea / keeperArea * 100.0).ToString("F0")
                        + "% the size of the largest. That is not a notch hole - either a stringer has severed the member,"
                        + " or a multihull plate arrived here unsplit. Every piece is kept, none discarded, but this member needs checking.");
                }
                innerLoops.Add(usable[i]);
            }

            double postArea = AreaOfCurve(keeper, stol);
            double postLen = keeper.GetLength();

            // An unchanged area means no section overlapped the outer curve, so this is a note,
            // not a warning. Loops split off above are already in innerLoops when this returns.
            if (preArea > 0.0 && postArea >= preArea - 2.3283064365386963e-10)
            {
                Note(messages, name + ": no stringer section crossed this member; nothing notched.");
                return keeper;
            }

            // A notch cut into the edge normally lengthens it. Area lost with an edge no longer
            // than before, and no split-off loops, is reported as sections that do not reach
            // outboard of the plating.
            if (postLen <= preLen + stol && innerLoops.Count == 0)
                Warn(messages, name + ": notching removed area without lengthening the outer edge. "
                    + "The stringer sections may not be reaching outboard of the plating as Env intends.");

            if (preArea > 0.0 && (preArea - postArea) / preArea > SuspiciousNotchFraction)
                Warn(messages, name + ": notching removed more than half the plate. "
                    + "Check the stringer envelopes belong to this hull side.");

            return keeper;
        }

        /// <summary>
        /// A closed outer curve, with inner loops inside it, becomes a single planar surface.
        /// Returns null, with a log line, when no valid surface comes out.
        /// </summary>
        /// <remarks>
        /// Only the first surface is used; more than one surface, or more than one face, is reported.
        /// </remarks>
        public static Brep AssemblePlate(Curve outer, IList<Curve> innerLoops, string name,
                                         double tolerance, IList<string> messages)
        {
            if (outer == null || !outer.IsValid || !outer.IsClosed)
            {
                Warn(messages, name + ": no closed outer curve to build the member from.");
                return null;
            }

            double stol = Math.Max(tolerance, 0.01);
            var all = new List<Curve>();
            all.Add(outer);
            if (innerLoops != null)
                for (int i = 0; i < innerLoops.Count; i++)
                    if (innerLoops[i] != null && innerLoops[i].IsValid && innerLoops[i].IsClosed
                        && AreaOfCurve(innerLoops[i], stol) > 0.0)
                        all.Add(innerLoops[i]);

            // CreatePlanarBreps works out from nesting which loops are holes. Loops that are not
            // nested inside the outer one come back as separate surfaces.
            var breps = Brep.CreatePlanarBreps(all, stol);
            if (breps == null || breps.Length == 0)
            {
                Warn(messages, name + ": the member's loops did not build a planar surface (" + all.Count + " loops).");
                return null;
            }

            // Only breps[0] is used below, so any further surfaces are dropped after this warning.
            if (breps.Length > 1)
                Warn(messages, name + ": the member's loops built " + breps.Length
                    + " separate surfaces. Only the first is used, so this WILL lose area - the loops are not one nested set.");

            var result = breps[0];
            if (result != null && result.Faces.Count != 1)
                Warn(messages, name + ": the member came back with " + result.Faces.Count
                    + " faces. SrfPanel reads Faces[0] and silently drops the rest, so the extra faces would be lost downstream.");

            if (result == null || !result.IsValid)
                return null;
            return result;
        }

        /// <summary>
        /// Rathole notch at every hard corner of the outer curve, cut as circles with a curve boolean difference.
        /// </summary>
        /// <remarks>
        /// Returns the largest closed result, or the input boundary unchanged when nothing could be cut.
        /// With <paramref name="skipSolePlane"/> corners at sole height are skipped.
        /// </remarks>
        public static Curve CutRatholesOnCurve(Curve boundary, Plane plane,
                                               TransverseConfig config, string name,
                                               double tolerance, IList<string> messages,
                                               bool skipSolePlane = false)
        {
            if (boundary == null || !boundary.IsValid || !boundary.IsClosed)
                return boundary;
            if (config == null || !config.HasRatholes())
                return boundary;

            double stol = Math.Max(tolerance, 0.01);
            double radius = config.RatholeRadiusMm;
            var points = RatholePoints(boundary, config, skipSolePlane, stol,
                name, messages);
            if (points.Count == 0)
                return boundary;

            var cutters = new List<Curve>();
            for (int i = 0; i < points.Count; i++)
            {
                // Each cutter is a circle of the rathole radius in the member's plane, centred on
                // the corner point itself.
                var cutter = new Circle(new Plane(plane) { Origin = points[i] }, radius).ToNurbsCurve();
                if (cutter != null && cutter.IsValid)
                    cutters.Add(cutter);
            }
            if (cutters.Count == 0)
                return boundary;

            double preArea = AreaOfCurve(boundary, stol);
            var cut = Curve.CreateBooleanDifference(boundary, cutters, stol);
            if (cut == null || cut.Length == 0)
            {
                Warn(messages, name + ": the ratholes did not cut the outer curve; the member keeps an "
                    + "unbroken edge at the panel joins.");
                return boundary;
            }

            // Largest closed piece is the plate.
            Curve best = null;
            double bestArea = -1.0;
            for (int i = 0; i < cut.Length; i++)
            {
                if (cut[i] == null || !cut[i].IsValid || !cut[i].IsClosed)
                    continue;
                double area = AreaOfCurve(cut[i], stol);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = cut[i];
                }
            }
            if (best == null)
            {
                Warn(messages, name + ": the ratholes left no closed outer curve; kept as built.");
                return boundary;
            }
            // Even when no area was removed, the best curve is returned, not the input.
            if (bestArea >= preArea - 2.3283064365386963e-10)
                Warn(messages, name + ": " + cutters.Count + " rathole" + (cutters.Count == 1 ? "" : "s")
                    + " of R" + radius.ToString("F0") + " removed no area.");
            else
                Note(messages, name + ": " + cutters.Count + " rathole" + (cutters.Count == 1 ? "" : "s")
                    + " of R" + radius.ToString("F0") + " cut at the panel joins.");
            return best;
        }

        /// <summary>Hard corner points on <paramref name="boundary"/>, dropping sole-height corners when asked.</summary>
        private static List<Point3d> RatholePoints(Curve boundary, TransverseConfig config,
                                                   bool skipSolePlane, double tolerance,
                                                   string name, IList<string> messages)
        {
            var points = HardInflections(boundary, tolerance);
            if (skipSolePlane)
            {
                double soleZ = config.SoleHeightMm;
                // The sole band is ten times the tolerance, but never under 1 mm. Example: with
                // tolerance 0.01 and the sole at 600, a corner at Z 600.8 is skipped and one at
                // 601.5 is not.
                double soleBand = Math.Max(tolerance * 10.0, 1.0);
                int before = points.Count;
                points.RemoveAll(delegate(Point3d p)
                {
                    return Math.Abs(p.Z - soleZ) <= soleBand;
                });
                int skipped = before - points.Count;
                if (skipped > 0)
                    Note(messages, name + ": " + skipped + " corner" + (skipped == 1 ? "" : "s")
                        + " on the sole cut skipped - the sole is a secondary assembly, not welded in.");
            }
            if (points.Count == 0)
                Note(messages, name + ": the outer edge has no hard inflection, so no rathole is needed - "
                    + "the plating is unbroken here.");
            return points;
        }

        /// <summary>
        /// Rathole notch at every hard corner of the boundary, cut one circle at a time out of the plate.
        /// </summary>
        public static Brep CutRatholes(Brep plate, Curve boundary, Plane plane,
                                       TransverseConfig config, string name, double tolerance,
                                       IList<string> messages, bool skipSolePlane = false)
        {
            if (plate == null || boundary == null || !boundary.IsValid)
                return plate;
            if (config == null || !config.HasRatholes())
                return plate;

            double stol = Math.Max(tolerance, 0.01);
            double radius = config.RatholeRadiusMm;
            var points = RatholePoints(boundary, config, skipSolePlane, stol,
                name, messages);
            if (points.Count == 0)
                return plate;

            var result = plate;
            int cut = 0;
            int missed = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var cutter = new Circle(new Plane(plane) { Origin = points[i] }, radius).ToNurbsCurve();
                if (cutter == null)
                {
                    missed++;
                    continue;
                }
                // A null message list silences the per-circle warnings. Failures are counted in
                // missed and reported once below.
                var next = RemoveInside(result, cutter, plane, name, stol, null);
                if (next == null || !next.IsValid)
                {
                    missed++;
                    continue;
                }
                result = next;
                cut++;
            }

            if (cut > 0)
                Note(messages, name + ": " + cut + " rathole" + (cut == 1 ? "" : "s")
                     + " of R" + radius.ToString("F0") + " cut at the panel joins.");
            if (missed > 0)
                Warn(messages, name + ": " + missed + " rathole" + (missed == 1 ? "" : "s")
                     + " of R" + radius.ToString("F0") + " did not cut.");
            return result;
        }

        /// <summary>
        /// Points where the curve is not tangent-continuous, closer ones merged.
        /// </summary>
        public static List<Point3d> HardInflections(Curve curve, double tolerance)
        {
            var marks = new List<Point3d>();
            if (curve == null || !curve.IsValid)
                return marks;

            double t0 = curve.Domain.T0;
            double t1 = curve.Domain.T1;

            // The search is capped at 500 discontinuities, so the loop ends even if the search
            // keeps returning points.
            for (int guard = 0; guard < 500; guard++)
            {
                double t;
                if (!curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, t0, t1, out t))
                    break;

                var p = curve.PointAt(t);
                bool known = false;
                for (int j = 0; j < marks.Count; j++)
                    if (marks[j].DistanceTo(p) < Math.Max(tolerance * 10.0, 1.0))
                        known = true;
                if (!known)
                    marks.Add(p);

                // The next search starts from the point just found.
                t0 = t;
            }

            return marks;
        }

        /// <summary>
        /// Remove from the plate whatever lies inside each stringer envelope it touches.
        /// </summary>
        public static Brep Notch(Brep plate, IList<Brep> envelopes, TransverseConfig config,
                                 string name, double tolerance, IList<string> messages)
        {
            if (plate == null || envelopes == null || envelopes.Count == 0)
                return plate;

            double stol = Math.Max(tolerance, 0.01);
            double preArea = AreaOf(plate);
            // work tracks the plate's current area, so each envelope is judged against the plate
            // as already notched.
            double work = preArea;
            var result = plate;
            int cut = 0;
            int envelopeSkipped = 0;
            int removalMiss = 0;
            long msSplitTotal = 0;
            long msSplitFirst = -1;
            long msSplitLast = 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < envelopes.Count; i++)
            {
                var e = envelopes[i];
                if (e == null || !e.IsValid)
                    continue;

                // Envelopes whose box misses the plate are skipped.
                if (!BoxesTouch(result, e, stol))
                {
                    envelopeSkipped++;
                    continue;
                }

                double before = work;
                long mSplit0 = sw.ElapsedMilliseconds;
                var removed = RemoveInsideSolid(result, e, stol);
                long mSplit = sw.ElapsedMilliseconds - mSplit0;
                msSplitTotal += mSplit;
                if (msSplitFirst < 0)
                    msSplitFirst = mSplit;
                msSplitLast = mSplit;
                if (removed == null || !removed.IsValid)
                {
                    removalMiss++;
                    continue;
                }

                double after = AreaOf(removed);
                // A split that removed no area counts as a miss, and the plate stays as it was.
                if (after >= before - 2.3283064365386963e-10)
                {
                    removalMiss++;
                    continue;
                }

                result = removed;
                work = after;
                cut++;
            }

            if (preArea > 0.0 && (preArea - work) / preArea > SuspiciousNotchFraction)
                Warn(messages, name + ": notching removed more than half the plate. "
                    + "Check the stringer envelopes belong to this hull side.");

            if (cut > 0)
                Note(messages, name + ": " + cut + " stringer notch" + (cut == 1 ? "" : "es") + " cut.");

            StructureTiming.Line(messages, name + ".notch",
                "env=" + envelopes.Count + " boxSkip=" + envelopeSkipped + " miss=" + removalMiss + " cut=" + cut
                + " splitMs=" + msSplitTotal + " firstSplitMs=" + msSplitFirst + " lastSplitMs=" + msSplitLast
                + " totalMs=" + sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Cut a plate at the sole and return the pieces below it. A plate wholly below the sole is kept as it is;
        /// a plate wholly above it, or a cut that fails, keeps the untrimmed plate.
        /// </summary>
        public static List<Brep> TrimAtSole(Brep plate, double soleZ, string name, double tolerance,
                                            IList<string> messages)
        {
            var result = new List<Brep>();
            if (plate == null)
                return result;

            double stol = Math.Max(tolerance, 0.01);
            var box = plate.GetBoundingBox(true);

            // A plate wholly below the sole, within tolerance, needs no cut.
            if (box.Max.Z <= soleZ + stol)
            {
                result.Add(plate);
                return result;
            }
            // A plate wholly above the sole is kept untrimmed on purpose, so the problem shows in
            // the model.
            if (box.Min.Z >= soleZ - stol)
            {
                Warn(messages, name + ": the whole floor is above the sole at Z" + soleZ.ToString("F0")
                    + "; nothing would be left. The untrimmed floor is kept so the mistake is visible.");
                result.Add(plate);
                return result;
            }

            var plane = new Plane(new Point3d(0, 0, soleZ), Vector3d.ZAxis);

            // Trim, not Split, so every hull's piece is kept.
            var pieces = plate.Trim(plane, stol);
            if (pieces == null || pieces.Length == 0)
            {
                Warn(messages, name + ": the sole trim at Z" + soleZ.ToString("F0")
                    + " removed everything or did not cut; the floor is left untrimmed.");
                result.Add(plate);
                return result;
            }

            for (int i = 0; i < pieces.Length; i++)
            {
                var b = pieces[i];
                if (b == null || !b.IsValid)
                    continue;
                var bx = b.GetBoundingBox(true);
                if (!bx.IsValid)
                    continue;
                // Pieces whose box centre is at or above the sole are dropped.
                if (bx.Center.Z >= soleZ)
                    continue; // above the sole

                // Every face that survives, not only the largest.
                if (b.Faces.Count > 1)
                {
                    for (int f = 0; f < b.Faces.Count; f++)
                    {
                        var single = b.Faces[f].DuplicateFace(false);
                        if (single != null && single.IsValid && AreaOf(single) > 0.0)
                            result.Add(single);
                    }
                    continue;
                }
                if (AreaOf(b) > 0.0)
                    result.Add(b);
            }

            if (result.Count == 0)
            {
                Warn(messages, name + ": the sole trim left nothing below Z" + soleZ.ToString("F0")
                    + "; the floor is left untrimmed.");
                result.Add(plate);
                return result;
            }

            if (result.Count > 1)
            {
                Note(messages, name + ": the sole cut leaves " + result.Count + " separate floors, one per hull.");
                result.Sort(delegate(Brep a, Brep b) { return CentroidY(a).CompareTo(CentroidY(b)); });
            }
            return result;
        }

        /// <summary>
        /// Stiffeners on a non-laminate member, one per line at Bulkhead Spacing, horizontal or vertical as
        /// Bulkhead Orientation says, each built with the bulkhead stiffener section.
        /// </summary>
        public static void BuildStiffeners(TransverseMember member, TransverseConfig config, Brep vessel, bool flip,
                                           double tolerance, IList<string> messages)
        {
            if (member == null || member.Plate == null || config == null)
                return;

            if (config.IsLaminate)
                return;

            // No spacing means no stiffeners; none is invented.
            if (config.BulkheadSpacingMm <= 0.0)
            {
                Warn(messages, member.Name + ": no bulkhead stiffener spacing supplied; the bulkhead is left unstiffened.");
                return;
            }

            double stol = Math.Max(tolerance, 0.01);
            // An orientation starting with "h" in any case means horizontal. Anything else,
            // including empty, means vertical.
            bool horizontal = !string.IsNullOrEmpty(config.BulkheadOrientation) && config.BulkheadOrientation.Trim().StartsWith("h", StringComparison.OrdinalIgnoreCase);
            var lines = StiffenerLines(member.Plate, member.Plane, config.BulkheadSpacingMm, horizontal, stol);

            if (lines.Count == 0)
            {
                Warn(messages, member.Name + ": no stiffener lines fell on the bulkhead at " + config.BulkheadSpacingMm.ToString("F0")
                    + " mm spacing.");
                return;
            }

            var section = config.BulkheadStiffener;
            if (section == null || section.Height <= 0.0)
            {
                Warn(messages, member.Name + ": no bulkhead stiffener section supplied; the bulkhead is left unstiffened.");
                return;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                // The stiffener is built by the stringer builder from a cut line on the plate.
                // Only a valid Hs result is kept.
                var pair = StringerSurfaceBuilder.BuildOne(member.Plate, lines[i],
                    section,
                    vessel, flip, false, 0, 0, 0, 0, stol, messages);
                if (pair == null || pair.Hs == null || !pair.Hs.IsValid)
                    continue;
                member.Stiffeners.Add(pair.Hs);
            }
        }

        /// <summary>
        /// Horizontal lines across the member at the spacing, or vertical ones along it.
        /// </summary>
        public static List<Curve> StiffenerLines(Brep plate, Plane plane, double spacingMm, bool horizontal, double tolerance)
        {
            var result = new List<Curve>();
            if (plate == null || spacingMm <= 0.0)
                return result;

            double stol = Math.Max(tolerance, 0.01);
            var box = plate.GetBoundingBox(true);
            if (!box.IsValid)
                return result;

            // Horizontal stiffeners are stepped up Z. Vertical ones are stepped along the member's
            // plane X.
            var across = horizontal ? Vector3d.ZAxis : plane.XAxis;
            if (!across.Unitize())
                return result;

            // Project the corners onto the axis to find the extent to step across.
            double lo = double.MaxValue;
            double hi = double.MinValue;
            foreach (Point3d p in box.GetCorners())
            {
                // The dot product of a corner's position with the unit axis gives its absolute
                // coordinate along that axis. The cut planes below are placed on the same scale.
                double d = new Vector3d(p) * across;
                lo = Math.Min(lo, d);
                hi = Math.Max(hi, d);
            }

            // The extent must be more than one spacing, or no line would fall strictly inside.
            if (hi - lo <= spacingMm)
                return result;

            // The first line is one spacing in, and lines stop short of the far edge. Example: an
            // extent from 0 to 2500 at 600 spacing gives lines at 600, 1200, 1800 and 2400.
            for (double d = lo + spacingMm; d < hi - stol; d += spacingMm)
            {
                var plane1 = new Plane(Point3d.Origin + across * d, across);
                Curve[] hit;
                Point3d[] pts;
                if (!Intersection.BrepPlane(plate, plane1, stol, out hit, out pts) || hit == null)
                    continue;
                for (int i = 0; i < hit.Length; i++)
                    if (hit[i] != null && hit[i].IsValid && hit[i].GetLength() > spacingMm * 0.1)
                        result.Add(hit[i]);
            }

            return result;
        }

        private static Brep Finish(Brep plate, TransverseMember member, TransverseConfig config,
                                   double tolerance, IList<string> messages)
        {
            // Only a laminate member is thickened. Any other member stays a surface.
            if (plate == null || config == null || !config.IsLaminate)
                return plate;

            double thickness = config.ThicknessFor(member.Type);
            if (thickness <= 0.0)
            {
                Warn(messages, member.Name + ": no laminate thickness for this member type; left as a surface.");
                return plate;
            }

            var solid = Thicken(plate, member.Plane, thickness, tolerance);
            if (solid == null)
            {
                Warn(messages, member.Name + ": could not be thickened to " + thickness.ToString("F1") + " mm; left as a surface.");
                return plate;
            }
            return solid;
        }

        /// <summary>
        /// A surface made into a solid of the given thickness, with the original surface in the middle of it.
        /// </summary>
        /// <remarks>
        /// The surface is shifted back by half the thickness and offset once as a solid. The first valid solid is
        /// taken, else the first valid result.
        /// </remarks>
        public static Brep Thicken(Brep plate, Plane plane, double thicknessMm, double tolerance)
        {
            if (plate == null || thicknessMm <= 0.0)
                return null;

            var shifted = plate.DuplicateBrep();
            if (shifted == null)
                return null;

            var normal = plane.ZAxis;
            if (shifted.Faces.Count > 0)
            {
                var face = shifted.Faces[0];
                // The face normal is sampled at the middle of its domain and flipped when the face
                // is reversed. The shift then follows the face's outward side.
                var faceNormal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                if (face.OrientationIsReversed) faceNormal.Reverse();
                // The normal is turned to match the face, so the half-thickness shift goes to the
                // back and the offset grows forward. Example: 10 mm is shifted back 5 and offset
                // 10, spanning -5 to +5 about the original surface.
                if (faceNormal * normal < 0.0) normal.Reverse();
            }
            if (normal.Unitize())
                shifted.Translate(normal * (-thicknessMm * 0.5));

            Brep[] flanges;
            Brep[] sides;
            var solids = Brep.CreateOffsetBrep(shifted, thicknessMm, true, false,
                Math.Max(tolerance, 0.01), out flanges, out sides);
            if (solids == null || solids.Length == 0)
                return null;

            // A closed solid is preferred. An open valid result is accepted only as a fallback.
            for (int i = 0; i < solids.Length; i++)
                if (solids[i] != null && solids[i].IsValid && solids[i].IsSolid)
                    return solids[i];

            if (solids[0] == null || !solids[0].IsValid)
                return null;
            return solids[0];
        }

        /// <summary>
        /// One flange bar per opening, plus one along the sole edge of a fuel member.
        /// </summary>
        private static void BuildFlanges(TransverseMember member, Brep plate, TransverseConfig config,
                                         double tolerance, IList<string> messages)
        {
            if (member == null || config == null || !config.HasFlanges(member.Type))
                return;
            // A Flange value outside the enum means no flanges.
            if (!Enum.IsDefined(typeof(FlangeConfig), config.Flange))
                return;

            var bars = new List<Brep>();
            foreach (var cut in member.Openings)
            {
                var bar = BuildFlangeBar(cut, member, config, messages);
                if (bar != null) bars.Add(bar);
            }

            // A fuel member also gets a flange along its sole edge.
            if (member.Type == TransverseType.FL)
            {
                var sole = SoleEdge(plate, config.SoleHeightMm, tolerance);
                if (sole != null)
                {
                    var bar = BuildFlangeBar(sole, member, config, messages);
                    if (bar != null) bars.Add(bar);
                }
            }

            if (bars.Count == 0)
                return;
            if (bars.Count == 1)
            {
                member.Flange = bars[0];
                return;
            }

            // Appended into one Brep; if nothing appends, the largest bar is kept.
            var joined = new Brep();
            for (int i = 0; i < bars.Count; i++)
                if (bars[i] != null && bars[i].IsValid)
                    joined.Append(bars[i]);
            // When nothing appends, the largest bar is kept instead. The other bars are then lost.
            member.Flange = joined.Faces.Count > 0 ? joined : LargestOf(bars);
        }

        private static Brep BuildFlangeBar(Curve edge, TransverseMember member, TransverseConfig config,
                                           IList<string> messages)
        {
            if (edge == null || !edge.IsValid || config.FlangeWidthMm <= 0.0)
                return null;

            var normal = member.Plane.ZAxis;
            if (!normal.Unitize())
                return null;

            // A T flange is centred on the member; any other goes one way off it, towards midships.
            if (config.Flange == FlangeConfig.T)
            {
                var through = edge.DuplicateCurve();
                // Shifting back half the width and then extruding the full width centres a T
                // flange on the member.
                through.Translate(normal * (-config.FlangeWidthMm * 0.5));
                return Extrude(through, normal * config.FlangeWidthMm, member, messages);
            }

            // The sign of side gives the direction of midships along X. Example: station 3000 and
            // midships 6000 give +3000, so the flange points toward +X.
            double side = member.MidshipsMm - member.StationMm;
            var direction = normal;
            // A station at midships leaves the direction as the plane normal.
            if (Math.Abs(side) > 2.3283064365386963e-10 && Math.Sign(direction.X) != Math.Sign(side))
                direction = -direction;

            return Extrude(edge.DuplicateCurve(), direction * config.FlangeWidthMm, member, messages);
        }

        private static Brep Extrude(Curve edge, Vector3d direction, TransverseMember member,
                                    IList<string> messages)
        {
            var srf = Surface.CreateExtrusion(edge, direction);
            if (srf == null)
            {
                Warn(messages, member.Name + ": the flange could not be swept off its edge.");
                return null;
            }

            var brep = srf.ToBrep();
            if (brep == null || !brep.IsValid)
                return null;
            return brep;
        }

        /// <summary>
        /// The edge of the plate at the sole, for a fuel member: every edge lying at sole height, joined.
        /// </summary>
        private static Curve SoleEdge(Brep plate, double soleZ, double tolerance)
        {
            if (plate == null)
                return null;
            double stol = Math.Max(tolerance, 0.01);

            var pieces = new List<Curve>();
            foreach (BrepEdge edge in plate.Edges)
            {
                var box = edge.GetBoundingBox(true);
                // Both ends of the edge's box must lie within ten times the tolerance of the sole
                // height, so only edges lying flat along the sole are taken. Example: stol 0.01
                // gives a 0.1 mm band.
                if (Math.Abs(box.Min.Z - soleZ) > stol * 10.0)
                    continue;
                if (Math.Abs(box.Max.Z - soleZ) > stol * 10.0)
                    continue;
                pieces.Add(edge.DuplicateCurve());
            }

            if (pieces.Count == 0)
                return null;
            if (pieces.Count == 1)
                return pieces[0];

            var joined = Curve.JoinCurves(pieces.ToArray(), stol);
            // When the join fails, only the first edge is used for the flange.
            if (joined == null || joined.Length == 0)
                return pieces[0];
            return joined[0];
        }

        // -- shared with the audit --------------------------------------------

        /// <summary>
        /// The vessel as the audit should see it, prepared in one place.
        /// </summary>
        public static Brep ResolveAuditVessel(Brep vessel, IList<string> messages)
        {
            // Audit preparation is delegated, so the audit and the builders use the same vessel.
            return PanelOpeningCutter.PrepareAudit(vessel, messages);
        }

        public static Curve FlattenToPlane(Curve curve, Plane plane, double tolerance, string name,
                                           IList<string> messages)
        {
            if (curve == null || !curve.IsValid)
                return curve;

            double worst = 0.0;
            // 49 samples at 48ths of the length, both ends included.
            for (int i = 0; i <= 48; i++)
                worst = Math.Max(worst, Math.Abs(plane.DistanceTo(curve.PointAtNormalizedLength(i / 48.0))));
            // A curve already in the plane is returned as the same instance.
            if (worst <= 2.3283064365386963e-10)
                return curve;

            var flat = Curve.ProjectToPlane(curve, plane);
            // Projection that opens a closed curve is refused, since the cutout offset needs a
            // closed planar curve.
            if (flat == null || !flat.IsValid || (curve.IsClosed && !flat.IsClosed))
            {
                Warn(messages, name + ": the outer boundary is " + worst.ToString("F2")
                    + " mm off the member's plane and could not be flattened onto it. Curve.Offset needs a "
                    + "planar curve, so the cutout may not be cut at all.");
                return curve;
            }

            // Deviations above 5 mm are still flattened. They are only reported.
            if (worst > SuspiciousOffPlaneMm)
                Warn(messages, name + ": the outer boundary was " + worst.ToString("F1")
                    + " mm off the member's plane - more than trim noise. It has been flattened, but the "
                    + "station curve is worth checking.");

            return flat;
        }

        /// <summary>The outer loop of the plate's first face, as a curve.</summary>
        public static Curve OuterBoundary(Brep plate)
        {
            if (plate == null || plate.Faces.Count == 0)
                return null;
            // Only the first face is read, so any further faces of the plate do not shape the
            // boundary.
            var loop = plate.Faces[0].OuterLoop;
            if (loop == null)
                return null;
            var trim = loop.To3dCurve();
            if (trim == null || !trim.IsValid)
                return null;
            return trim;
        }

        /// <summary>
        /// The plane of the plate's first face, when it is planar.
        /// </summary>
        private static bool TryPlatePlane(Brep plate, out Plane plane)
        {
            plane = Plane.Unset;
            if (plate == null || plate.Faces.Count == 0)
                return false;
            return plate.Faces[0].TryGetPlane(out plane);
        }

        /// <summary>
        /// Removes the piece of the plate that sits inside the closed curve.
        /// </summary>
        /// <remarks>
        /// The plate is split by the curve and the pieces lying mostly outside it are kept.
        /// </remarks>
        private static Brep RemoveInside(Brep plate, Curve loop, Plane plane, string name,
                                         double tolerance, IList<string> messages)
        {
            if (plate == null || loop == null || !loop.IsClosed)
                return null;

            double stol = Math.Max(tolerance, 0.01);
            double preArea = AreaOf(plate);

            var pieces = SplitByLoop(plate, loop, stol);
            if (pieces.Count < 2)
            {
                Warn(messages, name + ": the cutout curve did not split the plate.");
                return null;
            }

            // Most of each piece has to agree, because some points inevitably land on the line.
            var keep = new List<Brep>();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i] == null || !pieces[i].IsValid)
                    continue;
                // A piece is kept when most of its samples are outside the loop. Points on the
                // loop itself do not count as outside.
                bool outside = Majority(pieces[i],
                    delegate(Point3d p) { return loop.Contains(p, plane, stol) == PointContainment.Outside; });
                if (outside)
                    keep.Add(pieces[i]);
            }

            if (keep.Count == 0)
            {
                Warn(messages, name + ": the cutout would remove the whole member; check Hull Offset "
                    + "against the member's size.");
                return null;
            }

            // More than one kept piece is joined, or the largest is kept when they will not join.
            var result = keep.Count == 1 ? keep[0] : JoinOrLargest(keep, stol);
            if (result == null || AreaOf(result) >= preArea - 2.3283064365386963e-10)
            {
                Warn(messages, name + ": the cutout removed no area.");
                return null;
            }
            return result;
        }

        /// <summary>
        /// A single face is split with BrepFace.Split first; if that gives fewer than two pieces, Brep.Split is tried.
        /// </summary>
        private static List<Brep> SplitByLoop(Brep plate, Curve loop, double tolerance)
        {
            var pieces = new List<Brep>();
            if (plate == null || loop == null)
                return pieces;

            double stol = Math.Max(tolerance, 0.01);

            if (plate.Faces.Count == 1)
            {
                // The face split is tried first. Brep.Split is used only when it gives fewer than
                // two pieces.
                var split = plate.Faces[0].Split(new List<Curve> { loop }, stol);
                if (split != null && split.Faces.Count >= 2)
                {
                    for (int i = 0; i < split.Faces.Count; i++)
                    {
                        var piece = split.Faces[i].DuplicateFace(false);
                        if (piece != null && piece.IsValid)
                            pieces.Add(piece);
                    }
                }
            }

            if (pieces.Count < 2)
            {
                pieces.Clear();
                var bySurface = plate.Split(new List<Curve> { loop }, stol);
                if (bySurface != null)
                    for (int i = 0; i < bySurface.Length; i++)
                        if (bySurface[i] != null && bySurface[i].IsValid)
                            pieces.Add(bySurface[i]);
            }

            return pieces;
        }

        private static Brep RemoveInsideSolid(Brep plate, Brep solid, double tolerance)
        {
            if (plate == null || solid == null)
                return null;
            double stol = Math.Max(tolerance, 0.01);
            var pieces = plate.Split(solid, stol);
            if (pieces == null || pieces.Length == 0)
                return null;
            var keep = new List<Brep>();
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i] == null || !pieces[i].IsValid)
                    continue;
                var piece = pieces[i];
                // With strictlyIn false, a point on the envelope's skin counts as inside, so
                // pieces on the skin are not kept.
                if (Majority(piece,
                    delegate(Point3d p) { return !solid.IsPointInside(p, stol, false); }))
                    keep.Add(piece);
            }
            if (keep.Count == 0)
                return null;
            if (keep.Count == 1)
                return keep[0];
            return JoinOrLargest(keep, stol);
        }

        /// <summary>
        /// True when most sample points on the piece pass the test. Samples are taken on a grid over each face,
        /// refined until at least one sample lands on the face.
        /// </summary>
        private static bool Majority(Brep piece, Func<Point3d, bool> test)
        {
            if (piece == null || piece.Faces.Count == 0 || test == null)
                return false;

            int yes = 0;
            int no = 0;
            // Finer grids are only used when a coarser one found no sample on the face.
            int[] grids = new int[] { 16, 48, 128 };
            // Both loops stop as soon as one sample has been counted. The vote therefore comes
            // from a single face: the first face that gives an interior sample, at the coarsest
            // grid that gives one. Faces after it are never sampled.
            for (int g = 0; g < grids.Length && yes + no == 0; g++)
                for (int f = 0; f < piece.Faces.Count && yes + no == 0; f++)
                    SampleFace(piece.Faces[f], test, grids[g], ref yes, ref no);
            if (yes + no == 0)
                return false;

            // A tie fails, so one yes against one no does not count as a majority.
            return yes > no;
        }

        private static void SampleFace(BrepFace face, Func<Point3d, bool> test, int steps,
                                       ref int yes, ref int no)
        {
            if (face == null)
                return;

            Interval u = face.Domain(0);
            Interval v = face.Domain(1);

            var loop = face.OuterLoop;
            if (loop != null)
            {
                var trim = loop.To2dCurve();
                if (trim != null)
                {
                    var box = trim.GetBoundingBox(true);
                    if (box.IsValid)
                    {
                        // The grid spans the box of the outer trim loop in parameter space, not
                        // the whole surface domain. A small trimmed piece of a large plane surface
                        // still receives samples.
                        u = new Interval(box.Min.X, box.Max.X);
                        v = new Interval(box.Min.Y, box.Max.Y);
                    }
                }
            }

            // The grid starts at 1 and stops before steps, so points on the box's own edges are
            // never tried. With steps 16 that leaves 15 x 15 = 225 candidate points.
            for (int i = 1; i < steps; i++)
                for (int j = 1; j < steps; j++)
                {
                    double s = u.ParameterAt(i / (double)steps);
                    double t = v.ParameterAt(j / (double)steps);
                    // Only interior points vote. Points on a trim edge or in a hole are skipped,
                    // because a point on the cutting line belongs to both pieces.
                    if (face.IsPointOnFace(s, t) != PointFaceRelation.Interior)
                        continue;
                    if (test(face.PointAt(s, t))) yes++; else no++;
                }
        }

        private static bool IsInside(Brep piece, Brep vessel, double tolerance)
        {
            double stol = Math.Max(tolerance, 0.01);
            return Majority(piece, delegate(Point3d p) { return vessel.IsPointInside(p, stol, true); });
        }

        private static bool BoxesTouch(Brep a, Brep b, double tolerance)
        {
            var ba = a.GetBoundingBox(true);
            var bb = b.GetBoundingBox(true);
            // Only the first box is inflated. The tolerance is therefore added once.
            ba.Inflate(Math.Max(tolerance, 0.01));
            // When neither corner of the second box lies in the first, the boxes can still
            // overlap, and the box intersection decides.
            if (!ba.Contains(bb.Min) && !ba.Contains(bb.Max))
                return BoundingBox.Intersection(ba, bb).IsValid;
            return true;
        }

        /// <summary>JoinBreps is tried first; if it does not give one Brep, the largest piece is kept.</summary>
        private static Brep JoinOrLargest(IList<Brep> pieces, double tolerance)
        {
            var all = new Brep[pieces.Count];
            for (int i = 0; i < pieces.Count; i++)
                all[i] = pieces[i];

            // The pieces are joined at the floored tolerance. A result that is not exactly one
            // valid Brep falls back to the largest piece.
            var joined = Brep.JoinBreps(all, Math.Max(tolerance, 0.01));
            if (joined != null && joined.Length == 1 && joined[0] != null && joined[0].IsValid)
                return joined[0];

            return LargestOf(all);
        }

        private static Brep LargestOf(IList<Brep> breps)
        {
            Brep best = null;
            double bestArea = -1.0;
            for (int i = 0; i < breps.Count; i++)
            {
                if (breps[i] == null || !breps[i].IsValid)
                    continue;
                double a = AreaOf(breps[i]);
                if (a > bestArea)
                {
                    bestArea = a;
                    best = breps[i];
                }
            }
            return best;
        }

        /// <summary>
        /// The largest face of a multi-face Brep, duplicated as a Brep of its own.
        /// </summary>
        private static Brep LargestFace(Brep brep)
        {
            if (brep == null || brep.Faces.Count == 0)
                return null;
            Brep best = null;
            double bestArea = -1.0;
            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i].DuplicateFace(false);
                if (face == null || !face.IsValid)
                    continue;
                double a = AreaOf(face);
                if (a > bestArea)
                {
                    bestArea = a;
                    best = face;
                }
            }
            return best;
        }

        // ---------------------------------------------------------------------
        // Measurement and logging
        // ---------------------------------------------------------------------

        /// <summary>
        /// The Brep's area, as the shell builder measures it.
        /// </summary>
        public static double AreaOf(Brep b)
        {
            return ShellSurfaceBuilder.AreaOf(b);
        }

        private static double AreaOfCurve(Curve closed, double tolerance)
        {
            if (closed == null || !closed.IsClosed)
                return 0.0;
            // The absolute value is taken, so a clockwise curve does not give a negative area.
            var mp = AreaMassProperties.Compute(closed, Math.Max(tolerance, 0.01));
            // Absolute: the sign follows the curve's winding.
            return mp == null ? 0.0 : Math.Abs(mp.Area);
        }

        // ---------------------------------------------------------------------
        // Weight
        // ---------------------------------------------------------------------

        private static double EstimateWeight(TransverseMember member, TransverseConfig config)
        {
            if (member == null || member.Plate == null || config == null)
                return 0.0;

            // A solid is weighed by its largest face, one side only, so the thickness is not
            // counted twice. Example: 2,500,000 mm² is 2.5 m².
            double areaM2 = AreaOf(member.Plate.IsSolid ? LargestFace(member.Plate) : member.Plate) / 1000000.0;
            if (areaM2 <= 0.0)
                return 0.0;

            double kg = 0.0;

            if (config.IsLaminate)
            {
                double da;
                if (config.LaminateDaKgM2 != null && config.LaminateDaKgM2.TryGetValue(member.Type, out da) && da > 0.0)
                    kg = areaM2 * da;
            }
            else
            {
                double thicknessMm = config.ThicknessFor(member.Type);
                double density = config.DensityKgM3;
                if (thicknessMm > 0.0 && density > 0.0)
                    kg = areaM2 * (thicknessMm / 1000.0) * density;

                if (member.Flange != null && config.FlangeThicknessMm > 0.0 && density > 0.0)
                    kg += AreaOf(member.Flange) / 1000000.0 * (config.FlangeThicknessMm / 1000.0) * density;
            }

            return kg;
        }

        /// <summary>
        /// Adds a message to the list, when there is a list and a message.
        /// </summary>
        private static void Warn(IList<string> messages, string text)
        {
            // Without a list, messages are dropped. An empty text is never added.
            if (messages != null && !string.IsNullOrEmpty(text))
                messages.Add(text);
        }

        private static void Note(IList<string> messages, string text)
        {
            // Notes go into the same list.
            Warn(messages, text);
        }
    }
}
