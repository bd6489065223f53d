// Stand-in for RhinoCommon's application and document: in-memory object and layer tables (one "Default" layer),
// model units (millimetres) and tolerance, unit scales, the console for RhinoApp.WriteLine and an Idle event that the
// host raises; a dimension-style table (one "Default" style) and the annotation-scaling flags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        /// <summary>Raised by the host when it has nothing else to do.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// <summary>Lets the host catch up: here, flushes the console.</summary>
        public static void Wait() => Console.Out.Flush();

        /// <summary>Runs a registered command by its English name.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var name = (script ?? "").Trim().TrimStart('_', '-', '!', ' ');
            var command = Commands.Command.Registry.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null) { if (echo) WriteLine("Unknown command: " + name); return false; }
            var result = command.Run(RhinoDoc.ActiveDoc, Commands.RunMode.Scripted);
            if (echo) WriteLine(name + ": " + result);
            return result == Commands.Result.Success;
        }
    }

    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        /// <summary>The factor that turns a length in one unit into the other.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

        static double Metres(UnitSystem u) =>
            u == UnitSystem.Millimeters ? 0.001 : u == UnitSystem.Centimeters ? 0.01 : u == UnitSystem.Inches ? 0.0254 : u == UnitSystem.Feet ? 0.3048 : 1.0;
    }

    public class RhinoDoc
    {
        private static RhinoDoc _active;

        public static RhinoDoc ActiveDoc { get => _active; set => _active = value; }

        public static RhinoDoc CreateHeadless(string file)
        {
            var doc = new RhinoDoc();
            if (_active == null) _active = doc;
            return doc;
        }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new LayerTable();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public DimStyleTable DimStyles { get; } = new DimStyleTable();
        public bool ModelSpaceAnnotationScalingEnabled { get; set; }
        public bool LayoutSpaceAnnotationScalingEnabled { get; set; }

        private RhinoDoc() { Objects = new ObjectTable(this); }
    }
}

namespace Rhino.DocObjects
{
    public class ObjectAttributes
    {
        internal readonly Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        public string Name { get; set; }
        public Guid ObjectId { get; internal set; }
        public int LayerIndex { get; set; }
        public int WireDensity { get; set; } = 1;
        public bool SetUserString(string key, string value) { UserStrings[key] = value; return true; }
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
    }

    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }

    /// <summary>A dimension style: its name, id and the text settings the plug-in sets.</summary>
    public class DimensionStyle
    {
        public string Name { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public bool IsReference { get; set; }
        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public DimensionStyle Duplicate() { var d = (DimensionStyle)MemberwiseClone(); d.Id = Guid.NewGuid(); d.Index = -1; return d; }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Geometry = geometry; Attributes = attributes ?? new ObjectAttributes();
            Attributes.ObjectId = Id;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _objects.Count;

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(_doc, geometry, attributes);
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DimStyleTable
    {
        private readonly List<DimensionStyle> _styles = new List<DimensionStyle> { new DimensionStyle { Name = "Default", Index = 0 } };

        public DimensionStyle Current => _styles[0];
        public int Count => _styles.Count;
        public DimensionStyle this[int index] => _styles[index];

        /// <summary>The style with this name (any case); null when there is none.</summary>
        public DimensionStyle Find(string name, bool ignoreDeleted) => _styles.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(DimensionStyle dimstyle, bool reference)
        {
            if (dimstyle == null || Find(dimstyle.Name, true) != null) return -1;
            dimstyle.Index = _styles.Count; dimstyle.IsReference = reference; _styles.Add(dimstyle);
            return dimstyle.Index;
        }

        /// <summary>Replaces the style with this id by the new settings; false when there is none.</summary>
        public bool Modify(DimensionStyle newSettings, Guid dimstyleId, bool quiet)
        {
            int i = _styles.FindIndex(d => d.Id == dimstyleId);
            if (i < 0) return false;
            newSettings.Index = i; _styles[i] = newSettings;
            return true;
        }
    }

    public class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default" } };

        public int CurrentLayerIndex { get; set; }

        /// <summary>The index of the layer with this full path (any case; the stand-in's layers have no parents), else notFoundReturnValue.</summary>
        public Layer FindIndex(int index)
        {
            if (index < 0 || index >= _layers.Count) return null;
            _layers[index].Index = index;
            return _layers[index];
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            int i = _layers.FindIndex(l => string.Equals(l.Name, layerPath, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? notFoundReturnValue : i;
        }

        /// <summary>The layer with this name (any case); null when there is none.</summary>
        public Layer FindName(string layerName) => _layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }
    public enum RunMode { Interactive, Scripted }

    /// <summary>A command; constructing it registers it, as Rhino does when it loads a plug-in.</summary>
    public abstract class Command
    {
        internal static readonly List<Command> Registry = new List<Command>();

        protected Command() { Registry.Add(this); }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.UI
{
    public static class DrawingUtilities
    {
        /// <summary>A blank bitmap of the asked size (the stand-in does not rasterise SVG).</summary>
        public static System.Drawing.Bitmap BitmapFromSvg(string svg, int width, int height) => new System.Drawing.Bitmap(width, height);
    }
}
