// Stand-in for Grasshopper's goo types: wrappers around values with Grasshopper's casts as far as RalvoNix relies on them;
// point, curve and Brep goo are geometric goo (a reference id, empty unless set).
using System;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => typeof(T).Name;
        public virtual object ScriptVariable() => m_value;

        public virtual bool CastFrom(object source)
        {
            if (!GH_Convert.TryConvert(source, typeof(T), out var v)) return false;
            m_value = (T)v;
            return true;
        }

        public virtual bool CastTo<Q>(out Q target)
        {
            target = default(Q);
            if (!GH_Convert.TryConvert(m_value, typeof(Q), out var v)) return false;
            target = (Q)v;
            return true;
        }

        public override string ToString() => m_value == null ? "<null>" : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    /// <summary>Goo holding geometry; ReferenceID names the document object it came from (empty when none).</summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        Guid ReferenceID { get; set; }
    }

    public class GH_Guid : GH_Goo<Guid>
    {
        public GH_Guid() { }
        public GH_Guid(Guid value) : base(value) { }
        public override string TypeName => "Guid";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override string ToString() => m_value ? "True" : "False";
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string TypeName => "Colour";
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B}";
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName => "Point";
        public override string ToString() => "{" + m_value.ToString() + "}";
        public Guid ReferenceID { get; set; }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { }
        public GH_Plane(Plane value) : base(value) { }
        public override string TypeName => "Plane";
    }

    public class GH_Brep : GH_Goo<Brep>, IGH_GeometricGoo
    {
        public GH_Brep() { }
        public GH_Brep(Brep value) : base(value) { }
        public override string TypeName => "Brep";
        public override string ToString() => m_value == null ? "Null Brep" : (m_value.IsSolid ? "Closed Brep" : "Open Brep");
        public Guid ReferenceID { get; set; }
    }

    /// <summary>A surface as Grasshopper carries it: a one-face Brep.</summary>
    public class GH_Surface : GH_Goo<Brep>
    {
        /// <summary>
        /// This is not geometric goo in this stub, so a surface carries no ReferenceID and is not
        /// an IGH_GeometricGoo, unlike Grasshopper's surface goo.
        /// </summary>
        public GH_Surface() { }
        public GH_Surface(Brep value) : base(value) { }
        public override string TypeName => "Surface";
        public override string ToString() => m_value == null ? "Null Surface" : "Trimmed Surface";
    }

    public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
        public override string TypeName => "Curve";
        public override string ToString() => m_value == null ? "Null Curve" : m_value.GetType().Name;
        public Guid ReferenceID { get; set; }
    }

    /// <summary>Any other value, as the generic parameter carries it.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => "Generic Data";
        public override bool CastFrom(object source)
        {
            m_value = source is IGH_Goo goo ? goo.ScriptVariable() : source;
            return true;
        }
    }
}

namespace Grasshopper.Kernel
{
    using Grasshopper.Kernel.Types;

    public enum GH_Conversion { Primary, Secondary, Both }

    /// <summary>The conversions between plain values and goo that the solution applies when data crosses a wire.</summary>
    public static class GH_Convert
    {
        /// <summary>A curve, or goo or a model object holding one.</summary>
        public static bool ToCurve(object data, ref Curve curve, GH_Conversion conversion_level)
        {
            // conversion_level is ignored: whatever TryConvert can turn into a Curve is accepted
            // at every level, whereas Grasshopper's ToCurve lets the level decide which secondary
            // conversions apply.
            if (!TryConvert(data, typeof(Curve), out var c)) return false;
            curve = (Curve)c;
            return true;
        }

        public static bool TryConvert(object source, Type target, out object result)
        {
            result = null;
            if (source is IGH_Goo goo)
            {
                if (target.IsInstanceOfType(goo)) { result = goo; return true; }
                source = goo.ScriptVariable();
            }
            if (source == null) return false;
            if (target.IsInstanceOfType(source)) { result = source; return true; }
            if (source is GeometryBase geometry && target == typeof(Brep) && geometry is Brep) { result = geometry; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(target) && !target.IsAbstract && !target.IsInterface && target.GetConstructor(Type.EmptyTypes) != null)
            {
                var wrapped = (IGH_Goo)Activator.CreateInstance(target);
                if (!wrapped.CastFrom(source)) return false;
                result = wrapped;
                return true;
            }
            var ci = CultureInfo.InvariantCulture;
            try
            {
                if (target == typeof(string)) { result = Convert.ToString(source, ci); return true; }
                if (target == typeof(double) || target == typeof(int) || target == typeof(bool))
                {
                    if (source is string s)
                    {
                        s = s.Trim().Trim('"');
                        if (target == typeof(bool))
                        {
                            if (bool.TryParse(s, out var b)) { result = b; return true; }
                            if (!double.TryParse(s, NumberStyles.Float, ci, out var bn)) return false;
                            result = bn != 0;
                            return true;
                        }
                        if (!double.TryParse(s, NumberStyles.Float, ci, out var d)) return false;
                        source = d;
                    }
                    if (!(source is IConvertible)) return false;
                    if (target == typeof(int)) { result = (int)Math.Round(Convert.ToDouble(source, ci)); return true; }
                    result = Convert.ChangeType(source, target, ci);
                    return true;
                }
                if (target == typeof(Color) && source is int argb) { result = Color.FromArgb(argb); return true; }
                if (target == typeof(Point3d) && source is Rhino.Geometry.Point point) { result = point.Location; return true; }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            return false;
        }

        /// <summary>Wraps a plain value in the goo Grasshopper would pick for it.</summary>
        public static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case double d: return new GH_Number(d);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Color c: return new GH_Colour(c);
                case Point3d p: return new GH_Point(p);
                case Rhino.Geometry.Point pt: return new GH_Point(pt.Location);
                case Plane pl: return new GH_Plane(pl);
                case Brep br: return new GH_Brep(br);
                case Curve cv: return new GH_Curve(cv);
                // Any other type, such as a vector, line, mesh or non-Brep surface, ends up as
                // generic data here, whereas Grasshopper's ToGoo gives such values their own goo
                // types.
                default: return new GH_ObjectWrapper(value);
            }
        }
    }
}
