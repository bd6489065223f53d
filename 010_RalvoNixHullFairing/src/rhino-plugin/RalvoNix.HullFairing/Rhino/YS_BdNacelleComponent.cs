/*
 * Wires the wetdeck underside, JSON pack, aft gap and optional vessel inputs into
 * HullBdNacelleBuilder.Build, then turns the result into outputs through HullRhinoOutput. The
 * panels, curves, wetdeck and vessel each go out as model objects or named curves. All panel-style
 * outputs share one vessel name, which is resolved from the underside goos and the pack. If Build
 * throws, an empty Result carries the exception text, so every output is still set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Rhinoceros.Model.Params;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Gh;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Grasshopper front end for <see cref="HullBdNacelleBuilder"/>. Takes the Wetdeck from BdTrim
    /// and the Json pack, emits one named solid nacelle per bridgedeck division line plus the rail
    /// and station curves. Nacelles are boolean-unioned onto the vessel when a vessel is wired (BdTrim pin 10).
    /// </summary>
    public class BdNacelleComponent : GH_Component
    {
        /// <summary>
        /// Used both as the registered default of input 2 and as the value kept when GetData yields
        /// nothing for that input.
        /// </summary>
        private const double AftGapDefaultMm = 100.0;

        /// <summary>Output param name for the vessel-with-nacelles.</summary>
        private const string MultiNacelName = "YSv_multiNacel";

        public BdNacelleComponent()
          : base("Bridgedeck Nacelles", "BdNacl",
                "Closed inverted-V nacelles on the bridgedeck underside, unioned onto the catamaran vessel.",
                "RalvoNix", "Hull")
        {
        }

        public override Guid ComponentGuid
        {
            // This fixed GUID is how saved definitions find the component, so changing it orphans
            // existing instances.
            get { return new Guid("7D4A1E6C-3B92-4F58-8A17-2C6E9B0D5F43"); }
        }

        protected override Bitmap Icon => RalvoNixGhIcon.For("BdNacl");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "BDundr", "BDundr",
                "Trimmed bridgedeck underside from BdTrim pin 4 (Wetdeck). Model Object, Brep or Surface.",
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                "Json", "Json",
                "JsonPack: Bdeck Panel divisions, Start of Rail F, Rail max Width, Rail max Height, "
                + "Radius, Rail aft Height, BCL multihull.",
                GH_ParamAccess.list);
            pManager[1].Optional = true;
            // Flattening hands the builder one flat list of pack strings, whatever tree shape is
            // wired in.
            pManager[1].DataMapping = GH_DataMapping.Flatten;
            pManager.AddNumberParameter(
                "AftGap", "AftGap",
                "Clear distance the nacelle stops short of the aft edge of the BD underside, mm.",
                GH_ParamAccess.item, AftGapDefaultMm);
            pManager[2].Optional = true;
            pManager.AddGenericParameter(
                "Vessel", "Vessel",
                "Joined catamaran shell from BdTrim pin 10 (YSv_Multihull).",
                GH_ParamAccess.list);
            // When nothing is wired here, vesselGoos stays an empty list and is still passed to
            // Build.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_ModelObject(), "Nacl", "Nacl",
                "Closed nacelle solids, one per division line: Wetdeck_nacl_n.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(
                "Crvs", "Crvs",
                "Division rails and sampled station profiles.",
                GH_ParamAccess.list);
            pManager.AddParameter(
                new Param_ModelObject(), "WetOut", "WetOut",
                "The wetdeck passed straight through, unchanged.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Msg", "Msg",
                "Divisions, rail spans, station widths and depths, skip reasons, and the union result.",
                GH_ParamAccess.list);
            // Output index 4 shares MultiNacelName with the ToHullModelObject call in
            // SolveInstance, so the param and the wrapped object carry the same name.
            pManager.AddParameter(
                new Param_ModelObject(), MultiNacelName, MultiNacelName,
                "Vessel with closed nacelles boolean-unioned on. Baked as YSv_multiNacel. Empty when Bdeck Panel divisions is 0 or 1 — use YSv_Multihull; this name is not an alias.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var bd = new List<IGH_Goo>();
            var jsonPack = new List<string>();
            var vesselGoos = new List<IGH_Goo>();

            // Without an underside nothing else runs, so every output is left unset for this
            // iteration.
            if (!DA.GetDataList(0, bd) || bd.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "BDundr is empty — wire the Wetdeck output of BdTrim.");
                return;
            }

            DA.GetDataList(1, jsonPack);
            double aftGap = AftGapDefaultMm;
            DA.GetData(2, ref aftGap);
            DA.GetDataList(3, vesselGoos);

            // The model tolerance comes from the active document, or 0.01 when there is none.
            double absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            HullBdNacelleBuilder.Result r;
            try
            {
                r = HullBdNacelleBuilder.Build(bd, jsonPack, aftGap, absTol, vesselGoos);
            }
            catch (Exception ex)
            {
                // The fallback Result keeps the later output code uniform, since Panels, CrvsOut,
                // Messages and Warnings are read below whether or not Build succeeded.
                r = new HullBdNacelleBuilder.Result();
                r.Messages.Add("BdNacl exception: " + ex.Message);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }

            // This runs outside the try, so outputs are still named even when Build failed.
            string vesselName = HullRhinoOutput.ResolveVesselFromPanelGoos(bd, jsonPack, "BdNacl");

            var nacelleBreps = new List<Brep>();
            var nacelleNames = new List<string>();
            foreach (HullBdNacelleBuilder.NamedPanel p in r.Panels)
            {
                // Null or invalid breps are dropped together with their names, which keeps
                // nacelleBreps and nacelleNames aligned index for index.
                if (p.Brep == null || !p.Brep.IsValid)
                    continue;
                nacelleBreps.Add(p.Brep);
                nacelleNames.Add(p.Name);
                // An open brep is still output but only flagged, because only closed solids can
                // union onto the vessel.
                if (!p.Brep.IsSolid)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        p.Name + " is not a closed solid — it will not union onto the vessel.");
            }

            DA.SetDataList(0, HullRhinoOutput.ToPanelModelObjects(nacelleBreps, nacelleNames, vesselName, "BottPn"));
            DA.SetDataList(1, HullRhinoOutput.ToNamedGhCurves(r.CrvsOut, CurveNames(r.CrvsOut)));
            // If the wetdeck is null or invalid, ToPanelMo returns null and this item output is
            // left empty.
            DA.SetData(2, ToPanelMo(r.WetOut, vesselName, "Wetdeck", "BottPn"));
            DA.SetDataList(3, r.Messages);
            DA.SetData(4, HullRhinoOutput.ToHullModelObject(r.Vessel, MultiNacelName));

            // Builder warnings are raised only after every output has been set.
            foreach (string w in r.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
        }

        /// <summary>
        /// Wraps one brep through the list-based helper and takes the first result, returning null
        /// if the brep is unusable or the helper returns nothing.
        /// </summary>
        private static ModelObject ToPanelMo(Brep brep, string vessel, string panelName, string category)
        {
            if (brep == null || !brep.IsValid)
                return null;
            var wrapped = HullRhinoOutput.ToPanelModelObjects(new List<Brep> { brep }, new List<string> { panelName }, vessel, category);
            return wrapped.Count > 0 ? wrapped[0] : null;
        }

        /// <summary>
        /// Yields exactly one name per curve, in the same order, so names line up with curves by
        /// index. An unnamed or null curve gets a 1-based fallback name, so the third such entry
        /// becomes "Crv_3". A null list gives an empty list.
        /// </summary>
        private static List<string> CurveNames(IList<Curve> curves)
        {
            var names = new List<string>();
            if (curves == null) return names;
            for (int i = 0; i < curves.Count; i++)
            {
                var crv = curves[i];
                if (crv != null && HullRhinoOutput.TryGetCurveName(crv, out var n) && !string.IsNullOrWhiteSpace(n))
                    names.Add(n);
                else
                    names.Add("Crv_" + (i + 1));
            }
            return names;
        }
    }
}
