/*
 * Takes named rig points, the Jrig text and section surfaces, passes them to RigFrameBuilder, and
 * turns the frame it returns into spar curves, member lines, Frame JSON, messages and label dots.
 * RigGh does the input work: it flattens input trees, gets points out of several goo kinds, sorts
 * section surfaces into the mast, boom, spreader and headstay slots, and wraps output geometry as
 * model objects on named layers. One `messages` list runs through the whole solve, and one
 * `missing` list is shared by every ToModelObject call so that each absent layer is reported once.
 * MemberSize is a plain row type whose load, safety factor and scale default to NaN.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalvoNix.Common.Gh;
using RalvoNix.Gh;

namespace RalvoNix.Rig
{
    // The front end of the rig tool: named points, Jrig and a mast section in; spar curves,
    // member lines, the Frame JSON and labels out. No loads and no sizes in or out.
    public class RigFrameComponent : GH_Component
    {
        public RigFrameComponent()
            : base("Rig Frame", "RigFrm",
                "Lay out the rig from the named rig points and Jrig: the mast, forestay, boom and "
                + "backstay curves, then every spreader, shroud and stay as a frame member. No sizes "
                + "here - wire Frame into RigBld.",
                "RalvoNix", "Rig")
        { }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component in saved definitions, so it has
        /// to stay the same for files to reload.
        /// </summary>
        public override Guid ComponentGuid => new Guid("DEF2110B-0724-42B2-B36C-A913F35367A2");

        protected override Bitmap Icon => RalvoNixGhIcon.For("RigFrm");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("RigPoints", "RigPts", "Point objects off layer G-rig-pts, found "
                + "by name, not by order: Mast head, Mast Collar, Gooseneck, Mains'l Clew, Fores'l " + "Tack, Backstay ChainPl, Shroud ChainPl.", GH_ParamAccess.list);
            pManager.AddTextParameter("RigJSON", "Jrig", "The rig JSON, read by key: Spreaders, Caps to Masthead, "
                + "Forestay to Masthead, Mast Bury, Masthead Crane Length (cm), Babystay, Single Lowers, " + "Forward Lowers, Inner Shroud width F. From the sail JSON: Masthead dist and Tack dist "
                + "(cm) for the inner stay. Other sail keys are left for the Sails "
                + "component.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Sections", "Sect", "Section surfaces. Only the mast section is used here "
                + "- its width places the spreader roots and its length places the lowers. Wire the same list into RigBld.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Mirror", "Mirror", "Port/starboard mirror plane. Unwired uses World ZX, " + "the centreline.", GH_ParamAccess.item, Plane.WorldZX);
            // Parameter indices follow the order of registration. Here 3 is Mirror, 4 is Run and 5
            // is SpreaderF, and the DA indices in SolveInstance use the same numbers, so adding a
            // parameter in the middle shifts all of them.
            pManager[3].Optional = true;
            pManager.AddBooleanParameter("Run", "Run",
                "Build when true. False writes PAUSED on Msg and leaves the rest empty.",
                GH_ParamAccess.item, true);
            pManager[4].Optional = true;
            pManager.AddNumberParameter("SpreaderF", "SprF", "Spreader factor per tier, bottom "
                + "up: 0 puts the tip straight above the tier below (longest spreader), 1 pulls it to the mast. Fewer values than spreaders repeat the last. Unwired: the old spreader envelope curve. "
                + "A loads optimiser will set these.",
                GH_ParamAccess.list);
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Curves", "Crv O", "Mast Crv, Foresty Crv, Boom Crv and BackSty Crv on R-spar.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Lines", "Lines", "Every member centreline, named (Mast, V1, D0, Spr2 ...), "
                + "on its member layer.", GH_ParamAccess.list);
            pManager.AddTextParameter("Frame", "Frame", "rig-frame/1 JSON: nodes and members, no sizes. Wire into RigBld.", GH_ParamAccess.item);
            pManager.AddTextParameter("Messages", "Msg", "Notes, defaults used, and failures.", GH_ParamAccess.list);
            pManager.AddGenericParameter("LabelsAD", "LblAD O", "AD label text dots on G-rig-anno: one on each "
                + "named rig point, one at the middle of each Crv O curve.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Run starts as true, so an unwired Run still builds; only an explicit false pauses,
            // and then only Msg gets data.
            var run = true;
            DA.GetData(4, ref run);
            if (!run)
            {
                DA.SetDataList(3, new List<string> { "PAUSED" });
                return;
            }

            var messages = new List<string>();
            var named = new List<KeyValuePair<string, Point3d>>();
            // Only goo that has both a name and a readable point is kept. Input order does not
            // matter because RigPoints.From looks the points up by name.
            foreach (var goo in RigGh.AllGoo(this, 0))
            {
                var name = ModelObjectIo.NameOf(goo);
                Point3d p;
                if (name != null && RigGh.TryPoint(goo, out p))
                {
                    named.Add(new KeyValuePair<string, Point3d>(name, p));
                }
            }

            var points = RigPoints.From(named, messages);
            var config = RigConfig.Parse(RigGh.AllText(this, 1), messages);
            var sections = RigGh.ReadSections(this, 2, messages);
            double mastLength;
            double mastWidth;
            // If no mast section is found and these sizes come out zero or negative, Build returns
            // null with the Sect message, and that message becomes the warning.
            RigSections.Size(sections.Mast, out mastLength, out mastWidth);
            Plane mirror = Plane.WorldZX;
            // GetData leaves `mirror` unchanged when nothing is wired, so the World ZX default
            // holds.
            DA.GetData(3, ref mirror);
            var factors = new List<double>();
            // When SprF is unwired the list stays empty rather than null, and it is passed to
            // Build as it is.
            DA.GetDataList(5, factors);

            var doc = RhinoDoc.ActiveDoc;
            // The tolerance is the active document's absolute tolerance, or 0.01 when there is no
            // document. Build uses it when it looks for the boom axis.
            var tol = doc != null ? doc.ModelAbsoluteTolerance : 0.01;
            // A null `points` means RigPoints.From could not build the set, and its reason is
            // already in `messages`.
            var frame = points == null
                ? null
                : RigFrameBuilder.Build(points, config, mastLength, mastWidth, mirror, messages, factors, tol);

            if (frame == null)
            {
                // The last message is taken as the failure reason; "No rig built." covers an empty
                // list. Only Msg is filled, so the other outputs stay empty.
                var why = messages.Count > 0 ? messages[messages.Count - 1] : "No rig built.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, why);
                RhinoApp.WriteLine("Rig Geometry: " + why);
                DA.SetDataList(3, messages);
                return;
            }

            // Layers missing from the document, reported once at the end.
            var missing = new List<string>();

            var curves = new List<IGH_Goo>();
            // Each key must match a member Id from RigFrameBuilder ("Mast", "Forestay", "Boom",
            // "Backstay"); the value is the object name used for the output curve. A key with no
            // member is skipped.
            foreach (var spar in new[]
            {
                new KeyValuePair<string, string>("Mast", "Mast Crv"),
                new KeyValuePair<string, string>("Forestay", "Foresty Crv"),
                new KeyValuePair<string, string>("Boom", "Boom Crv"),
                new KeyValuePair<string, string>("Backstay", "BackSty Crv")
            })
            {
                var member = frame.FindMember(spar.Key);
                if (member != null && member.Centreline != null)
                {
                    curves.Add(RigGh.ToModelObject(member.Centreline, spar.Value, "R-spar", missing));
                }
            }

            var lines = new List<IGH_Goo>();
            // Spars are members too, so the mast, boom, forestay and backstay appear both here, on
            // their member layers, and in Curves, on R-spar.
            foreach (var member in frame.Members)
            {
                if (member.Centreline != null)
                {
                    lines.Add(RigGh.ToModelObject(member.Centreline, member.ObjectName, member.Layer, missing));
                }
            }

            var labels = new List<IGH_Goo>();
            // A label is made for every named point that was read, including names RigPoints.From
            // did not use.
            foreach (var p in named)
            {
                AddLabel(labels, p.Key, p.Value, missing);
            }

            // This must list the same spars as the Curves loop above, or the Crv O labels will not
            // match the curves.
            foreach (var spar in new[]
            {
                new KeyValuePair<string, string>("Mast", "Mast Crv"),
                new KeyValuePair<string, string>("Forestay", "Foresty Crv"),
                new KeyValuePair<string, string>("Boom", "Boom Crv"),
                new KeyValuePair<string, string>("Backstay", "BackSty Crv")
            })
            {
                var member = frame.FindMember(spar.Key);
                if (member != null && member.Centreline != null)
                {
                    // Label at the spar centreline's mid-length.
                    AddLabel(labels, spar.Value, member.Centreline.PointAtNormalizedLength(0.5), missing);
                }
            }

            // All ToModelObject calls have written into `missing` by this point, so each missing
            // layer name appears once.
            if (missing.Count > 0)
            {
                messages.Add("Layers not in the document, current layer used: " + string.Join(", ", missing));
            }

            // The summary goes last, after any layer note, so it always ends the Msg list when a
            // build succeeds.
            messages.Add("Rig frame: " + frame.Spreaders.ToString() + " spreaders, lowers code "
                + config.LowersMask + ", " + frame.Members.Count.ToString()
                + " members, " + frame.Nodes.Count.ToString() + " nodes.");

            DA.SetDataList(0, curves);
            DA.SetDataList(1, lines);
            DA.SetData(2, RigJson.WriteFrame(frame));
            DA.SetDataList(3, messages);
            DA.SetDataList(4, labels);
        }

        // AD label dot on the annotation layer; blank text and invalid points are skipped.
        private static void AddLabel(List<IGH_Goo> labels, string text, Point3d at, List<string> missingLayers)
        {
            // If the text is blank or the point is unset, no label is added, so a spar centreline
            // that returns an invalid midpoint simply gets no label.
            if (string.IsNullOrWhiteSpace(text) || !at.IsValid)
            {
                return;
            }

            // A TextDot is neither Brep nor Curve, so when no model object can be made
            // ToModelObject returns null and the label is dropped.
            var goo = RigGh.ToModelObject(new TextDot(text, at), text, "G-rig-anno", missingLayers);
            if (goo != null)
            {
                labels.Add(goo);
            }
        }
    }

    // Grasshopper input reads shared by the rig components.
    internal static class RigGh
    {
        // Every goo of an input, flattened across branches.
        public static List<IGH_Goo> AllGoo(IGH_Component owner, int index)
        {
            // An index past the registered inputs gives an empty list instead of throwing.
            var all = new List<IGH_Goo>();
            if (index >= owner.Params.Input.Count)
            {
                return all;
            }

            // VolatileData holds the data of the current solution; a null structure also gives an
            // empty list.
            var structure = owner.Params.Input[index].VolatileData;
            if (structure == null)
            {
                return all;
            }

            // Branches are read in path order and their items kept in order, so the tree is
            // flattened into one list; items that are not goo are skipped.
            foreach (GH_Path path in structure.Paths)
            {
                var branch = structure.get_Branch(path);
                if (branch == null)
                {
                    continue;
                }

                foreach (var item in branch)
                {
                    var goo = item as IGH_Goo;
                    if (goo != null)
                    {
                        all.Add(goo);
                    }
                }
            }

            return all;
        }

        // Flattened text fragments across trees for a text input.
        public static List<string> AllText(IGH_Component owner, int index)
        {
            var all = new List<string>();
            foreach (var goo in AllGoo(owner, index))
            {
                // The value is tried three ways: the GH_String value directly, then a string cast,
                // then ToString as a last resort.
                string s = null;
                var text = goo as GH_String;
                if (text != null)
                {
                    s = text.Value;
                }
                else if (!goo.CastTo(out s))
                {
                    s = goo.ToString();
                }

                // Blank fragments are dropped so that empty entries never reach RigConfig.Parse.
                if (!string.IsNullOrWhiteSpace(s))
                {
                    all.Add(s);
                }
            }

            return all;
        }

        public static bool TryPoint(IGH_Goo goo, out Point3d p)
        {
            // On every failure path `p` stays Unset and the method returns false.
            p = Point3d.Unset;
            if (goo == null)
            {
                return false;
            }

            // The model-object cast is tried first, then the goo's own cast. A cast that gives an
            // invalid point falls through to the next attempt.
            var mo = ModelObjectIo.AsModelObject(goo);
            Point3d fromModel;
            if (mo != null && mo.CastTo(out fromModel) && fromModel.IsValid)
            {
                p = fromModel;
                return true;
            }

            Point3d cast;
            if (goo.CastTo(out cast) && cast.IsValid)
            {
                p = cast;
                return true;
            }

            // Script-side goo fails both casts; try its script value.
            var native = goo.ScriptVariable();
            // This script-value fallback accepts either a bare Point3d or a Point object, taking
            // its Location.
            if (native is Point3d raw)
            {
                p = raw;
                return true;
            }

            if (native is Rhino.Geometry.Point point)
            {
                p = point.Location;
                return true;
            }

            return false;
        }

        // Every section surface, flattened across trees, looked up by name: the first 'mast',
        // 'boom' and 'spreader' (or 'spr') each fill their slot, a further spreader-named section
        // is ignored, and head/forestay names are headstay surfaces. Unnamed sections fill the
        // missing mast, boom and spreader slots in that order, then become headstay surfaces.
        public static RigSections ReadSections(IGH_Component owner, int index, IList<string> messages)
        {
            var s = new RigSections();
            var unnamed = new List<Brep>();
            foreach (var goo in AllGoo(owner, index))
            {
                var brep = ModelObjectIo.BrepOf(goo);
                if (brep == null)
                {
                    continue;
                }

                // Names are lowercased and a null name becomes empty. An empty name matches none
                // of the tests below, so that section goes to `unnamed`.
                var name = (ModelObjectIo.NameOf(goo) ?? "").ToLowerInvariant();
                // The tests run in order, so "mast" wins over "head". For example, the first
                // "Masthead" fills Mast; a second "Mast head" fails the Mast test because the slot
                // is taken, fails boom and spreader, contains "head", and becomes a headstay
                // surface.
                if (name.Contains("mast") && s.Mast == null)
                {
                    s.Mast = brep;
                }
                else if (name.Contains("boom") && s.Boom == null)
                {
                    s.Boom = brep;
                }
                else if (name.Contains("spread") || name.Contains("spr"))
                {
                    if (s.Spreader == null)
                    {
                        s.Spreader = brep;
                    }
                }
                else if (name.Contains("head") || name.Contains("forestay") || name.Contains("fstay"))
                {
                    s.AddHeadstay(brep);
                }
                else
                {
                    unnamed.Add(brep);
                }
            }

            // `i` counts the unnamed sections used. For example, with a named mast and two unnamed
            // sections, the first fills Boom and the second fills Spreader, and `i` ends at 2.
            var i = 0;
            if (s.Mast == null && i < unnamed.Count)
            {
                s.Mast = unnamed[i++];
            }

            if (s.Boom == null && i < unnamed.Count)
            {
                s.Boom = unnamed[i++];
            }

            if (s.Spreader == null && i < unnamed.Count)
            {
                s.Spreader = unnamed[i++];
            }

            // Every unnamed section left over becomes a headstay, so `i` always ends equal to
            // `unnamed.Count`, and the note below is written whenever there was at least one
            // unnamed section.
            while (i < unnamed.Count)
            {
                s.AddHeadstay(unnamed[i++]);
            }

            if (i > 0 && messages != null)
            {
                messages.Add("Sect: " + i.ToString()
                    + " section(s) had no mast/boom/spreader/headstay name; they filled missing mast/boom/spreader slots, then headstay surfaces.");
            }

            return s;
        }

        // Model object on the named layer; a missing layer is recorded once. Falls back to plain
        // Brep or Curve goo when no model object is made.
        public static IGH_Goo ToModelObject(GeometryBase g, string name, string layer, IList<string> missingLayers)
        {
            // A negative index marks a layer that is not in the document. It is recorded once per
            // name, and the same negative index is still passed to Create.
            var layerIndex = ModelObjectIo.LayerByName(layer);
            if (layerIndex < 0 && missingLayers != null && !missingLayers.Contains(layer))
            {
                missingLayers.Add(layer);
            }

            var mo = ModelObjectIo.Create(g, name, layerIndex);
            if (mo != null)
            {
                return mo;
            }

            // The fallbacks only cover Brep and Curve; any other geometry gives null when Create
            // fails.
            var b = g as Brep;
            if (b != null)
            {
                return new GH_Brep(b);
            }

            var c = g as Curve;
            if (c != null)
            {
                return new GH_Curve(c);
            }

            return null;
        }
    }

    // One row of a member sizes table. Doubles that were not set stay NaN.
    public sealed class MemberSize
    {
        public string Member { get; set; }

        public string Group { get; set; }

        public double DiameterMm { get; set; }

        public string Spec { get; set; }

        public string Source { get; set; }

        /// <summary>
        /// NaN marks a value that was never set. Test it with double.IsNaN, because NaN compares
        /// unequal even to itself.
        /// </summary>
        public double LoadKn { get; set; } = double.NaN;

        public double SafetyFactor { get; set; } = double.NaN;

        public double Scale { get; set; } = double.NaN;
    }
}
