/*
 * Builds NACA keel, rudder or foil solids in Grasshopper from a leading-edge curve and a
 * trailing-edge curve. Before each solve the Family input is synced against the section-family
 * list. A solve then tells the two edges apart, fills a FoilConfig from the Json text, and lets
 * any wired pin override the matching Json key. It validates and clamps the result and hands
 * everything to FoilBuilder.Build. The built foils are wrapped as named Model Objects on a layer
 * chosen by the edge name, with per-foil volume in cubic metres, centroid and edge plane output in
 * one shared order. Every note collected along the way is shown both in Msg and as component
 * warnings.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Powering.Foil;

namespace RalvoNix.Powering
{
    /// <summary>
    /// NACA keel, rudder and foil builder.
    /// One instance of this component builds one foil set: one foil, a mirrored
    /// pair, or a four-foil set when Multi is on.
    /// </summary>
    public class NacaFoilComponent : GH_Component
    {
        /// <summary>Input index of the Family pin.</summary>
        private const int PinFamily = 6;

        /// <summary>
        /// Passes the display name, nickname, description and the "RalvoNix"/"Performance" tab and
        /// panel to GH_Component.
        /// </summary>
        public NacaFoilComponent() : base(
            "NACA Foil",
            "NacaFoil",
            "Builds a keel, rudder or foil between a leading-edge and a trailing-edge " +
            "curve. Sections are NACA, cut perpendicular to the span, thickness tapering " +
            "from root to tip. Mirror cants a pair about the hull centreline; Multi copies " +
            "the set to the other demihull.",
            "RalvoNix", "Performance")
        { }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// detaches every existing instance.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6B1D4E27-9A83-4C55-8F0E-1D3A7C62B940");

        /// <summary>
        /// Primary tier.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.For("NacaFoil");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Input 0 is generic rather than a curve parameter, so both Model Objects and plain
            // curves are accepted; ResolveEdges pulls a curve out of each.
            p.AddGenericParameter("EdgeCurves", "GeomO", 
                "The leading-edge and trailing-edge curves, as Model Objects or plain " +
                "curves. Named 'LE'/'Leading' and 'TE'/'Trailing' where possible; " +
                "otherwise the more forward one is the leading edge.",
                GH_ParamAccess.list);
            // Input 1, default 12. The stated minimum of 2 is not checked here; the value goes
            // unchanged to FoilBuilder.Build.
            p.AddIntegerParameter("Chords", "Chrds", 
                "Number of sections built between the root and the tip. Minimum 2.",
                GH_ParamAccess.item, 12);
            p.AddIntegerParameter("Density", "Dens",
                "Points per surface on each section. Cosine spaced, so they bunch at " +
                "the leading and trailing edges.",
                GH_ParamAccess.item, 40);
            p.AddPlaneParameter("MirrorPlane", "MirrPl",
                "The multihull mirror plane. Used only when Multi is true.",
                GH_ParamAccess.item, Plane.Unset);
            p.AddBooleanParameter("Multihull", "Multi",
                "Copy the whole foil set across MirrPl to the other demihull.",
                GH_ParamAccess.item, false);
            // Input 5. When it is left empty, only pins and FoilConfig defaults apply, and the
            // list of unspecified settings is not reported.
            p.AddTextParameter("Config", "Json",
                "The JsonPack row (Jk, Jr or Jf): root and tip NACA thickness, camber, " +
                "trailing-edge width and mirror angle. A key that is not recognised is " +
                "reported in Msg rather than quietly ignored.",
                GH_ParamAccess.item, string.Empty);

            // The pins. A pin that is wired wins over the matching Json key.
            p.AddIntegerParameter("Family", "Family",
                "Section series. Wire a value list and it fills itself in. " +
                "0 = 4-digit symmetric 00tt, 1 = 4-digit cambered mptt, " +
                "2 = 4-digit modified 00tt-IJ, 3 = 5-digit 230xx, 4 = 63-series, " +
                "5 = 64-series, 6 = 65-series. Thickness is not part of the choice: " +
                "it comes from RtNACA and TpNACA so the foil can taper.",
                GH_ParamAccess.item, (int)NacaFamily.FourDigitSymmetric);
            // Inputs 7 to 12 have no default, so GetData returns false for each unwired one, and
            // SolveInstance uses that false to keep the Json value.
            p.AddNumberParameter("RootNACA", "RtNACA",
                "NACA thickness at the root, percent of chord. The '00-' number: " +
                "12 means a 12% section.",
                GH_ParamAccess.item);
            p.AddNumberParameter("TipNACA", "TpNACA",
                "NACA thickness at the tip, percent of chord. Thickness tapers " +
                "linearly between root and tip.",
                GH_ParamAccess.item);
            p.AddNumberParameter("Camber", "Camber",
                "Maximum camber, percent of chord. 0 gives a symmetric section " +
                "whatever the family. Camber always bulges so the lift is upward.",
                GH_ParamAccess.item);
            p.AddNumberParameter("CamberPos", "CambP",
                "Position of the maximum camber, percent of chord aft of the " +
                "leading edge.",
                GH_ParamAccess.item);
            p.AddNumberParameter("TEWidth", "TEwid",
                "Trailing-edge width factor, 0 to 1. 1 is the standard NACA finite " +
                "trailing edge, 0 closes it to a knife edge.",
                GH_ParamAccess.item);
            p.AddNumberParameter("Mirror", "Mirror",
                "0 = one foil. Any other value is the cant angle to the vertical, " +
                "in degrees, taken about the leading-edge root point, and a mirrored " +
                "pair is made about the hull centreline. Positive leans the foil " +
                "outboard, so draw the curves on the side you want.",
                GH_ParamAccess.item);
            // Input 13 with default false, so nothing is built until Run is switched on.
            p.AddBooleanParameter("Run", "Run",
                "Build the foil. False passes nothing out.",
                GH_ParamAccess.item, false);

            // Inputs 14 to 17 also have no default. When unwired, their FoilConfig values from the
            // Json or the class defaults stand.
            p.AddIntegerParameter("LERadiusIndex", "LEidx",
                "4-digit modified only: leading-edge radius index, 0-9. 6 is the " +
                "standard 4-digit nose, lower is sharper, higher is blunter. " +
                "Ignored by every other family.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("ThicknessPos", "TkPos",
                "4-digit modified only: position of maximum thickness, in tenths of " +
                "chord. 3 = 30%, 5 or 6 pushes it aft to hold laminar flow longer. " +
                "Ignored by every other family.",
                GH_ParamAccess.item);

            p.AddIntegerParameter("Spacing", "Space",
                "How the sections are spread along the span. 0 = equal spacing " +
                "everywhere. 1 = closer together where the edge curves turn, which " +
                "on a fin keel is the last fifth of the span. 1 reaches the same " +
                "accuracy with about a third of the chords.",
                GH_ParamAccess.item);
            p.AddNumberParameter("SpacingStrength", "SpcStr",
                "How hard the curvature spacing bunches, when Space is 1. 0 is plain " +
                "equal spacing, 3 is the default, 5 is about the limit: past that " +
                "the straight mid-span is starved and the error climbs again.",
                GH_ParamAccess.item);

            // Every input is marked optional so the component still solves with nothing wired; the
            // pins without defaults then simply report no data.
            for (int i = 0; i < p.ParamCount; i++)
                p.Param(i).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices 0 to 5 in this order are the ones SolveInstance writes to by number,
            // so reordering here would misroute the data.
            p.AddGenericParameter("Foils", "FoilO",
                "The lofted foil solids. One, two when Mirror is on, four when " +
                "Multi is on as well.",
                GH_ParamAccess.list);
            p.AddGenericParameter("LateralSurface", "LatSrf",
                "The foil profile flattened onto the centreplane, for the centre " +
                "of lateral resistance.",
                GH_ParamAccess.item);
            p.AddTextParameter("Messages", "Msg",
                "Warnings, unrecognised JSON keys and settings that fell back to " +
                "a default.",
                GH_ParamAccess.list);
            p.AddNumberParameter("Volume", "Vol",
                "Volume of each foil in cubic metres, in the same order as FoilO. " +
                "Whatever the model units are, this output is always m3.",
                GH_ParamAccess.list);
            p.AddPointParameter("CentreOfVolume", "CoV",
                "Centre of volume of each foil, in the same order as FoilO. Model " +
                "units, not metres, so it lands where the foil is.",
                GH_ParamAccess.list);
            p.AddPlaneParameter("FoilPlane", "FoilPl",
                "The plane of each foil's leading and trailing edges, after the " +
                "cant and mirrors, in the same order as FoilO. For the Lines " +
                "drawing. X runs aft along world X, Y runs up the span, so an " +
                "upright foil gives a plane parallel to world XZ. Empty when the " +
                "edge curves are not planar.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs ahead of each solve so the Family input is synced before its value is read.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Skips the sync when the input list is shorter than the Family index, which avoids
            // indexing past the end.
            if (Params.Input.Count <= PinFamily)
                return;
            // Hands the Family input, the family list and the FourDigitSymmetric default to
            // FoilValueList.Sync.
            FoilValueList.Sync(Params.Input[PinFamily], FoilValueList.Families,
                (int)NacaFamily.FourDigitSymmetric);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var msg = new List<string>();
            bool run = false;
            da.GetData(13, ref run);
            // With Run false, only the empty Msg list is written, and every other output stays
            // empty.
            if (!run) { da.SetDataList(2, msg); return; }

            // The two edge curves. Either order is accepted; they are told apart
            // by their name, not by their position in the list.
            var goos = new List<IGH_Goo>();
            da.GetDataList(0, goos);
            // On failure ResolveEdges has already added the reason to msg. On success, prefix
            // carries the name used for foil naming and layer choice.
            if (!ResolveEdges(goos, msg, out Curve le, out Curve te, out string prefix))
            {
                Report(msg);
                da.SetDataList(2, msg);
                return;
            }

            // Json first, then the pins, so a wired pin wins.
            var config = new FoilConfig();
            string json = string.Empty;
            da.GetData(5, ref json);
            // Case-insensitive, so the later checks such as "RootNaca" match a Json key written in
            // any case.
            var keysSupplied = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            // A message is added only when TryApply fails with a reason; a failure that leaves
            // fail null adds nothing here.
            if (!FoilConfigJson.TryApply(json, config, msg, keysSupplied, out string fail)
                && fail != null)
                msg.Add("Config (Json): " + fail);

            // Example: if the Json set Family 1 and the pin is unwired, the pin is not read and 1
            // stands. If the Json gave no Family, the pin is read and an unwired pin yields its
            // default 0.
            int family = (int)config.Family;
            if (Params.Input[PinFamily].SourceCount > 0 || !keysSupplied.Contains("Family"))
                da.GetData(6, ref family);
            // An out-of-range value such as 9 leaves config.Family as the Json or class default
            // and reports which family was used.
            if (Enum.IsDefined(typeof(NacaFamily), family))
                config.Family = (NacaFamily)family;
            else
                msg.Add("Family " + family + " is not a section family; using " +
                    NacaSection.NameOf(config.Family) + ".");

            // A pin wins over the Json only when GetData reports that it
            // supplied a value.
            double rootNow = config.RootThicknessPct, tipNow = config.TipThicknessPct,
                   camNow = config.CamberPct,          camPosNow = config.CamberPosPct,
                   teNow = config.TeWidth,             mirrorNow = config.MirrorDeg;
            // Each GetData writes into the config field only when it returns true. The values
            // snapshotted just above are therefore the Json values that Clash compares against.
            bool rootWired = da.GetData(7, ref config.RootThicknessPct);
            bool tipWired = da.GetData(8, ref config.TipThicknessPct);
            bool camWired = da.GetData(9, ref config.CamberPct);
            bool camPosWired = da.GetData(10, ref config.CamberPosPct);
            bool teWired = da.GetData(11, ref config.TeWidth);
            bool mirWired = da.GetData(12, ref config.MirrorDeg);
            // Reports only when a pin was wired, the Json also carried that key, and the two
            // values differ.
            Clash(msg, keysSupplied, "RootNaca", "RtNACA", rootWired, rootNow, config.RootThicknessPct);
            Clash(msg, keysSupplied, "TipNaca", "TpNACA", tipWired, tipNow, config.TipThicknessPct);
            Clash(msg, keysSupplied, "Camber", "Camber", camWired, camNow, config.CamberPct);
            Clash(msg, keysSupplied, "CamberPos", "CambP", camPosWired, camPosNow, config.CamberPosPct);
            Clash(msg, keysSupplied, "TeWidth", "TEwid", teWired, teNow, config.TeWidth);
            Clash(msg, keysSupplied, "Mirror", "Mirror", mirWired, mirrorNow, config.MirrorDeg);

            // The two modified-family pins.
            da.GetData(14, ref config.LeRadiusIndex);
            // No wired flag is kept for these two, so an unwired pin leaves the Json value. They
            // are range-checked later only for the modified family.
            da.GetData(15, ref config.MaxThickTenths);

            // Spacing is an enum, so it comes in as its underlying int and is
            // checked the same way Family is.
            int space = (int)config.Spacing;
            // The spacing mode changes only when the pin supplies a value. Example: Space 7 is not
            // a StationSpacing member, so the Json or default mode stays and a note is added.
            if (da.GetData(16, ref space))
            {
                if (Enum.IsDefined(typeof(StationSpacing), space))
                    config.Spacing = (StationSpacing)space;
                else
                    msg.Add("Space " + space + " is not a spacing mode; using "
                        + config.Spacing + ".");
            }
            // An unwired pin leaves the Json or default strength unchanged.
            da.GetData(17, ref config.SpacingStrength);

            // Counts, plane and multihull switch, defaulted locally.
            int chords = 12, density = 40;
            bool multi = false;
            Plane mirrorPlane = Plane.Unset;
            // The locals and the pin defaults both give 12 chords and 40 points. The plane stays
            // Plane.Unset unless wired, and it is passed unchanged to the builder.
            da.GetData(1, ref chords);
            da.GetData(2, ref density);
            da.GetData(3, ref mirrorPlane);
            da.GetData(4, ref multi);

            // List the settings that neither the Json nor a pin supplied, so the
            // user sees which defaults were used.
            if (!string.IsNullOrWhiteSpace(json))
            {
                // Collects the display nicknames of settings that came from neither source, so the
                // user can see where defaults were used.
                var unspecified = new List<string>();
                if (!rootWired && !keysSupplied.Contains("RootNaca")) unspecified.Add("RtNACA");
                if (!tipWired && !keysSupplied.Contains("TipNaca")) unspecified.Add("TpNACA");
                if (!teWired && !keysSupplied.Contains("TeWidth")) unspecified.Add("TEwid");
                if (!mirWired && !keysSupplied.Contains("Mirror")) unspecified.Add("Mirror");
                // Camber and its position are listed only for the cambered family, where they
                // shape the section.
                if (config.Family == NacaFamily.FourDigitCambered)
                {
                    if (!camWired && !keysSupplied.Contains("Camber")) unspecified.Add("Camber");
                    if (!camPosWired && !keysSupplied.Contains("CamberPos")) unspecified.Add("CambP");
                }
                if (unspecified.Count > 0)
                    msg.Add("Not supplied by the Json or a pin, using defaults: " +
                        string.Join(", ", unspecified) + ".");
            }

            // Non-positive thickness stops the solve before building. Example: root 12 and tip 0
            // gives the message "got 12 and 0" and no geometry.
            if (config.RootThicknessPct <= 0 || config.TipThicknessPct <= 0)
            {
                msg.Add("Root and tip NACA thickness must both be above 0; got " +
                    Fmt(config.RootThicknessPct) + " and " + Fmt(config.TipThicknessPct) + ".");
                Report(msg);
                da.SetDataList(2, msg);
                return;
            }
            // The clamp keeps building going. Example: 1.4 becomes 1 and -0.2 becomes 0, each with
            // a note.
            if (config.TeWidth < 0 || config.TeWidth > 1)
            {
                msg.Add("TEwid was " + Fmt(config.TeWidth) + "; clamped to 0-1.");
                config.TeWidth = Math.Max(0, Math.Min(1, config.TeWidth));
            }
            // Only a warning, and the build still proceeds. The 1e-9 margin treats a camber of
            // effectively zero as none.
            if (Math.Abs(config.CamberPct) > 1e-9 && config.Family == NacaFamily.FourDigitSymmetric)
                msg.Add("Camber is " + Fmt(config.CamberPct) + "% but the family is " +
                    "symmetric, so it is ignored. Pick the cambered family to use it.");

            // The modified family's two shape pins mean nothing against any
            // other family, so a Json that set them quietly did nothing.
            if (config.Family != NacaFamily.FourDigitModified)
            {
                // The warning appears only when the Json named these keys. Wired-only LEidx/TkPos
                // values on another family pass silently.
                if (keysSupplied.Contains("LeRadius") || keysSupplied.Contains("ThickPos"))
                    msg.Add("LEidx / TkPos were supplied but the family is " +
                        NacaSection.NameOf(config.Family) + ", which has a fixed nose " +
                        "shape, so they do nothing. Set Family to 2 (4-digit " +
                        "modified) to use them.");
            }
            else
            {
                // Example: LEidx 12 is clamped to 9 and LEidx -1 to 0.
                if (config.LeRadiusIndex < 0 || config.LeRadiusIndex > 9)
                {
                    msg.Add("LEidx was " + config.LeRadiusIndex + "; clamped to 0-9 " +
                        "(6 = the standard nose).");
                    config.LeRadiusIndex = Math.Max(0, Math.Min(9, config.LeRadiusIndex));
                }
                // Example: TkPos 8 is clamped to 6 and TkPos 1 to 2.
                if (config.MaxThickTenths < 2 || config.MaxThickTenths > 6)
                {
                    msg.Add("TkPos was " + config.MaxThickTenths + " tenths; the " +
                        "published table covers 2-6, so it was clamped.");
                    config.MaxThickTenths = Math.Max(2, Math.Min(6, config.MaxThickTenths));
                }
            }

            // Uses the active document's absolute tolerance, or 0.01 when no document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Spacing mode and strength are passed separately, although they also sit inside
            // config.
            var built = FoilBuilder.Build(le, te, config, chords, density,
                multi, mirrorPlane, tol, config.Spacing, config.SpacingStrength);
            msg.AddRange(built.Messages);
            // The builder's own messages were appended just above, so a failed build still
            // explains itself in Msg before returning with no geometry.
            if (!built.Ok)
            {
                Report(msg);
                da.SetDataList(2, msg);
                return;
            }

            // One Model Object per foil, numbered when there is more than one.
            int layer = LayerFor(prefix);
            // These three lists gain exactly one entry per foil in the loop, which keeps FoilO,
            // Vol and CoV index-aligned.
            var foilGoos = new List<object>();
            var volumesOut = new List<double>();
            var covOut = new List<Point3d>();
            // Linear scale from model units to metres, assuming millimetres when there is no
            // active document.
            double modelToMetreLinear = RhinoMath.UnitScale(
                RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Millimeters,
                UnitSystem.Meters);
            // Volume scales with the cube. Example: in millimetres the factor is 0.001³ = 1e-9, so
            // 2,000,000 mm³ gives 0.002 m³.
            double modelToMetre = modelToMetreLinear * modelToMetreLinear * modelToMetreLinear;
            for (int f = 0; f < built.Foils.Count; f++)
            {
                // Example: prefix "Keel" with two foils gives "Keel 1" and "Keel 2"; a single foil
                // is plain "Keel".
                string nm = built.Foils.Count == 1 ? prefix : prefix + " " + (f + 1);
                // Falls back to a plain GH_Brep when ModelObjectIo.Create returns null, so an
                // entry is always added.
                foilGoos.Add(ModelObjectIo.Create(built.Foils[f], nm, layer) ?? (object)new GH_Brep(built.Foils[f]));

                // Mass properties are computed only for closed solids, and a null result from
                // Compute takes the same fallback path.
                VolumeMassProperties vmp = built.Foils[f].IsSolid ? VolumeMassProperties.Compute(built.Foils[f]) : null;
                if (vmp == null)
                {
                    msg.Add(nm + ": not a closed solid, so the volume and CoV fall back to the bounding-box centre.");
                    volumesOut.Add(0);
                    // The fallback volume is 0, and the CoV is the bounding-box centre, so the
                    // per-foil order is kept.
                    covOut.Add(built.Foils[f].GetBoundingBox(true).Center);
                }
                else
                {
                    // Abs keeps the volume positive whatever sign Compute returns; the centroid
                    // stays in model units.
                    volumesOut.Add(Math.Abs(vmp.Volume) * modelToMetre);
                    covOut.Add(vmp.Centroid);
                }
            }
            da.SetDataList(0, foilGoos);
            da.SetDataList(3, volumesOut);
            da.SetDataList(4, covOut);
            // The planes come straight from the builder and can hold fewer entries than the foils,
            // for example none when the edges are not planar.
            da.SetDataList(5, built.Planes);

            // The centreplane lateral-resistance surface, on the G-foil layer.
            if (built.Lateral != null)
            {
                // The lateral surface always goes on the G-foil layer, whatever layer the foils
                // used.
                int lr = ModelObjectIo.LayerByName("G-foil");
                da.SetData(1, ModelObjectIo.Create(built.Lateral, prefix + " lateral", lr) ?? (object)new GH_Brep(built.Lateral));
            }

            // Announce runs after all outputs are set, and Report then turns the full list,
            // builder notes included, into warnings.
            Announce(prefix, built.Foils, volumesOut, config);
            Report(msg);
            da.SetDataList(2, msg);
        }

        /// <summary>
        /// Writes one line to the Rhino command line once the count of closed
        /// foils is known: the total volume when all of them capped, otherwise
        /// how many did not cap to a solid.
        /// </summary>
        private static void Announce(string prefix, List<Brep> foils,
            List<double> volumes, FoilConfig config)
        {
            // Counts only non-null solid Breps as capped.
            int capped = 0;
            foreach (var f in foils)
                if (f != null && f.IsSolid) capped++;

            double total = 0;
            foreach (double v in volumes) total += v;
            string plural = foils.Count == 1 ? "foil" : "foils";

            // An empty foil list also takes this branch, because 0 equals 0, and prints a zero
            // total.
            if (capped == foils.Count)
                RhinoApp.WriteLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}: {1} closed {2} generated successfully - {3}, " +
                    "{4:0.####} m3 total.",
                    prefix, foils.Count, plural, NacaSection.NameOf(config.Family), total));
            else
                RhinoApp.WriteLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0}: {1} of {2} {3} closed - {4} did not cap to a solid. See Msg.",
                    prefix, capped, foils.Count, plural, foils.Count - capped));
        }

        /// <summary>
        /// Works out which of the two curves is the leading edge: by name first,
        /// then by the lower bounding-box centre X, and says in Msg when it
        /// had to assume.
        /// </summary>
        internal static bool ResolveEdges(List<IGH_Goo> goos, List<string> msg,
            out Curve le, out Curve te, out string prefix)
        {
            // These defaults are what the caller sees when the method returns false.
            le = null; te = null; prefix = "Foil";

            var curves = new List<Curve>();
            var names = new List<string>();
            foreach (var g in goos)
            {
                // Inputs that give no curve, or an invalid one, are dropped before counting, so
                // they do not use up one of the two slots.
                var c = ModelObjectIo.CurveOf(g);
                if (c == null || !c.IsValid) continue;
                curves.Add(c);
                names.Add(ModelObjectIo.NameOf(g) ?? string.Empty);
            }
            if (curves.Count < 2)
            {
                msg.Add("GeomO needs two valid curves, a leading edge and a trailing " +
                    "edge; got " + curves.Count + ".");
                return false;
            }
            // A warning only; the extra curves are ignored.
            if (curves.Count > 2)
                msg.Add("GeomO carried " + curves.Count + " curves; only the first two " +
                    "are used.");

            // Name first, because it is the only test that is right for a
            // trailing edge at X = 0 and a leading edge behind it.
            int l = -1, t = -1;
            // Only the first two curves are examined. The continue stops one curve from being
            // taken as both edges.
            for (int i = 0; i < Math.Min(2, curves.Count); i++)
            {
                string n = names[i] ?? string.Empty;
                // Example: "Keel LE" matches both " le" and the LE ending. "Keel TE" matches
                // neither, so it falls to the trailing test.
                if (l < 0 && (Has(n, "leading") || Has(n, " le") || n.EndsWith("LE", StringComparison.OrdinalIgnoreCase)))
                { l = i; continue; }
                if (t < 0 && (Has(n, "trailing") || Has(n, " te") || n.EndsWith("TE", StringComparison.OrdinalIgnoreCase)))
                    t = i;
            }
            // When only one curve is named, the other is taken as the opposite edge. Example: only
            // curve 1 is "Rudder TE", so t = 1 and l = 0.
            if (l >= 0 && t < 0) t = 1 - l;
            if (t >= 0 && l < 0) l = 1 - t;

            // Fallback by bounding-box centre X; a tie goes to curve 0. Example: x0 = 3 and x1 = 1
            // makes curve 1 the leading edge.
            if (l < 0 || t < 0 || l == t)
            {
                double x0 = curves[0].GetBoundingBox(true).Center.X;
                double x1 = curves[1].GetBoundingBox(true).Center.X;
                l = x0 <= x1 ? 0 : 1;
                t = 1 - l;
                msg.Add("The edge curves are not named LE/TE, so the forward one " +
                    "(lower X) is taken as the leading edge. Name them if the foil " +
                    "comes out back to front.");
            }
            le = curves[l]; te = curves[t];
            // The prefix comes from the leading-edge name only.
            prefix = PrefixFrom(names[l]);
            return true;
        }

        /// <summary>
        /// Case-insensitive substring test that treats a null haystack as no match.
        /// </summary>
        private static bool Has(string haystack, string needle)
        {
            return haystack != null && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Strips the known edge suffixes so 'Keel LE' gives a foil named plain
        /// 'Keel'. A curve called 'Keel' is left alone.
        /// </summary>
        private static string PrefixFrom(string name)
        {
            // Searches the suffixes in list order, longest phrases first, so "Leading edge crv" is
            // cut whole before "LE" could match inside it. The name is cut at the first suffix
            // found.
            if (string.IsNullOrWhiteSpace(name)) return "Foil";
            string p = name;
            foreach (string s in new[] { "Leading edge crv", "Trailing edge crv", "Leading edge", "Trailing edge", "LE", "TE" })
            {
                int i = p.IndexOf(s, StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                p = p.Substring(0, i);
                break;
            }
            // Trims spaces, then separators, then spaces again. Example: "Rudder_TE" becomes
            // "Rudder_" and then "Rudder"; a result left empty falls back to "Foil".
            p = p.Trim().Trim('-', '_', '.').Trim();
            return p.Length > 0 ? p : "Foil";
        }

        /// <summary>
        /// Keel, rudder or foil layer, chosen by the name prefix.
        /// </summary>
        private static int LayerFor(string prefix)
        {
            // "keel" is tested before "rud". Example: "Rudder" goes to A-rudr, and anything
            // matching neither goes to G-foil.
            return ModelObjectIo.LayerByName(
                Has(prefix, "keel") ? "A-keel" : Has(prefix, "rud") ? "A-rudr" : "G-foil");
        }

        /// <summary>
        /// Invariant culture with at most three decimals. Example: 0.12345 prints as "0.123" and 12
        /// as "12".
        /// </summary>
        private static string Fmt(double v) =>
            v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// A wired pin overrode the same key in Json. Use a tolerance rather than
        /// exact equality because a pin arrives as a double and the Json as text.
        /// </summary>
        private static void Clash(List<string> msg, System.Collections.Generic.HashSet<string> supplied,
            string canonical, string pin, bool pinWired, double fromJson, double used)
        {
            if (!pinWired) return;                 // the Json value won, nothing to report
            if (supplied == null || !supplied.Contains(canonical)) return;  // pin simply set it
            if (Math.Abs(fromJson - used) < 1e-9) return;                   // the same value
            // Example: Json RootNaca 12 with the RtNACA pin at 15 reports that 15 was used and 12
            // was not.
            msg.Add("The " + pin + " pin is wired and supplied " + Fmt(used) +
                ", so the Json value " + Fmt(fromJson) + " was not used. Unwire " +
                pin + " to let the Json through.");
        }

        /// <summary>
        /// Every note, including informational ones such as the assumed edge order, is raised at
        /// Warning level.
        /// </summary>
        private void Report(List<string> msg)
        {
            foreach (var m in msg)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, m);
        }
    }
}
