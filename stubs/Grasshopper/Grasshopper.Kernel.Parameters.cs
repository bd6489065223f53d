// Stand-in for Grasshopper's standard parameters: each a GH_Param over its goo type.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>
    /// Like every parameter class below, this one derives from GH_Param&lt;T&gt; directly, whereas
    /// Grasshopper's standard parameters derive from GH_PersistentParam&lt;T&gt;. As a result, a
    /// cast or an "is" test for GH_PersistentParam&lt;T&gt; fails on them in this stub but succeeds
    /// in Grasshopper.
    /// </summary>
    public class Param_String : GH_Param<GH_String>
    {
        public Param_String(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("3EDE854E-C753-40EB-84CB-B48008F14FD4");
    }

    public class Param_Number : GH_Param<GH_Number>
    {
        public Param_Number(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("3E8CA6BE-FDA8-4AAF-B5C0-3C54C8BB7312");
    }

    public class Param_Integer : GH_Param<GH_Integer>
    {
        public Param_Integer(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("2E3AB970-8545-46BB-836C-1C11E5610BCE");
    }

    public class Param_Boolean : GH_Param<GH_Boolean>
    {
        public Param_Boolean(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("CB95DB89-6165-43B6-9C41-5702BC5BF137");
    }

    public class Param_Colour : GH_Param<GH_Colour>
    {
        public Param_Colour(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("203A91C3-287A-43B6-A9C5-EBB96240A650");
    }

    public class Param_Point : GH_Param<GH_Point>
    {
        public Param_Point(string name, string nickname, string description) : base(name, nickname, description, "Params", "Geometry", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("FBAC3E32-F100-4292-8692-77240A42FD1A");
    }

    public class Param_Plane : GH_Param<GH_Plane>
    {
        public Param_Plane(string name, string nickname, string description) : base(name, nickname, description, "Params", "Geometry", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("4F8984C4-7C7A-4D69-B0A2-183CBB330D20");
    }

    public class Param_Brep : GH_Param<GH_Brep>
    {
        public Param_Brep(string name, string nickname, string description) : base(name, nickname, description, "Params", "Geometry", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("919E146F-30AE-4AAE-BE34-4D72F555E7DA");
    }

    public class Param_Curve : GH_Param<GH_Curve>
    {
        public Param_Curve(string name, string nickname, string description) : base(name, nickname, description, "Params", "Geometry", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("D5967B9F-E8EE-436B-A8AD-29FDCECF32D5");
    }

    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public Param_GenericObject(string name, string nickname, string description) : base(name, nickname, description, "Params", "Primitive", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("8EC86459-BF01-4409-BAEE-174D0D2B13D0");
        public override string TypeName => "Generic Data";
    }

    /// <summary>Any geometry, as the goo of its kind.</summary>
    public class Param_Geometry : GH_Param<IGH_GeometricGoo>
    {
        public Param_Geometry(string name, string nickname, string description) : base(name, nickname, description, "Params", "Geometry", GH_ParamAccess.item) { }
        public override System.Guid ComponentGuid => new System.Guid("AC2BC2CB-70FB-4DD5-9C78-7E1EA97FE278");
    }
}
