/*
 * Builds a keel-and-bulb solid inside a Grasshopper component and reports its volumes, centres and
 * ballast figures. SolveInstance stops early unless Run is true, gets a keel from ResolveKeel (a
 * wired solid, or one built from edge curves), merges the Json row with any wired pins into a
 * BulbConfig, checks it, and hands keel, centreline and config to BulbBuilder. The joined solid,
 * or the loose pieces when the union failed, can then be cut by BallastSplitter at the
 * top-of-ballast line. Measure, Wrap and the unit factors turn each piece into named outputs, and
 * one message list gathers every warning, which is both raised on the component and passed to Msg.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;

using RalvoNix.Common.Gh;
using RalvoNix.Gh;
using RalvoNix.Powering.Bulb;
using RalvoNix.Powering.Foil;

namespace RalvoNix.Powering
{
    /// <summary>
    /// Grafts a ballast bulb to the bottom of a keel and joins them.
    ///
    /// Three operations, one component: build a NACA body on a centreline,
    /// union it to the keel with a filleted joint, and reconcile volume,
    /// centre of volume and the lateral profile against the combined solid.
    /// The keel is taken as a built solid, or built here from its edge curves.
    /// </summary>
    public class KeelBulbComponent : GH_Component
    {
        /// <summary>
        /// Lead, used when LeadDen is not wired.
        /// </summary>
        private const double DefaultLeadDensity = 11000.0;

        /// <summary>
        /// Grasshopper takes name, nickname, description, category and subcategory in that order;
        /// the last two place the component on the RalvoNix tab under Performance.
        /// </summary>
        public KeelBulbComponent()
            : base("Keel Bulb", "KeelBulb",
                "Builds a ballast bulb on a centreline and unions it to the keel with a filleted joint. " +
                "Wire a top-of-ballast line as well and the solid is divided into the lead casting and the keel stub, " +
                "with the ballast mass and centre of gravity reported.",
                "RalvoNix", "Performance")
        { }

        /// <summary>
        /// Grasshopper matches saved definitions to the component by this GUID, so changing it
        /// orphans every existing instance.
        /// </summary>
        public override Guid ComponentGuid => new("1C2CB2DD-A86E-4F70-BE6D-F0829E7723B6");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => RalvoNixGhIcon.For("KeelBulb");

        /// <summary>
        /// SolveInstance reads inputs by index, so the order of registration here fixes those
        /// indices: 0 KeelO, 1 GeomO, 2 CtrCrv, 3 Dens, 4 Json, 5 to 8 the four bulb pins, 9 Run,
        /// 10 BalTop, 11 LeadDen. Inserting a pin shifts every index after it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("KeelSolid", "KeelO",
                "The built keel foil, as a Model Object or a Brep. Leave unwired and wire GeomO instead to have the keel built here.",
                GH_ParamAccess.list);
            p.AddGenericParameter("EdgeCurves", "GeomO",
                "Keel leading-edge and trailing-edge curves. Used only when KeelO is empty; the keel is then built by the same routine the NacaFoil component uses.",
                GH_ParamAccess.list);
            p.AddCurveParameter("Centreline", "CtrCrv",
                "The bulb centreline, nose to tail. Leave it unwired for a keel with no bulb.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("Density", "Dens",
                "Stations along the bulb. They bunch at the nose, so 25 is enough for a fair bulb.",
                GH_ParamAccess.item, 25);
            p.AddTextParameter("Config", "Json",
                "The Jb JsonPack row: bulb NACA thickness, aspect ratio, fillet radius and whale-tail width. " +
                "A key that is not recognised is reported in Msg rather than quietly ignored.",
                GH_ParamAccess.item, string.Empty);
            // This pin and the next three have no default, so GetData reports false when they are
            // unwired and the Json value, or the BulbConfig starting value, stays in place.
            p.AddNumberParameter("BulbNACA", "BlbNACA",
                "Bulb section thickness, percent of bulb length. 15 gives a bulb one seventh as deep as it is long.",
                GH_ParamAccess.item);
            p.AddNumberParameter("AspectRatio", "AspRat",
                "Bulb width divided by bulb height. 1 gives a round-sectioned body; 1.7 is the usual flattened lead bulb, wider than it is deep.",
                GH_ParamAccess.item);
            p.AddNumberParameter("FilletRad", "FilR",
                "Fillet radius at the keel-bulb joint, millimetres. 0 leaves the joint sharp.",
                GH_ParamAccess.item);
            p.AddNumberParameter("TEWidth", "TEwid",
                "Whale-tail width factor, 0 to 1, in the Y direction only. Widens the bulb aft of its widest " +
                "station: 0.7 leaves the tail 0.7 as wide as the widest part. 0 leaves the plain NACA plan. " +
                "The height is untouched.",
                GH_ParamAccess.item);
            p.AddBooleanParameter("Run", "Run",
                "Build the bulb. False passes nothing out.",
                GH_ParamAccess.item, false);
            p.AddCurveParameter("BallastTop", "BalTop",
                "The top-of-ballast line: the upper limit of the lead in the keel. Leave it unwired to get one " +
                "undivided solid whose volume runs up to the keel root.",
                GH_ParamAccess.item);
            p.AddNumberParameter("LeadDensity", "LeadDen",
                "Ballast density in kg per cubic metre. Lead 11000, cast iron 7200, steel 7850.",
                GH_ParamAccess.item, DefaultLeadDensity);

            // Every input, including KeelO and Run, is made optional so that SolveInstance still
            // runs and can write its own messages when pins are empty.
            for (var i = 0; i < p.ParamCount; i++)
            {
                p[i].Optional = true;
            }
        }

        /// <summary>
        /// Output indices are fixed by this order too: 0 BlbKeel, 1 Vol, 2 CoV, 3 LatSrf, 4 Solid,
        /// 5 Msg, then 6 to 11 for the ballast outputs. SolveInstance writes to them by number.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("BulbKeel", "BlbKeel",
                "The closed keel-and-bulb solid. Two solids when the boolean failed, so a lost union costs a message rather than the geometry.",
                GH_ParamAccess.list);
            p.AddNumberParameter("Volume", "Vol",
                "Volumes in cubic metres: the whole solid, then the ballast and the keel stub when BalTop divided it. Whatever the model units are, this output is always m3.",
                GH_ParamAccess.list);
            p.AddPointParameter("CentreOfVolume", "CoV",
                "Centre of volume of the whole solid, then of the bulb alone. Model units, not metres, so it lands where the geometry is.",
                GH_ParamAccess.list);
            p.AddGenericParameter("Lateral", "LatSrf",
                "Lateral profiles on the centreplane through the bulb: the whole solid, then the bulb.",
                GH_ParamAccess.list);
            p.AddBooleanParameter("Solid", "Solid",
                "True when the result capped to a closed solid. A false here means every volume below it is meaningless.",
                GH_ParamAccess.item);
            p.AddTextParameter("Messages", "Msg",
                "Warnings, unrecognised Json keys and settings that fell back to a default.",
                GH_ParamAccess.list);

            // When BalTop is unwired no split runs and these stay empty.
            p.AddGenericParameter("Ballast", "Balst",
                "The ballast casting below the top-of-ballast line.",
                GH_ParamAccess.item);
            p.AddGenericParameter("KeelRoot", "KeelRt",
                "The keel stub above the top-of-ballast line.",
                GH_ParamAccess.item);
            p.AddNumberParameter("BallastMass", "Mass",
                "Ballast mass in kilogrammes: the ballast volume in cubic metres times LeadDen.",
                GH_ParamAccess.item);
            p.AddPointParameter("BallastCoG", "BalCoG",
                "Centre of gravity of the ballast, in model units so it lands on the casting.",
                GH_ParamAccess.item);
            p.AddTextParameter("Detail", "Jd",
                "One weights-ledger row for the ballast (Item/Weight/CoG/Model/Length/Area). CoG is millimetres as \"x,y,z\".",
                GH_ParamAccess.item);
            p.AddTextParameter("Summary", "Js",
                "Same ballast row for now — mirrors Jd until the appendage carries more items.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var msg = new List<string>();

            var run = false;
            // Run defaults to false, so a component dropped on the canvas does nothing until Run
            // is set.
            da.GetData(9, ref run);
            if (!run)
            {
                // With Run off only the empty message list is set, and every other output is left
                // empty.
                da.SetDataList(5, msg);
                return;
            }

            // The model tolerance is used for the centreline length test, the keel union and the
            // bulb and split builders; 0.01 stands in when no document is active.
            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            // ResolveKeel also sets prefix, the name later given to every output object.
            var keel = ResolveKeel(da, msg, tol, out var prefix);
            if (keel == null)
            {
                Report(msg);
                da.SetDataList(5, msg);
                return;
            }

            var config = new BulbConfig();
            var json = string.Empty;
            da.GetData(4, ref json);
            var supplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // TryApply fills config and records each recognised key in supplied. A failure message
            // is added only when the call both fails and returns a message.
            if (!BulbConfigJson.TryApply(json, config, msg, supplied, out var message) && message != null)
            {
                msg.Add("Config (Json): " + message);
            }

            // A pin that is wired and carries a different value than the Json
            // row asked for is a conflict and gets reported.
            var fromJson = config.ThicknessPct;
            var fromJsonM = config.AspectRatio;
            var fromJsonF = config.FilletRadius;
            var fromJsonT = config.TeWidth;
            var pinNaca = da.GetData(5, ref config.ThicknessPct);
            var pinAspect = da.GetData(6, ref config.AspectRatio);
            var pinFillet = da.GetData(7, ref config.FilletRadius);
            var pinTe = da.GetData(8, ref config.TeWidth);
            // The canonical names must match the keys BulbConfigJson puts in supplied; the set
            // ignores case.
            Clash(msg, supplied, "BulbNaca", "BlbNACA", pinNaca, fromJson, config.ThicknessPct);
            Clash(msg, supplied, "AspectRatio", "AspRat", pinAspect, fromJsonM, config.AspectRatio);
            Clash(msg, supplied, "FilletRadius", "FilR", pinFillet, fromJsonF, config.FilletRadius);
            Clash(msg, supplied, "TeWidth", "TEwid", pinTe, fromJsonT, config.TeWidth);

            // A key that is neither in the row nor wired leaves its starting
            // value standing, so that case is named on its own line.
            if (!string.IsNullOrWhiteSpace(json))
            {
                var fallbacks = new List<string>();
                if (!pinNaca && !supplied.Contains("BulbNaca")) fallbacks.Add("BlbNACA");
                if (!pinAspect && !supplied.Contains("AspectRatio")) fallbacks.Add("AspRat");
                if (!pinFillet && !supplied.Contains("FilletRadius")) fallbacks.Add("FilR");
                if (!pinTe && !supplied.Contains("TeWidth")) fallbacks.Add("TEwid");
                if (fallbacks.Count > 0)
                {
                    msg.Add("Not supplied by the Json or a pin, using defaults: " + string.Join(", ", fallbacks) + ".");
                }
            }

            // These checks run after the pins and the Json are merged, so they apply whichever
            // source set the value. For example, a Json thickness of 0 with BlbNACA unwired
            // becomes 15 and a warning.
            if (config.ThicknessPct <= 0)
            {
                msg.Add($"BlbNACA was {Fmt(config.ThicknessPct)}; a bulb has to have thickness, using 15.");
                config.ThicknessPct = 15;
            }

            if (config.AspectRatio <= 0)
            {
                msg.Add($"AspRat was {Fmt(config.AspectRatio)}; using 1.7.");
                config.AspectRatio = 1.7;
            }

            if (config.TeWidth < 0 || config.TeWidth > 1)
            {
                msg.Add($"TEwid was {Fmt(config.TeWidth)}; clamped to 0-1.");
                // Values outside the range are pinned to the nearer end: 1.4 becomes 1 and -0.2
                // becomes 0.
                config.TeWidth = Math.Max(0.0, Math.Min(1.0, config.TeWidth));
            }

            if (config.FilletRadius < 0)
            {
                msg.Add($"FilR was {Fmt(config.FilletRadius)}; a radius cannot be negative, using 0 (sharp joint).");
                config.FilletRadius = 0;
            }

            // Millimetres, whatever the geometry is in.
            config.FilletRadius *= RhinoMath.UnitScale(
                UnitSystem.Millimeters,
                RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters);

            var stations = 25;
            // Left at 25 when Dens is unwired; the value goes to BulbBuilder unchecked.
            da.GetData(3, ref stations);

            var centreline = (Curve)null;
            da.GetData(2, ref centreline);
            // Dropping the centreline instead of returning lets the keel still pass out on its
            // own.
            if (centreline != null && !centreline.IsValid)
            {
                msg.Add("CtrCrv is not a valid curve, so no bulb was built.");
                centreline = null;
            }
            if (centreline != null)
            {
                var start = centreline.PointAtStart;
                // A centreline whose ends lie within tolerance of each other, such as a closed
                // loop, has no nose-to-tail direction to build along.
                if (start.DistanceTo(centreline.PointAtEnd) <= tol)
                {
                    msg.Add("The bulb centreline starts and ends in the same place, so no bulb was built.");
                    centreline = null;
                }
            }

            if (centreline != null)
            {
                // Only a warning; the build is still attempted.
                WarnIfAdrift(centreline, keel, msg);
            }

            // The keel is always passed out, bulb or not, so wiring the
            // component in this far and leaving Centreline empty costs nothing.
            Brep combined = keel;
            Brep bulb = null;
            var lateral = (Brep)null;
            var lateralBulb = (Brep)null;
            var loose = new List<Brep>();

            if (centreline != null)
            {
                var built = BulbBuilder.Build(keel, centreline, config, stations, tol);
                msg.AddRange(built.Messages);
                // Kept regardless of whether the boolean held, because a
                // profile is still worth wiring when it did not.
                bulb = built.BulbSolid;
                lateral = built.Lateral;
                lateralBulb = built.LateralBulb;

                // A successful union replaces the keel; otherwise combined stays the bare keel.
                // Loose pieces, when the builder returns any, take the place of combined in the
                // output below.
                if (built.Ok)
                {
                    combined = built.Solid;
                }
                else if (built.Loose.Count > 0)
                {
                    loose.AddRange(built.Loose);
                }
                else
                {
                    msg.Add("The bulb was not built, so the keel is passed out on its own.");
                }
            }

            // Ballast and keel root. Optional, and skipped while the keel and
            // the bulb are still separate pieces.
            var ballastLine = (Curve)null;
            // BalTop is read even when the bulb failed; the loose check below decides whether the
            // split runs.
            da.GetData(10, ref ballastLine);
            if (ballastLine != null && !ballastLine.IsValid)
            {
                msg.Add("BalTop is not a valid curve, so no ballast split was made.");
                ballastLine = null;
            }

            var density = DefaultLeadDensity;
            // The pin default already supplies DefaultLeadDensity, so this local initial value
            // only matters if GetData fails.
            da.GetData(11, ref density);
            if (density <= 0)
            {
                msg.Add($"LeadDen was {Fmt(density)}; a density has to be above 0, using {Fmt(DefaultLeadDensity)} (lead).");
                density = DefaultLeadDensity;
            }

            var split = (BallastResult)null;
            if (ballastLine != null)
            {
                // A split of just one of two unjoined pieces would give a ballast figure that
                // leaves out the other piece.
                if (loose.Count > 0)
                {
                    msg.Add("The keel and the bulb are still two separate solids, so the ballast split was skipped. Fix the union first.");
                }
                else
                {
                    // The split uses combined, which is the bare keel when no centreline was
                    // given.
                    split = BallastSplitter.Split(combined, ballastLine, tol);
                    msg.AddRange(split.Messages);
                }
            }

            // Model units to cubic metres for the volumes, and to millimetres
            // for the ledger row.
            var units = RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters;
            // UnitScale(from, to) returns the factor that converts from the first unit to the
            // second. In a millimetre model lengthToM is 0.001 and cubicToMetres is 1e-9, so 1.2e8
            // mm³ reports as 0.12 m³.
            var lengthToM = RhinoMath.UnitScale(units, UnitSystem.Meters);
            var cubicToMetres = lengthToM * lengthToM * lengthToM;
            // The factor used to put the ballast centroid in millimetres: 1 in a millimetre model,
            // 1000 in a metre model.
            var toMillimetres = RhinoMath.UnitScale(RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters, UnitSystem.Millimeters);

            // A named Model Object when the layer can be used, a bare Brep
            // when it cannot.
            var keelLayer = ModelObjectIo.LayerByName("A-keel");
            var ballastLayer = ModelObjectIo.LayerByName("C-keel");
            var latLayer = ModelObjectIo.LayerByName("G-foil");

            var solids = new List<object>();
            var volumes = new List<double>();
            var points = new List<Point3d>();

            // In the loose case Vol still gets one total and CoV one point, so the later list
            // positions match the joined case.
            if (loose.Count > 0)
            {
                // Two pieces: pass each out on its own, then report the sum.
                // The first keeps the keel's name; the bulb piece gets a suffix.
                var loosePrefixes = new[] { prefix, prefix + " bulb" };
                for (var i = 0; i < loose.Count; i++)
                {
                    // A third or later piece is numbered by its one-based position, e.g. "Keel 3".
                    var name = i < loosePrefixes.Length ? loosePrefixes[i] : prefix + " " + (i + 1);
                    solids.Add(Wrap(loose[i], name, keelLayer));
                }

                var sum = 0.0;
                foreach (var piece in loose)
                {
                    // Measure returns 0 for a piece that is not closed, so the sum then covers
                    // only the closed pieces and a warning is added.
                    sum += Measure(piece, prefix, msg, out _) * cubicToMetres;
                }
                volumes.Add(sum);
                // A bounding-box centre is used here rather than a volume centroid, since the
                // pieces are measured separately.
                points.Add(loose[0].GetBoundingBox(true).Center);
            }
            else
            {
                solids.Add(Wrap(combined, prefix, keelLayer));

                var volume = Measure(combined, prefix, msg, out var centroid);
                volumes.Add(volume * cubicToMetres);
                points.Add(centroid);
            }

            if (bulb != null)
            {
                // Only the centroid is kept; the bulb's volume is not added to Vol. The bulb
                // centroid is the second CoV point whether or not the union held.
                Measure(bulb, prefix + " bulb", msg, out var bulbCentroid);
                points.Add(bulbCentroid);
            }

            var ballastMass = 0.0;
            var ballastCentre = Point3d.Unset;
            var ballastJson = string.Empty;

            // The lead casting and the keel stub go out as their own Model
            // Objects, only when the split ran.
            if (split != null && split.Divided)
            {
                // Vol gains the ballast volume and then the stub volume, after the whole-solid
                // figure.
                var ballastMeasured = Measure(split.Ballast, prefix + " ballast", msg, out var ballastCentroid);
                volumes.Add(ballastMeasured * cubicToMetres);

                // A missing stub still gets a 0 entry so that the ballast and stub always sit at
                // the same list positions.
                var rootMeasured = split.Stub != null
                    ? Measure(split.Stub, prefix + " root", msg, out _)
                    : 0.0;
                volumes.Add(rootMeasured * cubicToMetres);

                // Mass is volume in m³ times kg/m³, rounded to the nearest kilogramme: 0.12 m³ of
                // lead at 11000 gives 1320 kg.
                ballastMass = Math.Round(ballastMeasured * cubicToMetres * density);
                ballastCentre = ballastCentroid;
                da.SetData(6, Wrap(split.Ballast, "Keel ballast", ballastLayer));
                if (split.Stub != null)
                {
                    da.SetData(7, Wrap(split.Stub, "Keel Root", ballastLayer));
                }

                // One ledger row: the mass, the centre in millimetres and the
                // density it was worked out with.
                ballastJson = BallastJson.Write(
                    ballastMass,
                    ballastCentroid * toMillimetres,
                    density);
                Announce(prefix, ballastMeasured * cubicToMetres, ballastMass, density);
            }

            var profiles = new List<object>();
            if (lateral != null)
            {
                profiles.Add(Wrap(lateral, prefix + " lateral", latLayer));
            }

            if (lateralBulb != null)
            {
                profiles.Add(Wrap(lateralBulb, prefix + " bulb lateral", latLayer));
            }

            da.SetDataList(0, solids);
            da.SetDataList(1, volumes);
            da.SetDataList(2, points);
            da.SetDataList(3, profiles);
            // Solid is false whenever the pieces are loose, even if each piece is closed on its
            // own.
            da.SetData(4, loose.Count == 0 && combined != null && combined.IsSolid);
            // A zero mass, which is also what an unclosed ballast piece measures, leaves Mass
            // empty rather than reporting 0.
            if (ballastMass > 0) da.SetData(8, ballastMass);
            if (ballastCentre.IsValid) da.SetData(9, ballastCentre);
            if (ballastJson.Length > 0)
            {
                // Jd and Js carry the same text.
                da.SetData(10, ballastJson);
                da.SetData(11, ballastJson);
            }
            // Messages are raised as warnings and passed to Msg on every path after the Run check.
            Report(msg);
            da.SetDataList(5, msg);
        }

        /// <summary>
        /// KeelO first: it is a built keel. GeomO falls back to building one
        /// here, with the same routine as the NacaFoil component, so the two
        /// agree on what a bare edge-curve pair produces.
        /// </summary>
        private Brep ResolveKeel(IGH_DataAccess da, List<string> msg, double tol, out string prefix)
        {
            prefix = "Keel";

            var built = new List<IGH_Goo>();
            da.GetDataList(0, built);

            var solids = new List<Brep>();
            foreach (var goo in built)
            {
                // Items that give no Brep or an invalid one are dropped without a message.
                var solid = ModelObjectIo.BrepOf(goo);
                if (solid != null && solid.IsValid)
                {
                    solids.Add(solid);

                    if (solids.Count == 1)
                    {
                        // Names the bulb part off the keel it was built from.
                        var name = ModelObjectIo.NameOf(goo);
                        if (!string.IsNullOrWhiteSpace(name)) prefix = name;
                    }
                }
            }

            var edges = new List<IGH_Goo>();
            // GeomO is read even when KeelO has solids, so the both-wired case can be reported.
            da.GetDataList(1, edges);

            if (solids.Count > 0)
            {
                if (edges.Count > 0)
                {
                    msg.Add("KeelO and GeomO are both wired. The solid on KeelO is used and the edge curves are ignored; unwire one of them.");
                }

                if (solids.Count == 1)
                {
                    return solids[0];
                }

                msg.Add($"KeelO carried {solids.Count} solids, so they were unioned before the bulb was added.");
                var united = Brep.CreateBooleanUnion(solids.ToArray(), tol);
                // The union counts only when it yields exactly one Brep; a result in several
                // pieces falls through to the first input solid.
                if (united != null && united.Length == 1 && united[0] != null)
                {
                    return united[0];
                }

                msg.Add($"The {solids.Count} solids on KeelO would not union; the first is used. Wire one keel at a time.");
                return solids[0];
            }

            if (edges.Count == 0)
            {
                msg.Add("Nothing to build on: wire a keel solid into KeelO, or its leading-edge and trailing-edge curves into GeomO.");
                return null;
            }

            // The edge resolver adds its own messages and sets prefix through its out argument.
            if (!NacaFoilComponent.ResolveEdges(edges, msg, out var leadingEdge, out var trailingEdge, out prefix))
            {
                return null;
            }

            // The keel takes its thickness from the Json row like any other
            // foil.
            var keelConfig = new FoilConfig();
            var keelJson = string.Empty;
            // The same Json pin feeds both readers, so one row carries keel and bulb settings.
            da.GetData(4, ref keelJson);
            var keelSupplied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keelWarnings = new List<string>();
            // The result is not checked; a row that fails to parse leaves the FoilConfig defaults,
            // which the empty-supplied note below then reports.
            FoilConfigJson.TryApply(keelJson, keelConfig, keelWarnings, keelSupplied, out _);

            // The row carries bulb keys the foil reader does not know, so
            // those are not reported here.
            foreach (var warning in keelWarnings)
            {
                // Warnings are filtered by their text, so this depends on the foil reader's
                // wording containing "unrecognised key".
                if (warning.IndexOf("unrecognised key", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    msg.Add(warning);
                }
            }

            // An empty supplied set means no foil key came from the row, so the keel is on
            // FoilConfig's starting thicknesses.
            if (keelSupplied.Count == 0)
            {
                msg.Add(
                    $"The keel is being built here from GeomO on default NACA thickness " +
                    $"({Fmt(keelConfig.RootThicknessPct)}% root, {Fmt(keelConfig.TipThicknessPct)}% tip). " +
                    $"Wire the Jk row into Json, or build the keel with the NacaFoil component and wire the solid into KeelO.");
            }

            var built2 = FoilBuilder.Build(
                leadingEdge, trailingEdge, keelConfig,
                12, 40,
                false, Plane.Unset, tol,
                keelConfig.Spacing, keelConfig.SpacingStrength);
            msg.AddRange(built2.Messages);

            // Foils[0] below is reached only when the build reports Ok.
            if (!built2.Ok)
            {
                msg.Add("The keel would not build from the curves on GeomO.");
                return null;
            }

            // Only the first foil is kept; the rest are discarded.
            if (built2.Foils.Count > 1)
            {
                msg.Add("The Json canted the keel into a pair, but a bulb goes on a single fin. Only the first foil is used.");
            }

            return built2.Foils[0];
        }

        /// <summary>
        /// A bulb with both ends of its centreline outside the keel's
        /// slightly enlarged bounding box will not union with the keel.
        /// </summary>
        private static void WarnIfAdrift(Curve centreline, Brep keel, List<string> msg)
        {
            // Inflate grows the box by the given amount on every side: a keel box with a 2000 mm
            // diagonal gains 100 mm each way.
            var bounds = keel.GetBoundingBox(true);
            bounds.Inflate(0.05 * bounds.Diagonal.Length);

            // One end near the keel is enough; the check does not test whether the curve passes
            // through the keel.
            if (bounds.Contains(centreline.PointAtStart) || bounds.Contains(centreline.PointAtEnd))
            {
                return;
            }

            msg.Add("Neither end of the bulb centreline is near the keel, so the two will not union. Draw the centreline so its forward end sits inside the keel.");
        }

        private static double Measure(Brep brep, string name, List<string> msg, out Point3d centroid)
        {
            centroid = Point3d.Unset;
            if (brep == null)
            {
                return 0.0;
            }

            // Mass properties are computed only for a closed Brep; an open one, or a failed
            // computation, takes the fallback below.
            var props = brep.IsSolid ? VolumeMassProperties.Compute(brep) : null;
            if (props == null)
            {
                // In the fallback the returned volume is 0, and callers multiply it through, so
                // the ballast mass also comes out 0.
                msg.Add($"{name}: not a closed solid, so the volume and the centroid fall back to the bounding-box centre.");
                centroid = brep.GetBoundingBox(true).Center;
                return 0.0;
            }

            centroid = props.Centroid;
            // The absolute value keeps the reported volume positive whatever sign the computation
            // returns.
            return Math.Abs(props.Volume);
        }

        /// <summary>
        /// A named Model Object on the given layer; when that cannot be made
        /// it degrades to the bare Brep goo.
        /// </summary>
        private static object Wrap(Brep brep, string name, int layer)
        {
            // A null Brep gives null, which becomes an empty item in the output.
            if (brep == null) return null;

            var created = ModelObjectIo.Create(brep, name, layer);
            // When Create yields null, the bare GH_Brep still carries the geometry, just without
            // name or layer.
            return created ?? (object)new GH_Brep(brep);
        }

        /// <summary>
        /// The density that was used, the volume it was applied to and the
        /// mass that came out, written to the Rhino command line.
        /// </summary>
        private static void Announce(string prefix, double volumeM3, double massKg, double density)
        {
            // Invariant culture keeps a dot as the decimal mark; the volume shows up to four
            // decimals, the density as a whole number and the mass to one decimal.
            Rhino.RhinoApp.WriteLine(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}: ballast {1:0.####} m3 at {2:0} kg/m3 = {3:0.0} kg.",
                prefix, volumeM3, density, massKg));
        }

        /// <summary>
        /// At most three decimals with trailing zeros dropped: 1.7000 gives "1.7" and 0.12345 gives
        /// "0.123".
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Reports a pin that was wired with one figure while the Json row
        /// asked for another, so the Json figure is not silently lost.
        /// </summary>
        private static void Clash(List<string> msg, HashSet<string> supplied, string canonical, string pin, bool pinWired, double fromJson, double used)
        {
            // A conflict needs all three conditions: the pin is wired, the Json row supplied the
            // key, and the two values differ by at least 1e-9. For example, Json AspectRatio 1.7
            // with AspRat wired to 1.5 produces one message.
            if (!pinWired)
            {
                return;
            }

            if (supplied == null || !supplied.Contains(canonical))
            {
                return;
            }

            if (Math.Abs(fromJson - used) < 1e-9)
            {
                return;
            }

            msg.Add($"The {pin} pin is wired and supplied {Fmt(used)}, so the Json value {Fmt(fromJson)} was not used. Unwire {pin} to let the Json through.");
        }

        private void Report(List<string> msg)
        {
            foreach (var text in msg)
            {
                // Every message is raised at Warning level, so advisory notes turn the component
                // orange just as failures do.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, text);
            }
        }
    }
}
