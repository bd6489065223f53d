/*
 * Computes static hydrostatics for a closed hull Brep floating unrotated at z = 0, with model
 * units taken as millimetres and results reported in metres. SolveInstance meshes the brep into
 * metre-scaled vertex and triangle arrays (BuildMesh) and passes them to
 * HydroStaticsCore.Evaluate. When the persisted exact flag is set, ComputeExact also cuts and
 * trims the brep at z = 0 and reads Rhino mass properties. Volume, waterplane area and wetted
 * surface are then each taken from the exact pass or the mesh result by relative-deviation tests,
 * and the SAC, section curves and a JSON summary are built for the 28 outputs. Instance fields
 * cache the mesh, core result, exact values and section curves between solves; the cache key, mesh
 * tolerance and spacing decide what gets rebuilt.
 */
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using RalvoNix.Hydro;
using P3 = Script_Instance.Vec3;

namespace RalvoNix.Hydrostatics
{
    /// <summary>
    /// RalvoNix_Hydrostatics_Datum — VBA-parity static hydrostatics at the datum
    /// waterline. The vessel brep is used as-is; NO trim rotation (bow may be at
    /// -X in model space).
    ///
    /// Volume / WPA: two independent methods are computed and cross-checked —
    ///   MESH  — V2 engine (displacement-convention triangle mesh),
    ///           Simpson over equal-spaced sections + Heron triangles.
    ///   EXACT — brep/curve booleans: submerged trim + mass properties for
    ///           volume; planar brep of the DWL curves for WPA.
    ///
    /// Selection: the EXACT result is taken when it exists and agrees within
    /// tolerance with at least one mesh method. The mesh engine is the fallback.
    ///
    /// WPA requires a closed DWL — intersecting the vessel with z = 0 must
    /// produce a closed planar perimeter.
    /// </summary>
    public class HydrostaticsComponent : GH_Component
    {
        /// <summary>
        /// Multiplying converts mm to m and dividing converts m back to mm; areas and volumes use
        /// the separate factors 1e-6 and 1e-9 instead.
        /// </summary>
        private const double MM_TO_M = 0.001; // model mm → metres

        // --- build cache: spacing-only changes reuse the mesh, a source swap
        //     or mesh-tolerance change rebuilds it. ---
        private uint _cachedKey = 0;
        /// <summary>
        /// The -1 sentinel can never match, because the mesh tolerance is clamped to at least 0.001
        /// mm, so the first solve always meshes.
        /// </summary>
        private double _cachedMeshTol = -1.0;
        /// <summary>
        /// Spacing is validated as positive, so -1 forces the first core evaluation.
        /// </summary>
        private double _cachedSpacingM = -1.0;
        /// <summary>
        /// Guards _coreResult; it is cleared whenever the mesh is rebuilt, because the stored
        /// result refers to the old triangles.
        /// </summary>
        private bool _hasCoreResult = false;
        private DatumHydroResult _coreResult;
        /// <summary>
        /// Set true after ComputeExact runs and reset only on a mesh rebuild, so the exact booleans
        /// run once per mesh rather than once per solve.
        /// </summary>
        private bool _exactValid = false;

        // Section curves from the latest build
        private Curve[] _sectionCurves;
        /// <summary>
        /// Cleared after each new core evaluation or mesh rebuild, so station curves are recut at
        /// the new station positions.
        /// </summary>
        private bool _sectionsValid = false;

        // --- last mesh build ---
        private P3[] _verts;
        /// <summary>
        /// Flat index triples into _verts, so the triangle count is _tris.Length / 3; _verts holds
        /// coordinates already scaled to metres.
        /// </summary>
        private int[] _tris;

        // --- exact results from the latest boolean/mass pass ---
        private Curve[] _dwlCurves;
        /// <summary>
        /// The exact values stay NaN when not computed or when their step fails, and the selection
        /// code treats NaN as "no exact result".
        /// </summary>
        private double _wpaExact = double.NaN;   // m²
        private double _lcfExact = double.NaN;   // m
        private double _volExact = double.NaN;   // m³
        private double _wsaExact = double.NaN;   // m²
        /// <summary>
        /// Holds a centroid in metres despite being a Point3d in a mm model; SolveInstance scales
        /// it back to mm for output.
        /// </summary>
        private Point3d _cobExact = Point3d.Unset;
        private string _exactNotes = "";

        // --------------------------------------------------------------------
        public HydrostaticsComponent()
          : base("RalvoNix_Hydrostatics_Datum",
                 "HydroStat",
                 "Static hydrostatics at the datum waterline (world XY plane at z = 0).",
                 "RalvoNix", "Floatation")
        { }

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so changing it
        /// stops existing definitions from loading it.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("8D4A4A76-D766-45DE-B4B5-EAB7C0A0D207");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => RalvoNix.Gh.RalvoNixGhIcon.Bitmap24;

        /// <summary>
        /// No input port controls this flag; it is set only from a saved file through Read,
        /// defaults to true and is written back by Write.
        /// </summary>
        bool _exact = true;   // compute the brep-boolean method too (cross-check + alt select)

        /// <summary>
        /// SolveInstance reads these ports by position (0 brep, 1 spacing, 2 rho, 3 run), so their
        /// order must stay fixed.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("vessel_brep", "B", "Closed hull Brep (model mm). Bow may be at -X ahead of Station 0; datum WL is z = 0.", GH_ParamAccess.item);
            // Default of 250 mm between stations; the same value also caps mesh edge length when
            // the mesh is built.
            p.AddNumberParameter("spacing", "Sp", "Station spacing for the sectional area curve (mm).", GH_ParamAccess.item, 250.0);
            p.AddNumberParameter("rho", "R", "Water density (kg/m3).", GH_ParamAccess.item, 1025.0);
            // exact-method toggle persists via the Write/Read overrides below.
            p.AddBooleanParameter("run", "Run", "Compute hydrostatics.", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// The flag is stored under its own key before the base component writes its own state.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("YS_Exact", _exact);
            return base.Write(writer);
        }
        /// <summary>
        /// The flag is read before base.Read; when the key is absent, TryGetBoolean leaves _exact
        /// at its current value.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            // Records the input and output port counts before and after base.Read, plus the type
            // names at outputs 20 and 26 when those ports exist.
            DbgLog("H1", "HydrostaticsComponent.Read:entry", "before base.Read",
                $"{{\"inParams\":{Params.Input.Count},\"outParams\":{Params.Output.Count}}}");
            reader.TryGetBoolean("YS_Exact", ref _exact);
            bool ok = base.Read(reader);
            DbgLog("H2", "HydrostaticsComponent.Read:exit", "after base.Read",
                $"{{\"ok\":{(ok ? "true" : "false")},\"inParams\":{Params.Input.Count},\"outParams\":{Params.Output.Count},\"out20\":\"{(Params.Output.Count > 20 ? Params.Output[20].TypeName : "n/a")}\",\"out26\":\"{(Params.Output.Count > 26 ? Params.Output[26].TypeName : "n/a")}\"}}");
            return ok;
        }

        /// <summary>
        /// File that DbgLog appends one line to per call.
        /// </summary>
        private const string DbgLogPath =
            @"c:\Users\jdoe\Dropbox\Projects\RalvoNix 1.2\debug-77bca4.log";

        /// <summary>
        /// Appends one JSON object per line with the tag, location, message, the caller's dataJson
        /// inserted verbatim (so it must already be valid JSON), and a Unix-millisecond timestamp.
        /// </summary>
        private static void DbgLog(string tag, string location, string message, string dataJson)
        {
            try
            {
                long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Braces are doubled because string.Format treats single braces as placeholders;
                // the trailing {5} adds the newline.
                string line = string.Format(CultureInfo.InvariantCulture,
                    "{{\"sessionId\":\"77bca4\",\"hypothesisId\":\"{0}\",\"location\":\"{1}\",\"message\":\"{2}\",\"data\":{3},\"timestamp\":{4}}}{5}",
                    tag, location, message, dataJson, ts, "\n");
                // Every exception, including a missing folder or a locked file, is swallowed by
                // the catch below.
                File.AppendAllText(DbgLogPath, line);
            }
            catch { /* non-invasive: debug logging must never break GH */ }
        }

        /// <summary>
        /// SolveInstance and SetStatusOnly write outputs by index, so adding or reordering ports
        /// shifts every later index.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // --- VYBA bundle outputs (published names; do NOT rename) ---
            p.AddNumberParameter("displ", "Displ", "Displacement (kg) = rho x Vol.", GH_ParamAccess.item);
            p.AddNumberParameter("lcb", "LcB", "Longitudinal centre of buoyancy (m from stem, +aft).", GH_ParamAccess.item);
            p.AddNumberParameter("vcb", "VcB", "Vertical centre of buoyancy (m, -ve below waterline).", GH_ParamAccess.item);
            p.AddNumberParameter("vol", "Vol", "Submerged volume (m3).", GH_ParamAccess.item);
            p.AddNumberParameter("lcb_pct", "LcBPct", "LcB as percent of LWL.", GH_ParamAccess.item);
            p.AddNumberParameter("lwl", "LWL", "Waterline length (m).", GH_ParamAccess.item);
            p.AddNumberParameter("bwl", "BWL", "Waterline beam (m).", GH_ParamAccess.item);
            p.AddNumberParameter("draft", "Draft", "Draft: deepest point below z=0 (m).", GH_ParamAccess.item);
            p.AddNumberParameter("wpa", "WPA", "Waterplane area (m2).", GH_ParamAccess.item);
            p.AddNumberParameter("lcf", "LcF", "Longitudinal centre of flotation (m from stem).", GH_ParamAccess.item);
            p.AddNumberParameter("aoe", "AoE", "Half-angle of entry (deg): DWL chord over first 1 m aft of stem.", GH_ParamAccess.item);
            p.AddNumberParameter("wsa", "WSA", "Wetted surface area (m2).", GH_ParamAccess.item);
            p.AddNumberParameter("amax", "Amax", "Maximum section area (m2).", GH_ParamAccess.item);
            p.AddNumberParameter("loa_corr", "LOAc", "LOA corr: hull bounding-box length (m).", GH_ParamAccess.item);
            p.AddNumberParameter("d_corr", "Dc", "D corr: hull bounding-box depth, keel to sheer (m).", GH_ParamAccess.item);
            p.AddNumberParameter("beam", "Beam", "Overall beam: hull bounding-box width (m).", GH_ParamAccess.item);
            p.AddNumberParameter("lpa", "LPA", "Lateral plane area: underwater profile (m2).", GH_ParamAccess.item);
            p.AddNumberParameter("lclp", "LcLP", "Longitudinal centre of lateral plane (m from stem).", GH_ParamAccess.item);
            p.AddNumberParameter("cp", "Cp", "Prismatic coefficient = Vol / (Amax x LWL).", GH_ParamAccess.item);
            p.AddNumberParameter("cb", "Cb", "Block coefficient = Vol / (LWL x BWL x Draft).", GH_ParamAccess.item);

            // --- additional outputs ---
            p.AddPointParameter("sac_pts", "SAC", "Sectional area curve points: x = model X (mm from {0,0,0}), y = area (mm2), z = 0. Leading/trailing DWL ends have area 0.", GH_ParamAccess.list);
            // Same length and order as sac_pts, because both lists are filled together in
            // BuildSacAbsolute.
            p.AddNumberParameter("sect_areas", "Areas", "Wetted section areas per SAC station (mm2), including leading/trailing zeros.", GH_ParamAccess.list);
            p.AddPointParameter("cob", "CoB", "Centre of buoyancy (model mm).", GH_ParamAccess.item);
            p.AddCurveParameter("dwl", "DWL", "Datum waterline curve(s) at z = 0 (model mm).", GH_ParamAccess.list);
            p.AddTextParameter("status", "Status", "Method selection and cross-check report.", GH_ParamAccess.item);
            // Keys are the exact strings written by BuildHydroJson; NaN or infinite items are left
            // out rather than written as null.
            p.AddTextParameter("dic_json", "Json", "Hydrostatics JSON: Items maps name→value (Displ, LcB, …); SAC uses absolute x_mm and area_mm2; plus CoB_mm, Status, Meta.", GH_ParamAccess.item);
            p.AddCurveParameter("sect_crvs", "SectCr", "Submerged cross-section curves at each station (model mm, plane X = const).", GH_ParamAccess.list);
            p.AddCurveParameter("sac_crv", "SacCrv", "SAC curve from DWL stem to stern: X = model mm from origin, Y = section area (mm2).", GH_ParamAccess.item);
        }

        // --------------------------------------------------------------------
        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Fallbacks used only if GetData leaves a value unset; the registered defaults
            // normally supply these.
            Brep brep = null; double spacingMm = 250.0; double rho = 1025.0;
            bool run = true;

            // With no brep connected the solve returns without setting any output or status.
            if (!da.GetData(0, ref brep)) return;
            da.GetData(1, ref spacingMm);
            da.GetData(2, ref rho);
            da.GetData(3, ref run);
            bool exact = _exact;
            CultureInfo ci = CultureInfo.InvariantCulture;

            // Paused solves leave every cache untouched, so turning run back on reuses the
            // previous mesh when the brep has not changed.
            if (!run)
            {
                // Paused: report the status only.
                SetStatusOnly(da, "PAUSED");
                return;
            }

            // IsSolid is true only for a closed manifold brep, which both the mesh volume and the
            // exact capping depend on.
            if (brep == null || !brep.IsSolid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Closed solid Brep required.");
                SetStatusOnly(da, "BAD_BREP: closed solid required");
                return;
            }

            // Zero or negative spacing would give no stations, and rho scales displacement, so
            // both are rejected before any work.
            if (spacingMm <= 0 || rho <= 0)
            {
                SetStatusOnly(da, "BAD_INPUT: spacing and rho must be positive");
                return;
            }

            var sw = Stopwatch.StartNew();

            // Meshing rule: tol = max(0.001 mm, 0.0005 * bbox diagonal),
            // global edge <= spacing.
            BoundingBox bb = brep.GetBoundingBox(true);
            // Example: a 10000 mm bounding-box diagonal gives 5 mm, while a 1 mm diagonal gives
            // 0.0005, which is clamped up to 0.001 mm.
            double meshTolMm = Math.Max(0.001, 0.0005 * bb.Diagonal.Length);
            // HydroStaticsCore works in metres, so spacing is converted before it is compared with
            // the cached spacing or passed on.
            double spacingM = spacingMm * MM_TO_M;

            // --- Build/reuse:
            //     heavy build tracked as msMesh
            //     reuse spacing-only → msCore only
            //     source swap        → msMesh rebuild
            long msMesh = 0, msCore = 0, msExact = 0;
            // Combines the brep hash with its face and edge counts; an equal key is taken to mean
            // the same source geometry.
            uint key = CacheKey(brep);
            // A spacing change alone does not remesh, so the reused mesh keeps the maximum edge
            // length from the spacing it was first built with.
            bool needMesh = _verts == null || key != _cachedKey || Math.Abs(meshTolMm - _cachedMeshTol) > 1e-12;
            if (needMesh)
            {
                var swM = Stopwatch.StartNew();
                string meshErr;
                // On failure the old _verts and _tris remain and the cache key is not updated, so
                // the next solve tries the rebuild again.
                if (!BuildMesh(brep, meshTolMm, spacingMm, out meshErr))
                {
                    SetStatusOnly(da, meshErr);
                    return;
                }
                msMesh = swM.ElapsedMilliseconds;
                // Everything derived from the previous mesh is invalidated together, so no stale
                // core result, section curves or exact values survive.
                _hasCoreResult = false;
                _sectionsValid = false;
                _exactValid = false;
                _cachedKey = key;
                _cachedMeshTol = meshTolMm;
            }

            // Exact booleans: recomputed after a mesh rebuild (cached otherwise);
            // when switched off the exact results are cleared.
            if (exact && !_exactValid)
            {
                var swE = Stopwatch.StartNew();
                // A fixed 0.01 mm tolerance is used for the intersection, trim and capping,
                // independent of the mesh tolerance.
                ComputeExact(brep, 0.01);
                msExact = swE.ElapsedMilliseconds;
                _exactValid = true;
            }
            else if (!exact)
            {
                // Clearing the fields makes every later exact check fail on NaN, so all selections
                // fall back to the mesh values.
                _dwlCurves = null;
                _wpaExact = _lcfExact = _volExact = _wsaExact = double.NaN;
                _cobExact = Point3d.Unset;
                _exactNotes = "";
            }

            DatumHydroResult res;
            if (_hasCoreResult && !needMesh
                && Math.Abs(spacingM - _cachedSpacingM) < 1e-12)
            {
                // Reused only when the mesh is unchanged and the spacing matches within 1e-12 m.
                res = _coreResult;
            }
            else
            {
                var swC = Stopwatch.StartNew();
                // Receives metre vertices and triangle indices and returns every mesh-based
                // quantity, including stations and section areas.
                res = HydroStaticsCore.Evaluate(_verts, _tris, spacingM);
                msCore = swC.ElapsedMilliseconds;
                _coreResult = res;
                _cachedSpacingM = spacingM;
                _hasCoreResult = true;
                // New station positions mean the cached section curves no longer line up, so they
                // are marked for recutting.
                _sectionsValid = false;
            }

            // A dry hull gives nothing meaningful to report, so only the status is written.
            if (res.FullyDry)
            {
                SetStatusOnly(da, "DRY: hull entirely above the datum waterline (z = 0)");
                return;
            }

            // LWL/LcF/LcB are measured from the stem. Fully submerged or no
            // waterline length: the submerged min X is used instead.
            double stemRefM = (res.FullySubmerged || res.Lwl <= 1e-9 || double.IsNaN(res.StemX))
                              ? res.SubMinX
                              : res.StemX;

            // --- selection: exact method vs mesh method ---
            var notes = new List<string>();
            // Mesh values are the defaults; the blocks below replace them only when the exact pass
            // agrees closely enough.
            double volM3 = res.Vol;
            // Both values are in metres; LcB is CoB X minus the stem reference, so it is positive
            // aft when the bow lies at lower X.
            double lcbAbsM = res.CoBx - stemRefM, vcbM = res.CoBz;
            // Holds metres at this point despite the name; it is divided by MM_TO_M before output.
            Point3d cobMm = new Point3d(res.CoBx, res.CoBy, res.CoBz);
            // A non-positive Simpson volume is treated as failed so it cannot confirm anything.
            double volSimpson = res.VolSections > 0 ? res.VolSections : double.NaN;
            // All three tests use 2 %. Example: exact 10.0 m³ against mesh 10.15 m³ gives 0.15 /
            // 10.15 ≈ 0.0148, so it passes.
            bool volTrimOk = !double.IsNaN(_volExact) && RelDev(_volExact, res.Vol) < 0.02;
            bool volSimOk = !double.IsNaN(_volExact) && !double.IsNaN(volSimpson) && RelDev(_volExact, volSimpson) < 0.02;
            bool meshVsSimOk = !double.IsNaN(volSimpson) && RelDev(res.Vol, volSimpson) < 0.02;
            // Explanatory text used only in the MESH notes, saying why the exact volume was not
            // taken.
            string exactOff = !exact ? "exact skipped"
                              : double.IsNaN(_volExact) ? "exact failed (trim/cap)"
                              : string.Format(ci, "exact off {0:F1}%", 100 * RelDev(_volExact, res.Vol));
            // Agreement with either the mesh volume or the Simpson volume is enough to adopt the
            // exact volume together with its CoB.
            if (volTrimOk || volSimOk)
            {
                volM3 = _volExact;
                cobMm = _cobExact;
                lcbAbsM = _cobExact.X - stemRefM;
                vcbM = _cobExact.Z;
                // Names which mesh-side volumes confirmed the exact value.
                string basis = (volSimOk && volTrimOk) ? "simpson+mesh" : volSimOk ? "simpson" : "mesh";
                // The reported deviation is the smaller of the passing comparisons; a failing
                // comparison is replaced by MaxValue so the Min skips it.
                double vd = Math.Min(volTrimOk ? RelDev(_volExact, res.Vol) : double.MaxValue,
                                    volSimOk ? RelDev(_volExact, volSimpson) : double.MaxValue);
                notes.Add(string.Format(ci, "vol=EXACT ({0} d{1:F2}%)", basis, 100 * vd));
            }
            else if (meshVsSimOk)
            {
                // The exact volume was missing or off, but the two mesh-side methods agree with
                // each other within 2 %.
                notes.Add(string.Format(ci, "vol=MESH (simpson d{0:F2}%; {1})", 100 * RelDev(res.Vol, volSimpson), exactOff));
            }
            else
            {
                notes.Add(string.Format(ci, "vol=MESH UNCONFIRMED ({0}; simpson {1})", exactOff,
                    double.IsNaN(volSimpson) ? "failed" : string.Format(ci, "off {0:F1}%", 100 * RelDev(res.Vol, volSimpson))));
                // Reached when no pair of volume methods agrees within 2 %; the mesh volume is
                // still output.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Volume methods disagree - check the hull is a clean closed solid, or reduce station spacing.");
            }

            double wpaM2 = res.Wpa;
            double lcfAbsM = res.LcFx - stemRefM;
            // WPA uses a looser 5 % tolerance, and LcF switches to the exact centroid together
            // with WPA so the two stay consistent.
            if (!double.IsNaN(_wpaExact) && RelDev(_wpaExact, res.Wpa) < 0.05)
            {
                wpaM2 = _wpaExact;
                lcfAbsM = _lcfExact - stemRefM;
                notes.Add(string.Format(ci, "wpa=EXACT d{0:F2}%", 100 * RelDev(_wpaExact, res.Wpa)));
            }
            else
            {
                notes.Add(double.IsNaN(_wpaExact) ? "wpa=MESH (planar fit failed)" : string.Format(ci, "wpa=MESH (exact off {0:F1}%)", 100 * RelDev(_wpaExact, res.Wpa)));
            }

            double wsaM2 = res.Wsa;
            // WSA also uses 5 %; only the area is replaced, since no other output depends on it.
            if (!double.IsNaN(_wsaExact) && RelDev(_wsaExact, res.Wsa) < 0.05)
            {
                wsaM2 = _wsaExact;
                notes.Add(string.Format(ci, "wsa=EXACT d{0:F2}%", 100 * RelDev(_wsaExact, res.Wsa)));
            }
            else
            {
                notes.Add(double.IsNaN(_wsaExact) ? "wsa=MESH (trim failed)" : string.Format(ci, "wsa=MESH (exact off {0:F1}%)", 100 * RelDev(_wsaExact, res.Wsa)));
            }

            if (res.FullySubmerged) notes.Add("FULLY_SUBMERGED: no waterline");
            if (!string.IsNullOrEmpty(_exactNotes)) notes.Add(_exactNotes);
            // Reports the stem reference actually used, which becomes the submerged min X when
            // there is no waterline.
            notes.Add(string.Format(ci, "stemX={0:F3}m", stemRefM));

            // --- VYBA-style derived measures (stem reference; LOA/D/Beam corr = hull bbox) ---
            double displKg  = rho * volM3;
            // Reuses the value chosen by the selection above (exact or mesh).
            double lcbM     = lcbAbsM;                         // m from stem, +aft
            double vcbM2    = vcbM;                            // m
            double lwlM     = res.Lwl;                         // m
            double bwlM     = res.Bwl;                         // m
            double draftM   = res.Draft;                       // m
            // LcB as a percentage of LWL. Example: LcB 5.2 m and LWL 10 m give 52; with no
            // waterline length it is NaN and is left out of the JSON.
            double lcbPct   = lwlM > 1e-9 ? 100.0 * lcbM / lwlM : double.NaN;
            // A NaN lateral-plane centre stays NaN instead of being shifted by the stem reference.
            double lclpM    = double.IsNaN(res.LcLP) ? double.NaN : res.LcLP - stemRefM;  // m from stem

            // Hull bounding-box correction dimensions (m)
            double loaCorrM = (bb.Max.X - bb.Min.X) * MM_TO_M;   // Bow–to–Stern
            double dCorrM   = (bb.Max.Z - bb.Min.Z) * MM_TO_M;   // bottom–to–deck
            double beamM    = (bb.Max.Y - bb.Min.Y) * MM_TO_M;   // outer–to–outer

            // Example: Vol 10 m³, Amax 2 m² and LWL 10 m give Cp = 10 / (2 × 10) = 0.5; a zero
            // denominator gives NaN.
            double cp = (res.Amax > 1e-9 && lwlM > 1e-9) ? volM3 / (res.Amax * lwlM) : double.NaN;
            // Example: Vol 10 m³, LWL 10 m, BWL 2 m and Draft 1 m give Cb = 0.5.
            double cb = (lwlM > 1e-9 && bwlM > 1e-9 && draftM > 1e-9) ? volM3 / (lwlM * bwlM * draftM) : double.NaN;

            // --- SAC curve (DWL stem → stern) ---
            // stemRefX: stem reference (VBA's L1).
            // dwlX1: aft end of the waterline, or the submerged max X when there
            //        is no waterline; leading/trailing ends = 0.
            double stemRefX = (res.FullySubmerged || res.Lwl <= 1e-9 || double.IsNaN(res.StemX))
                              ? res.SubMinX : res.StemX;          // VBA X1 / L1
            // The SAC starts at the same stem reference used for LcB and LcF.
            double dwlX0    = stemRefX;                           // SAC start
            // The aft end is the waterline's maximum X, or the submerged maximum X when there is
            // no usable waterline.
            double dwlX1    = (!res.FullySubmerged && res.Lwl > 1e-9 && !double.IsNaN(res.WlMaxX))
                              ? res.WlMaxX                        // VBA WL_L2
                              : res.SubMaxX;                      // no waterline
            // SAC X axis is absolute model mm (origin 0,0,0), matching sect_crvs.
            BuildSacAbsolute(res.StationX, res.StationA, dwlX0, dwlX1,
                             out var sacPts, out var areasMm2, out var sacCrv);

            // Section curves: cached across solves; refreshed on mesh rebuild
            // or spacing change.
            if (!_sectionsValid || needMesh ||
                Math.Abs(spacingM - _cachedSpacingM) > 1e-12)
            {
                // Sections are cut from the brep, not the mesh, at the core's station X positions;
                // stations with no wetted area are skipped.
                _sectionCurves = BuildSectionCurves(brep, res.StationX, res.StationA, 0.01);
                _sectionsValid = true;
            }

            // CoB in model mm.
            Point3d cobMmToReport = new Point3d(cobMm.X / MM_TO_M, cobMm.Y / MM_TO_M, cobMm.Z / MM_TO_M);
            // Stopped here so the total time also covers the SAC and section curve work but not
            // output writing.
            sw.Stop();

            // The same text is written to Status and embedded as the JSON Status, joining the
            // selection notes and the timings.
            string jsonSummary = string.Format(ci,
                "OK | {0} | {1} tris | {2} stations | mesh={3}ms core={4}ms exact={5}ms total={6}ms",
                string.Join(" | ", notes), _tris.Length / 3, res.StationX?.Length ?? 0,
                msMesh, msCore, msExact, sw.ElapsedMilliseconds);

            // VYBA bundle outputs (downstream expectation unchanged)
            da.SetData(0, displKg);
            // Indices 0 to 19 follow the registration order of the bundle outputs.
            da.SetData(1, lcbM);
            da.SetData(2, vcbM2);
            da.SetData(3, volM3);
            da.SetData(4, lcbPct);
            da.SetData(5, lwlM);
            da.SetData(6, bwlM);
            da.SetData(7, draftM);
            da.SetData(8, wpaM2);
            da.SetData(9, lcfAbsM);
            da.SetData(10, res.AoEdeg);
            da.SetData(11, wsaM2);
            da.SetData(12, res.Amax);
            da.SetData(13, loaCorrM);
            da.SetData(14, dCorrM);
            da.SetData(15, beamM);
            da.SetData(16, res.Lpa);
            da.SetData(17, lclpM);
            da.SetData(18, cp);
            da.SetData(19, cb);

            // Additional outputs: SAC (pts+areas+crv), section curves, CoB, DWL
            da.SetDataList(20, sacPts);
            da.SetDataList(21, areasMm2);
            da.SetData(22, cobMmToReport);
            // Empty when the exact pass is off or produced no waterline intersection.
            da.SetDataList(23, _dwlCurves ?? new Curve[0]);
            da.SetData(24, jsonSummary);
            // The JSON repeats the bundle values, CoB in mm, the SAC and timing metadata in a
            // single text output.
            da.SetData(25, BuildHydroJson(ci, jsonSummary, stemRefM, rho, _tris.Length / 3, res.StationX?.Length ?? 0,
                msMesh, msCore, msExact, sw.ElapsedMilliseconds,
                displKg, lcbM, vcbM2, volM3, lcbPct, lwlM, bwlM, draftM, wpaM2, lcfAbsM, res.AoEdeg,
                wsaM2, res.Amax, loaCorrM, dCorrM, beamM, res.Lpa, lclpM, cp, cb, cobMmToReport,
                sacPts, areasMm2));
            // Empty when no section curves have been built yet.
            da.SetDataList(26, _sectionCurves ?? new Curve[0]);
            // Null when fewer than two SAC points exist.
            da.SetData(27, sacCrv);
        }

        /// <summary>
        /// SAC vertices in ABSOLUTE model mm (origin 0,0,0). Leading/trailing
        /// DWL ends get area 0. Outputs points (mm) and areas (mm²).
        /// </summary>
        private static void BuildSacAbsolute(
            double[] stationXM, double[] stationA, double x0M, double x1M,
            out List<Point3d> sacPts, out List<double> areas, out Curve sacCrv)
        {
            // The outputs are always assigned, so callers get empty lists and a null curve on bad
            // bounds rather than nulls.
            sacPts = new List<Point3d>();
            areas = new List<double>();
            sacCrv = null;

            // NaN bounds or an aft end more than 1e-12 m before the start give no SAC at all.
            if (double.IsNaN(x0M) || double.IsNaN(x1M) || x1M < x0M - 1e-12)
                return;

            // The stem end is forced to zero area so the curve starts on the axis.
            sacPts.Add(new Point3d((x0M) / MM_TO_M, 0, 0));
            areas.Add(0);

            if (stationXM != null && stationA != null)
            {
                int n = Math.Min(stationXM.Length, stationA.Length);
                for (int i = 0; i < n; i++)
                {
                    double xm = stationXM[i];
                    // Stations within 1e-6 m of either end, or outside them, are dropped so they
                    // neither duplicate the zero endpoints nor fall outside the waterline.
                    // Example: with x0 = 0.5 m, a station at 0.5 m is skipped.
                    if (xm <= x0M + 1e-6 || xm >= x1M - 1e-6) continue;
                    // Station areas come from the core in m² and are converted to mm² for the Y
                    // axis.
                    double areaMm2 = stationA[i] * 1e6;   // m² → mm²
                    sacPts.Add(new Point3d((xm) / MM_TO_M, areaMm2, 0));
                    areas.Add(areaMm2);
                }
            }

            // A zero-length range keeps only the start point, so the curve below is not created.
            if (x1M - x0M > 1e-6)
            {
                sacPts.Add(new Point3d((x1M) / MM_TO_M, 0, 0));
                areas.Add(0);
            }

            // A polyline needs at least two points; the first two are the zero-area ends whenever
            // the range is non-zero.
            if (sacPts.Count >= 2)
                sacCrv = new PolylineCurve(sacPts);
        }

        /// <summary>
        /// Returns one or more closed or open curves per wetted station, all in model mm.
        /// </summary>
        private static Curve[] BuildSectionCurves(Brep vessel, double[] stationXM, double[] stationA, double tolMm)
        {
            // No stations or no brep gives an empty array rather than null.
            if (vessel == null || stationXM == null || stationXM.Length == 0) return new Curve[0];

            var crvs = new List<Curve>();
            // Example: with tolMm = 0.01, 5 × tolMm is 0.05, so the 0.05 mm floor applies.
            double joinTol = Math.Max(tolMm * 5.0, 0.05); // join broken boundaries (mm)

            for (int i = 0; i < stationXM.Length; i++)
            {
                // Only a known non-positive area skips a station; a station without an area entry
                // is still cut.
                if (stationA != null && i < stationA.Length && stationA[i] <= 1e-9) continue; // no wetted area
                // Station X is in metres; the cutting plane must be in model mm.
                double xMm = stationXM[i] / MM_TO_M;
                // The plane's normal is the X axis, so each cut is a transverse section at X =
                // const.
                var plane = new Plane(new Point3d(xMm, 0, 0), Vector3d.XAxis);
                Curve[] hit;
                try
                {
                    // A failed or throwing intersection skips just that station and leaves the
                    // others.
                    if (!Intersection.BrepPlane(vessel, plane, tolMm, out hit, out _)) continue;
                }
                catch { continue; }
                if (hit == null || hit.Length == 0) continue;

                // The plane also cuts the hull above the waterline (z > 0);
                // keep only the submerged part of each piece.
                var wetPieces = new List<Curve>();
                foreach (Curve c in hit)
                {
                    if (c == null) continue;
                    foreach (Curve p in SubmergedPieces(c, tolMm))
                        wetPieces.Add(p);
                }
                if (wetPieces.Count == 0) continue;

                // Trimming at z = 0 breaks each loop into pieces, so they are rejoined into as few
                // curves as possible.
                Curve[] joined = Curve.JoinCurves(wetPieces, joinTol, false /* allowElongation */);
                if (joined != null && joined.Length > 0)
                    crvs.AddRange(joined);
                else
                    crvs.AddRange(wetPieces); // join failed: keep the pieces as they are
            }
            return crvs.ToArray();
        }

        /// <summary>Trim a curve to its z ≤ 0 portion (dry pieces yield nothing).</summary>
        private static IEnumerable<Curve> SubmergedPieces(Curve c, double tolMm)
        {
            // Split the curve at its crossings with z = 0 and keep the pieces
            // whose midpoint is submerged.
            var ev = Intersection.CurvePlane(c, Plane.WorldXY, tolMm);
            // With no crossing, the curve lies entirely on one side of z = 0, so one midpoint test
            // decides the whole curve.
            if (ev == null || ev.Count == 0)
            {
                if (CurveMidZ(c) <= tolMm) yield return c.DuplicateCurve();
                yield break;
            }
            // The domain ends plus every crossing parameter, sorted, bound the alternating wet and
            // dry segments.
            var parms = new List<double> { c.Domain.T0, c.Domain.T1 };
            for (int i = 0; i < ev.Count; i++)
                parms.Add(ev[i].ParameterA);
            parms.Sort();
            for (int i = 0; i < parms.Count - 1; i++)
            {
                // Gaps in parameter space below tolMm × 0.001 (1e-5 for a 0.01 mm tolerance) are
                // treated as degenerate and skipped.
                if (parms[i + 1] - parms[i] <= tolMm * MM_TO_M) continue; // zero-length piece
                // Trim may return null or an invalid curve for tiny spans; such pieces are
                // dropped.
                var piece = c.Trim(parms[i], parms[i + 1]);
                if (piece == null || !piece.IsValid) continue;
                // The tolMm allowance lets pieces lying along z = 0 count as submerged.
                if (CurveMidZ(piece) <= tolMm) yield return piece;
            }
        }

        /// <summary>
        /// Uses the parameter midpoint, which is not necessarily the arc-length midpoint; a null
        /// curve returns MaxValue, so it never counts as submerged.
        /// </summary>
        private static double CurveMidZ(Curve c)
        {
            if (c == null) return double.MaxValue;
            return c.PointAt(c.Domain.Mid).Z;
        }

        /// <summary>
        /// Writes only Status (24) and a minimal JSON with empty Items (25); all other outputs stay
        /// unset for that solve.
        /// </summary>
        private static void SetStatusOnly(IGH_DataAccess da, string status)
        {
            da.SetData(24, status);
            da.SetData(25, string.Format(CultureInfo.InvariantCulture,
                "{{\"SourceModule\":\"hydrostatics\",\"Status\":\"{0}\",\"Items\":{{}}}}",
                JsonEscape(status)));
        }

        /// <summary>
        /// Single JSON for all hydro outputs — one GH output on Port 25.
        /// Items dictionary holds the bundle values + Angle of entry; CoB in mm;
        /// SAC with ABSOLUTE mm-from-origin axis (x_mm) + area (area_mm2).
        /// NaN / infinite values are omitted.
        /// </summary>
        private static string BuildHydroJson(
            CultureInfo ci, string status, double stemRefM, double rho,
            int tris, int stations,
            long msMesh, long msCore, long msExact, long msTotal,
            double displ, double lcb, double vcb, double vol, double lcbPct, double lwl,
            double bwl, double draft, double wpa, double lcf, double aoeDeg, double wsa,
            double amax, double loaCorr, double dCorr, double beam, double lpa, double lclp,
            double cp, double cbCoeff, Point3d cobMm,
            List<Point3d> sacPts, List<double> sacAreas)
        {
            // The order here fixes key order in the output: Status, Items, CoB_mm, SAC, then Meta.
            var sb = new StringBuilder(2048);
            sb.Append("{\"SourceModule\":\"hydrostatics\",");
            sb.Append("\"Status\":\"").Append(JsonEscape(status)).Append("\",");
            sb.Append("\"Items\":{");
            // Shared comma flag for the JsonPair calls; it is reset for each new object.
            bool first = true;
            JsonPair(sb, "Displ", displ, ci, ref first);
            JsonPair(sb, "LcB", lcb, ci, ref first);
            JsonPair(sb, "VcB", vcb, ci, ref first);
            JsonPair(sb, "Vol", vol, ci, ref first);
            JsonPair(sb, "LcB%", lcbPct, ci, ref first);
            JsonPair(sb, "LWL", lwl, ci, ref first);
            JsonPair(sb, "BWL", bwl, ci, ref first);
            JsonPair(sb, "Draft", draft, ci, ref first);
            JsonPair(sb, "WPA", wpa, ci, ref first);
            JsonPair(sb, "LcF", lcf, ci, ref first);
            JsonPair(sb, "Angle of entry", aoeDeg, ci, ref first);
            JsonPair(sb, "WSA", wsa, ci, ref first);
            JsonPair(sb, "Amax", amax, ci, ref first);
            JsonPair(sb, "LOA corr", loaCorr, ci, ref first);
            JsonPair(sb, "D corr", dCorr, ci, ref first);
            JsonPair(sb, "Beam", beam, ci, ref first);
            JsonPair(sb, "LPA", lpa, ci, ref first);
            JsonPair(sb, "LcLP", lclp, ci, ref first);
            JsonPair(sb, "Cp", cp, ci, ref first);
            JsonPair(sb, "Cb", cbCoeff, ci, ref first);
            // Closes Items. If every value was NaN the object is simply left empty.
            sb.Append("},");
            sb.Append("\"CoB_mm\":{");
            first = true;
            JsonPair(sb, "x_mm", cobMm.X, ci, ref first);
            JsonPair(sb, "y_mm", cobMm.Y, ci, ref first);
            JsonPair(sb, "z_mm", cobMm.Z, ci, ref first);
            sb.Append("},");
            sb.Append("\"SAC\":[");
            // SAC entries pair points and areas by index and are not filtered for NaN.
            if (sacPts != null && sacAreas != null)
            {
                bool firstPt = true;
                int n = Math.Min(sacPts.Count, sacAreas.Count);
                for (int i = 0; i < n; i++)
                {
                    if (!firstPt) sb.Append(',');
                    firstPt = false;
                    // G9 writes up to nine significant digits using the invariant culture, so the
                    // decimal separator is always a dot.
                    sb.Append("{\"x_mm\":").Append(sacPts[i].X.ToString("G9", ci));
                    sb.Append(",\"area_mm2\":").Append(sacAreas[i].ToString("G9", ci));
                    sb.Append("}");
                }
            }
            sb.Append("],");
            sb.Append("\"Meta\":{");
            first = true;
            JsonPair(sb, "stemX_m", stemRefM, ci, ref first);
            JsonPair(sb, "rho", rho, ci, ref first);
            // The int and long overloads below always write their value, since these counts and
            // timings cannot be NaN.
            JsonPair(sb, "tris", tris, ci, ref first);
            JsonPair(sb, "stations", stations, ci, ref first);
            JsonPair(sb, "mesh_ms", msMesh, ci, ref first);
            JsonPair(sb, "core_ms", msCore, ci, ref first);
            JsonPair(sb, "exact_ms", msExact, ci, ref first);
            JsonPair(sb, "total_ms", msTotal, ci, ref first);
            // Closes Meta and then the root object.
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// A skipped NaN or infinite value leaves first unchanged, so no stray comma is written.
        /// </summary>
        private static void JsonPair(StringBuilder sb, string key, double val, CultureInfo ci, ref bool first)
        {
            if (double.IsNaN(val) || double.IsInfinity(val)) return;
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(JsonEscape(key)).Append("\":");
            sb.Append(val.ToString("G9", ci));
        }

        private static void JsonPair(StringBuilder sb, string key, int val, CultureInfo ci, ref bool first)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(JsonEscape(key)).Append("\":");
            sb.Append(val.ToString(ci));
        }

        private static void JsonPair(StringBuilder sb, string key, long val, CultureInfo ci, ref bool first)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(JsonEscape(key)).Append("\":");
            sb.Append(val.ToString(ci));
        }

        /// <summary>
        /// Escapes only backslash and double quote; null or empty input gives an empty string.
        /// </summary>
        private static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // --- Mesh build: welded continuous V2-engine triangulation ---
        private bool BuildMesh(Brep vessel, double meshTolMm, double spacingMm, out string err)
        {
            // Success leaves err null; every failure path sets a short status text instead.
            err = null;

            // Mesh the original brep, convert quads to triangles, weld, unify
            // normals and orient for positive volume.
            double maxEdge = Math.Max(spacingMm, meshTolMm * 4.0);
            var mp = new MeshingParameters()
            {
                Tolerance = meshTolMm,
                MaximumEdgeLength = maxEdge
            };
            Mesh[] parts;
            // Exceptions from meshing are turned into a status message instead of propagating out
            // of the solve.
            try { parts = Mesh.CreateFromBrep(vessel, mp); }
            catch (Exception ex) { err = "MESH EXCEPTION: " + ex.Message; return false; }
            if (parts == null || parts.Length == 0) { err = "MESH FAILED"; return false; }

            var whole = new Mesh();
            // Each brep face meshes separately, so the parts are appended into a single mesh
            // before welding.
            foreach (var p in parts) whole.Append(p);
            whole.Faces.ConvertQuadsToTriangles();
            // A weld angle of pi merges coincident vertices at every crease, which gives a
            // continuous shared-vertex mesh.
            whole.Weld(Math.PI);
            whole.Compact();
            // Consistent face orientation is needed before the signed volume below means anything.
            whole.UnifyNormals();
            // A negative signed volume means the normals point inward, so all normals and faces
            // are flipped.
            if (whole.Volume() < 0) whole.Flip(true, true, true);

            // Vertices are scaled to metres here; _tris indexes this same array after Compact.
            _verts = new P3[whole.Vertices.Count];
            for (int i = 0; i < whole.Vertices.Count; i++)
            {
                var v = whole.Vertices[i];
                _verts[i] = new P3(v.X * MM_TO_M, v.Y * MM_TO_M, v.Z * MM_TO_M);
            }
            // Quads were already split, so each face contributes exactly three indices.
            _tris = new int[whole.Faces.Count * 3];
            for (int f = 0; f < whole.Faces.Count; f++)
            {
                _tris[3 * f] = whole.Faces[f].A;
                _tris[3 * f + 1] = whole.Faces[f].B;
                _tris[3 * f + 2] = whole.Faces[f].C;
            }
            return true;
        }

        // --- Exact path: intersection + planar brep + boolean mass properties ---
        private void ComputeExact(Brep vessel, double tolMm)
        {
            // Every result starts unset, so any step that fails leaves NaN, Unset or null behind.
            _dwlCurves = null;
            _wpaExact = _lcfExact = _volExact = _wsaExact = double.NaN;
            _cobExact = Point3d.Unset;
            var notes = new List<string>();

            // --- DWL + WPA: intersection with z = 0, joined curves, planar
            //     breps; area and X-centroid give WPA and LcF. ---
            try
            {
                Curve[] curves;
                Point3d[] pts;
                // Cuts the whole brep with the world XY plane; the resulting curves are the datum
                // waterline.
                bool ok = Intersection.BrepPlane(vessel, Plane.WorldXY, tolMm, out curves, out pts);
                if (ok && curves != null && curves.Length > 0)
                {
                    // Joined with 5 × the tolerance; if joining returns null, the raw intersection
                    // curves are kept.
                    _dwlCurves = Curve.JoinCurves(curves, 5.0 * tolMm) ?? curves;
                    // Several closed loops (for example separate hulls) give several planar faces,
                    // whose areas are summed below.
                    Brep[] faces = Brep.CreatePlanarBreps(_dwlCurves, tolMm);
                    if (faces != null && faces.Length > 0)
                    {
                        double areaTot = 0, fxSum = 0;
                        foreach (var f in faces)
                        {
                            AreaMassProperties am = AreaMassProperties.Compute(f);
                            // Any face without area properties zeroes the total, so no exact WPA
                            // or LcF is reported.
                            if (am == null) { areaTot = 0; break; }
                            areaTot += am.Area;
                            fxSum += am.Area * am.Centroid.X;
                        }
                        if (areaTot > 0)
                        {
                            // mm² to m²; LcF is the area-weighted centroid X. Example: 1e6 mm² at
                            // X = 1000 and 3e6 mm² at X = 3000 give 10e9 / 4e6 = 2500 mm, which is
                            // 2.5 m.
                            _wpaExact = areaTot * 1e-6; // mm² → m²
                            _lcfExact = (fxSum / areaTot) * MM_TO_M; // mm → m
                        }
                    }
                }
            }
            catch (Exception ex) { notes.Add("dwl-ex:" + ex.GetType().Name); }

            // --- exact volume / WSA / CoB: keep only the submerged part,
            //     cap, compute mass properties. ---
            try
            {
                // Returns the open submerged surface pieces; their total area is the wetted
                // surface.
                Brep[] op = TrimSubmerged(vessel, tolMm);
                if (op != null && op.Length > 0)
                {
                    double wsaSum = 0;
                    // Areas are summed before capping, so the waterplane cap is not counted in
                    // WSA.
                    foreach (var f in op)
                    {
                        AreaMassProperties am = AreaMassProperties.Compute(f);
                        if (am == null) { wsaSum = 0; break; }
                        wsaSum += am.Area;
                    }
                    if (wsaSum > 0) _wsaExact = wsaSum * 1e-6;

                    // If joining returns null, the unjoined pieces are used for the volume.
                    Brep[] tr = Brep.JoinBreps(op, 5.0 * tolMm);
                    if (tr == null) tr = op;
                    double volSum = 0, cx = 0, cy = 0, cz = 0;
                    // Stays false when there are no pieces to process, so an empty join gives no
                    // exact volume.
                    bool allOk = false;
                    foreach (var b in tr)
                    {
                        // Trimming leaves an opening at z = 0; capping it closes the piece for
                        // volume properties.
                        Brep s = b.IsSolid ? b : b.CapPlanarHoles(tolMm);  // cap the trimmed waterplane opening
                        // One piece that cannot be capped or measured discards the exact volume
                        // and CoB entirely, while the WSA found above is kept.
                        if (s == null || !s.IsSolid) { allOk = false; break; }
                        VolumeMassProperties vm = VolumeMassProperties.Compute(s);
                        if (vm == null || vm.Volume <= 0) { allOk = false; break; }
                        volSum += vm.Volume;
                        cx += vm.Volume * vm.Centroid.X; cy += vm.Volume * vm.Centroid.Y; cz += vm.Volume * vm.Centroid.Z;
                        allOk = true;
                    }
                    if (allOk && volSum > 0)
                    {
                        // mm³ to m³; the CoB is the volume-weighted centroid converted to metres.
                        _volExact = volSum * 1e-9;
                        _cobExact = new Point3d((cx / volSum) * MM_TO_M, (cy / volSum) * MM_TO_M, (cz / volSum) * MM_TO_M);
                    }
                }
            }
            catch (Exception ex)
            {
                notes.Add("trim-ex:" + ex.GetType().Name);
            }
            _exactNotes = string.Join(" ", notes);
        }

        /// <summary>Trim the vessel at z = 0 with both plane orientations and
        /// keep the side whose pieces reach the lower max Z (the submerged
        /// part). Null when neither trim yields pieces.</summary>
        private static Brep[] TrimSubmerged(Brep vessel, double tolMm)
        {
            // Each Trim keeps one side of the plane depending on its normal, so both orientations
            // are tried and compared.
            Brep[] opA = null, opB = null;
            try { opA = vessel.Trim(Plane.WorldXY, tolMm); } catch { /* ignore: try next orientation */ }
            var flipped = new Plane(Point3d.Origin, -Vector3d.ZAxis);
            try { opB = vessel.Trim(flipped, tolMm); } catch { /* ignore: compare what exists */ }

            // The side whose pieces reach the lower maximum Z is taken as submerged; on a tie the
            // XY-normal result wins.
            double szA = SideMaxZ(opA), szB = SideMaxZ(opB);
            if (opA != null && opA.Length > 0 && szA <= szB) return opA;
            if (opB != null && opB.Length > 0) return opB;
            return null;
        }

        /// <summary>Max-Z over all pieces of a Trim output; MaxValue when there
        /// are no pieces.</summary>
        private static double SideMaxZ(Brep[] pieces)
        {
            // MaxValue for a missing side makes the other side win the comparison in
            // TrimSubmerged.
            if (pieces == null || pieces.Length == 0) return double.MaxValue;
            double m = double.MinValue;
            foreach (var b in pieces)
            {
                var p = b.GetBoundingBox(true);
                if (p.Max.Z > m) m = p.Max.Z;
            }
            return m;
        }

        /// <summary>
        /// Symmetric relative difference. Example: 10 and 10.15 give 0.0148. Both near zero gives
        /// 0, and a NaN operand also returns 0, so callers test IsNaN first.
        /// </summary>
        private static double RelDev(double a, double b)
        {
            double den = Math.Max(Math.Abs(a), Math.Abs(b));
            return den > 1e-12 ? Math.Abs(a - b) / den : 0.0;
        }

        // --- Mesh cache key ---
        private static uint CacheKey(Brep brep)
        {
            // Null face or edge collections count as zero.
            int faces = brep.Faces?.Count ?? 0;
            int edges = brep.Edges?.Count ?? 0;
            // The face and edge counts are multiplied by large constants, truncated to int in an
            // unchecked context and XORed with the brep hash.
            return (uint)(brep.GetHashCode() ^ ((unchecked((int)(faces * 1315423911L))) ^
                                                (unchecked((int)(edges * 2654435761L)))));
        }
    }
}
