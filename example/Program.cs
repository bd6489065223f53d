// The host example: does Rhino's and Grasshopper's part for RalvoNix.dll and runs one definition.
//   RalvoNix.Example.exe DEFINITION.json [OUT_DIR]   |   RalvoNix.Example.exe --list
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros.Model;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RalvoNix.Example
{
    /// <summary>
    /// Builds a Rhino document and a Grasshopper document from one JSON definition, solves, and
    /// prints each object's messages and data. It then runs the steps, commands and the document
    /// close; missing arguments return 2, and bad input throws.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Without arguments only the usage line prints, and the exit code is 2.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: RalvoNix.Example.exe DEFINITION.json [OUT_DIR] | --list");
                return 2;
            }

            // 1. Load the plug-in as Rhino and Grasshopper do.
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalvoNix.dll"));
            // Only concrete types with a public parameterless constructor are kept, because every
            // later step creates instances through Activator.CreateInstance.
            var types = plugin.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                ((GH_AssemblyPriority)Activator.CreateInstance(t)).PriorityLoad();
            // The headless document becomes active before the plug-in and command classes are
            // instantiated.
            var rhinoDoc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = rhinoDoc;
            foreach (var t in types.Where(t => typeof(Rhino.PlugIns.PlugIn).IsAssignableFrom(t)))
                Activator.CreateInstance(t);
            foreach (var t in types.Where(t => typeof(Rhino.Commands.Command).IsAssignableFrom(t)))
                Activator.CreateInstance(t);
            // This list serves both --list and CreateComponent's nickname search.
            var componentTypes = types.Where(t => typeof(GH_Component).IsAssignableFrom(t)).ToList();

            // --list creates one instance of each component type to print its name, nickname and
            // category, and needs no definition file.
            if (args[0] == "--list")
            {
                foreach (var t in componentTypes)
                {
                    var c = (GH_Component)Activator.CreateInstance(t);
                    Console.WriteLine($"{c.Name}\t{c.NickName}\t{c.Category}/{c.SubCategory}");
                }
                return 0;
            }

            var def = JObject.Parse(File.ReadAllText(args[0]));
            // Rendered PNGs go to this folder, which is "out" relative to the working directory by
            // default.
            string outDir = args.Length > 1 ? args[1] : "out";

            // 2. The document's named objects (on their layer, pre-selected when asked).
            var named = new Dictionary<string, RhinoObject>();
            // named maps object names to Rhino objects; a later object with the same name replaces
            // the map entry.
            AddObjects(rhinoDoc, def["objects"], named);

            // 3. Components and Grasshopper's own objects, then their inputs and wires.
            var ghDoc = new GH_Document();
            var byId = new Dictionary<string, GH_DocumentObject>();
            // A missing "components" key gives an empty list; each entry must be a JSON object, or
            // the Cast throws.
            var entries = (def["components"] ?? new JArray()).Cast<JObject>().ToList();
            foreach (var e in entries)
            {
                string id = (string)e["id"];
                // An entry with "component" creates a plug-in component by nickname; any other
                // entry must describe a value list, slider, panel or toggle.
                GH_DocumentObject obj = e["component"] != null ? CreateComponent(componentTypes, (string)e["component"]) : CreateSpecial(e);
                if (e["nick"] != null) obj.NickName = (string)e["nick"];
                // With duplicate ids byId keeps the last object, but every object is still added
                // to the document.
                byId[id] = obj;
                ghDoc.AddObject(obj, false);
            }
            // Inputs are set in a second pass, so a wire may name any id, including one defined
            // further down the list.
            foreach (var e in entries.Where(e => e["component"] != null))
            {
                var comp = (GH_Component)byId[(string)e["id"]];
                foreach (var input in (JObject)e["inputs"] ?? new JObject())
                {
                    var param = comp.Params.Input.FirstOrDefault(p => p.NickName == input.Key)
                        ?? throw new ArgumentException($"{e["id"]}: no input '{input.Key}' on {comp.NickName}");
                    SetInput(param, input.Value, byId, named);
                }
            }
            // The context is set after wiring and before any menu click.
            ghDoc.Context = GH_DocumentContext.Loaded; // the definition is on the document, as when Grasshopper loads a file
            // For each entry with "menu", a fresh dropdown is filled by AppendMenuItems and each
            // listed text is clicked in order. Every text must match a top-level ToolStripMenuItem
            // exactly.
            foreach (var e in entries.Where(e => e["menu"] != null))
            {
                var obj = byId[(string)e["id"]];
                var menu = new ToolStripDropDown();
                obj.AppendMenuItems(menu);
                foreach (var text in e["menu"].Values<string>())
                {
                    var item = menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text == text)
                        ?? throw new ArgumentException($"{e["id"]}: no menu item '{text}'");
                    Console.WriteLine($"menu {e["id"]}: click '{text}'");
                    item.PerformClick();
                }
            }

            // 4. Solve, let Idle and scheduled work run, then report.
            Solve(ghDoc);
            // The first report covers every entry, in definition order.
            foreach (var e in entries)
                Report((string)e["id"], byId[(string)e["id"]], outDir);

            // 4b. Steps: set Grasshopper objects' values, add or replace document objects, save the document as a
            //     .3dm path; then solve and report again (only the listed ids when the step names "report").
            int stepNo = 0;
            // Each step applies its values, objects, replacements and save, then solves and
            // reports again.
            foreach (JObject step in def["steps"] ?? new JArray())
            {
                Console.WriteLine($"-- step {++stepNo} --");
                // Keys are entry ids and must exist in byId; the target must be a toggle, slider,
                // panel or value list.
                foreach (var set in (JObject)step["set"] ?? new JObject())
                    SetValue(byId[set.Key], set.Value);
                AddObjects(rhinoDoc, step["objects"], named);
                foreach (JObject o in step["replace"] ?? new JArray())
                    rhinoDoc.Objects.Replace(named[(string)o["name"]].Id, MakeGeometry(o), true);
                if (step["saveAs"] != null) rhinoDoc.SaveAs(Path.GetFullPath((string)step["saveAs"]));
                Solve(ghDoc);
                // only is null when the step has no "report" key, and then every entry is
                // reported.
                var only = step["report"]?.Values<string>().ToList();
                foreach (var e in entries.Where(e => only == null || only.Contains((string)e["id"])))
                    Report((string)e["id"], byId[(string)e["id"]], outDir);
            }

            // 5. Commands by English name.
            foreach (var name in (def["commands"] ?? new JArray()).Values<string>())
                RhinoApp.RunScript(name, true);

            // 6. The run ends: the document closes (components hear Close), then the document's text entries.
            ghDoc.Context = GH_DocumentContext.Close;
            // Each document string prints with runs of whitespace collapsed to single spaces and
            // is shortened by Show.
            for (int i = 0; i < rhinoDoc.Strings.Count; i++)
                Console.WriteLine($"doc string {rhinoDoc.Strings.GetKey(i)}: {Show(System.Text.RegularExpressions.Regex.Replace(rhinoDoc.Strings.GetValue(i), @"\s+", " "))}");
            return 0;
        }

        /// <summary>
        /// One solution, then up to ten rounds of Idle followed by a re-solve while a solution is
        /// scheduled, so at most eleven solutions run.
        /// </summary>
        private static void Solve(GH_Document ghDoc)
        {
            ghDoc.NewSolution(false);
            for (int i = 0; i < 10; i++)
            {
                RhinoApp.RaiseIdle();
                // The loop stops early as soon as Idle leaves nothing scheduled.
                if (!ghDoc.HasScheduledSolution) break;
                ghDoc.NewSolution(false);
            }
        }

        private static void AddObjects(RhinoDoc doc, JToken objects, Dictionary<string, RhinoObject> named)
        {
            foreach (JObject o in objects ?? new JArray())
            {
                string name = (string)o["name"];
                var attributes = new ObjectAttributes { Name = name };
                if (o["layer"] != null)
                {
                    // A layer is looked up by its full path; if none is found, a new layer is
                    // added with the given text as its name.
                    int layer = doc.Layers.FindByFullPath((string)o["layer"], -1);
                    attributes.LayerIndex = layer >= 0 ? layer : doc.Layers.Add(new Layer { Name = (string)o["layer"] });
                }
                var id = doc.Objects.Add(MakeGeometry(o), attributes);
                // Selection happens only for an explicit true; a missing key or false leaves the
                // object unselected.
                if ((bool?)o["selected"] == true) doc.Objects.Select(id);
                // The map stores the document's object for the new id, not the geometry passed in.
                named[name] = doc.Objects.FindId(id);
            }
        }

        /// <summary>Sets a toggle, slider, panel or value list (by item index or name) as a user would.</summary>
        private static void SetValue(GH_DocumentObject obj, JToken value)
        {
            switch (obj)
            {
                case GH_BooleanToggle toggle: toggle.Value = (bool)value; break;
                // The JSON number is read as double and converted to decimal for the slider.
                case GH_NumberSlider slider: slider.SetSliderValue((decimal)(double)value); break;
                case GH_Panel panel: panel.SetUserText((string)value); break;
                case GH_ValueList list:
                    // An integer token selects by index; any other token selects the first item
                    // whose Name equals the text.
                    list.SelectItem(value.Type == JTokenType.Integer ? (int)value : list.ListItems.FindIndex(i => i.Name == (string)value));
                    break;
                default: throw new ArgumentException($"{obj.NickName}: only toggles, sliders, panels and value lists are set");
            }
        }

        /// <summary>
        /// Creates an instance of each type in turn until one's nickname matches, so the first
        /// match wins.
        /// </summary>
        private static GH_Component CreateComponent(List<Type> componentTypes, string nickName)
        {
            foreach (var t in componentTypes)
            {
                var c = (GH_Component)Activator.CreateInstance(t);
                if (c.NickName == nickName) return c;
            }
            throw new ArgumentException("no component with nickname " + nickName);
        }

        private static GH_DocumentObject CreateSpecial(JObject e)
        {
            // Each item is a [name, expression] pair, and the first item starts selected.
            if (e["valueList"] is JArray items)
            {
                var list = new GH_ValueList();
                foreach (JArray item in items) list.ListItems.Add(new GH_ValueListItem((string)item[0], (string)item[1]));
                list.SelectItem(0);
                return list;
            }
            if (e["slider"] != null)
            {
                var slider = new GH_NumberSlider();
                // The optional range is applied before the value is set.
                if (e["range"] is JArray range) { slider.Slider.Minimum = (decimal)(double)range[0]; slider.Slider.Maximum = (decimal)(double)range[1]; }
                slider.SetSliderValue((decimal)(double)e["slider"]);
                return slider;
            }
            if (e["panel"] != null)
            {
                var panel = new GH_Panel();
                panel.SetUserText((string)e["panel"]);
                return panel;
            }
            if (e["toggle"] != null) return new GH_BooleanToggle { Value = (bool)e["toggle"] };
            throw new ArgumentException($"{e["id"]}: needs component, valueList, slider, panel or toggle");
        }

        /// <summary>
        /// Expects an array of at least three numbers: x, y, z.
        /// </summary>
        private static Point3d ToPoint(JToken t) => new Point3d((double)t[0], (double)t[1], (double)t[2]);

        /// <summary>
        /// Keys are checked in the order point, curve, box, surface, then planar and loft; the
        /// first present key decides the geometry.
        /// </summary>
        private static GeometryBase MakeGeometry(JObject o)
        {
            if (o["point"] != null) return new Rhino.Geometry.Point(ToPoint(o["point"]));
            // A curve is an open polyline through the listed points.
            if (o["curve"] != null) return new PolylineCurve(o["curve"].Select(ToPoint));
            if (o["box"] != null) return Brep.CreateFromBox(new BoundingBox(ToPoint(o["box"][0]), ToPoint(o["box"][1])));
            if (o["surface"] != null) // open sections lofted into one face, uncapped
                return Brep.CreateFromLoft(o["surface"].Select(s => (Curve)new PolylineCurve(s.Select(ToPoint))).ToList(), Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
            // Loft and planar sections are closed by appending the first point when the last lies
            // more than 1e-9 away. For example, [0,0,0],[1,0,0],[1,1,0] becomes four points ending
            // at the origin.
            var closed = (o["loft"] ?? o["planar"])?.Select(s =>
            {
                var pts = s.Select(ToPoint).ToList();
                if (pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
                return (Curve)new PolylineCurve(pts);
            }).ToList();
            if (o["planar"] != null) return Brep.CreatePlanarBreps(closed, 0.001)[0]; // the outline, then its holes (PlanarSrf)
            if (o["loft"] != null)
                return Brep.CreateFromLoft(closed, Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);
            throw new ArgumentException($"object {o["name"]}: needs point, curve, box, loft, surface or planar");
        }

        /// <summary>
        /// value is one of three things: a list of wires, one wire ("=id" or "=id.Output"), or
        /// literal data stored as the input's persistent data.
        /// </summary>
        private static void SetInput(IGH_Param param, JToken value, Dictionary<string, GH_DocumentObject> byId, Dictionary<string, RhinoObject> named)
        {
            // An array counts as wires only when it is non-empty and every element is a "="
            // string; mixed arrays take the data path.
            if (value is JArray wires && wires.Count > 0 && wires.All(w => w.Type == JTokenType.String && ((string)w).StartsWith("=")))
            {
                foreach (var w in wires) SetInput(param, w, byId, named); // several wires into one input
                return;
            }
            if (value.Type == JTokenType.String && ((string)value).StartsWith("="))
            {
                string wire = ((string)value).Substring(1);
                int dot = wire.IndexOf('.');
                // Without a dot the source object itself must be a parameter; with a dot the text
                // after it names an output of that component.
                var source = byId[dot < 0 ? wire : wire.Substring(0, dot)];
                param.AddSource(dot < 0 ? (IGH_Param)source
                    : ((GH_Component)source).Params.Output.First(p => p.NickName == wire.Substring(dot + 1)));
                return;
            }

            var data = new GH_Structure<IGH_Goo>();
            bool isPoint = param is Param_Point;
            // For point inputs, an array of exactly three numbers is one point, not a list of
            // three numbers.
            if (value is JArray array && !(isPoint && IsXyz(array)))
            {
                // Branching happens only for tree access with every element an array, and each
                // becomes branch {i}. For example, [[1,2],[3]] gives {0}: 1, 2 and {1}: 3.
                bool tree = param.Access == GH_ParamAccess.tree && array.All(a => a is JArray && !(isPoint && IsXyz((JArray)a)));
                var branches = tree ? array.Cast<JArray>().ToList() : new List<JArray> { array };
                for (int i = 0; i < branches.Count; i++)
                    data.EnsurePath(new GH_Path(i)).AddRange(branches[i].Select(v => ToGoo(param, v, named)));
            }
            else data.Append(ToGoo(param, value, named), new GH_Path(0));
            // SetPersistentData is found by reflection on the parameter's runtime type, with an
            // IGH_Structure argument.
            param.GetType().GetMethod("SetPersistentData", new[] { typeof(IGH_Structure) }).Invoke(param, new object[] { data });
        }

        /// <summary>
        /// True only for exactly three integer or float tokens.
        /// </summary>
        private static bool IsXyz(JArray a) => a.Count == 3 && a.All(v => v.Type == JTokenType.Integer || v.Type == JTokenType.Float);

        private static IGH_Goo ToGoo(IGH_Param param, JToken v, Dictionary<string, RhinoObject> named)
        {
            if (v.Type == JTokenType.String && ((string)v).StartsWith("@"))
            {
                var obj = named[((string)v).Substring(1)];
                // Generic and model-object inputs get a ModelObject carrying the object's
                // attributes; other inputs get its geometry converted to goo.
                return param is Param_GenericObject || param is Grasshopper.Rhinoceros.Model.Params.Param_ModelObject
                    ? new ModelObject(obj.Document, obj.Attributes, obj.Geometry)
                    : GH_Convert.ToGoo(obj.Geometry);
            }
            switch (v.Type)
            {
                case JTokenType.Integer: return new GH_Integer((int)v);
                case JTokenType.Float: return new GH_Number((double)v);
                case JTokenType.Boolean: return new GH_Boolean((bool)v);
                // Any nested array is read as a point from its first three numbers.
                case JTokenType.Array: return new GH_Point(ToPoint(v));
                default: return new GH_String((string)v);
            }
        }

        /// <summary>
        /// Text longer than 200 characters is cut: 250 characters print as the first 200 plus "…
        /// (250 chars)".
        /// </summary>
        private static string Show(object item)
        {
            string s = item?.ToString() ?? "<null>";
            return s.Length <= 200 ? s : s.Substring(0, 200) + $"… ({s.Length} chars)";
        }

        /// <summary>
        /// Prints runtime messages by level, a parameter's own data, value-list items, input errors
        /// and every output branch, and renders components with custom attributes.
        /// </summary>
        private static void Report(string id, GH_DocumentObject obj, string outDir)
        {
            Console.WriteLine($"== {id}: {obj.NickName} ==");
            if (obj is GH_ActiveObject active)
                foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    foreach (var m in active.RuntimeMessages(level)) Console.WriteLine($"  {level}: {m}");
            // Value lists are left out here because their items are listed below with the
            // selection marked.
            if (obj is IGH_Param own && !(obj is GH_ValueList))
                foreach (var v in own.VolatileData.AllData(false)) Console.WriteLine($"  = {Show(v)}");
            if (obj is GH_ValueList list)
            {
                Console.WriteLine($"  mode {list.ListMode}");
                foreach (var item in list.ListItems)
                    Console.WriteLine($"  {(item.Selected ? "*" : " ")} {item.Name} = {item.Expression}");
            }
            if (!(obj is GH_Component comp)) return;
            foreach (var p in comp.Params.Input)
                foreach (var m in ((GH_ActiveObject)p).RuntimeMessages(GH_RuntimeMessageLevel.Error)) Console.WriteLine($"  {p.NickName} Error: {m}");
            foreach (var p in comp.Params.Output)
            {
                Console.WriteLine($"  {p.NickName}:");
                foreach (var path in p.VolatileData.Paths)
                {
                    Console.WriteLine($"    {path}");
                    var branch = p.VolatileData.get_Branch(path);
                    for (int i = 0; i < branch.Count; i++) Console.WriteLine($"      [{i}] {Show(branch[i])}");
                }
            }
            // Only components whose attributes are not the stock GH_ComponentAttributes type are
            // drawn.
            if (comp.Attributes.GetType() != typeof(GH_ComponentAttributes)) Render(id, comp, outDir);
        }

        /// <summary>Draws a component with custom attributes as the canvas would, cropped to what was drawn.</summary>
        private static void Render(string id, GH_Component comp, string outDir)
        {
            var attributes = comp.Attributes;
            attributes.PerformLayout();
            var b = attributes.Bounds;
            // The bitmap extends 4 × height + 20 past the right edge and 20 past the bottom. For
            // example, Right 150, Height 40 and Bottom 60 give 330 × 80.
            int w = (int)Math.Ceiling(b.Right + 4 * b.Height + 20), h = (int)Math.Ceiling(b.Bottom + 20);
            using (var canvasBitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(canvasBitmap))
                {
                    var canvas = new GH_Canvas { Graphics = g };
                    // Every canvas channel is drawn in enum order into the same bitmap.
                    foreach (GH_CanvasChannel channel in Enum.GetValues(typeof(GH_CanvasChannel)))
                        attributes.RenderToCanvas(canvas, channel);
                }
                // The saved PNG is cropped to the pixels that were actually drawn.
                var drawn = DrawnArea(canvasBitmap);
                Directory.CreateDirectory(outDir);
                string file = Path.Combine(outDir, id + ".png");
                using (var cropped = canvasBitmap.Clone(drawn, PixelFormat.Format32bppArgb))
                    cropped.Save(file, ImageFormat.Png);
                Console.WriteLine($"  rendered {file} ({drawn.Width}x{drawn.Height})");
            }
        }

        /// <summary>
        /// Returns the bounding box of pixels with non-zero alpha, or a 1 × 1 rectangle at the
        /// origin when nothing was drawn.
        /// </summary>
        private static Rectangle DrawnArea(Bitmap bmp)
        {
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // The row length in ints is Stride / 4, which can exceed the width, so rows are
            // indexed by stride.
            var pixels = new int[data.Stride / 4 * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            bmp.UnlockBits(data);
            int x0 = bmp.Width, y0 = bmp.Height, x1 = -1, y1 = -1;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if ((pixels[y * data.Stride / 4 + x] >> 24) != 0)
                    {
                        x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                    }
            // The right and bottom edges are exclusive: drawn x from 10 to 19 gives a width of 10.
            return x1 < 0 ? new Rectangle(0, 0, 1, 1) : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        }
    }
}
