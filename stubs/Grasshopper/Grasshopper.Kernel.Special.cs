// Stand-in for Grasshopper's special input objects (value list, slider, panel, toggle, dial knob): each outputs its own
// state; a slider's bar shows its value.
// A value list gives its selected items; a group frame holds its nickname and the ids of the objects in it.
// The slider keeps one bar (value, minimum, maximum: nothing clamps here); a panel's text can be set; the
// multidimensional slider, colour swatch and colour picker hold a point or a colour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The expression's value: quoted text stays text, a number is a number.</summary>
        public IGH_Goo Value
        {
            get
            {
                string e = (Expression ?? "").Trim();
                // Only literals are read here: a quoted string, a number in invariant format, or
                // true/false. An expression such as 2+3 comes out as the text "2+3", where
                // Grasshopper evaluates it.
                if (e.Length >= 2 && e.StartsWith("\"") && e.EndsWith("\"")) return new GH_String(e.Substring(1, e.Length - 2));
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return new GH_Number(d);
                if (bool.TryParse(e, out bool b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
    }

    public abstract class GH_SpecialObject : GH_Param<IGH_Goo>
    {
        protected GH_SpecialObject(string name, string nickname) : base(name, nickname, name, "Params", "Input", GH_ParamAccess.list) { }

        protected abstract IEnumerable<IGH_Goo> Values();

        /// <summary>
        /// Wires into the object are ignored, and the output is always one branch {0} built from
        /// the object's own state, whereas Grasshopper's panel, for one, shows and passes on the
        /// data wired into it.
        /// </summary>
        public override void CollectData()
        {
            VolatileData.Clear();
            VolatileData.AppendRange(Values(), new GH_Path(0));
        }
    }

    public class GH_ValueList : GH_SpecialObject
    {
        public GH_ValueList() : base("Value List", "List") { }

        public override Guid ComponentGuid => new Guid("00027467-0D24-4FA7-B178-8DC0AC5F42EC");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

        public void SelectItem(int index)
        {
            for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
        }

        protected override IEnumerable<IGH_Goo> Values() => ListItems.Where(i => i.Selected).Select(i => i.Value);
    }

    public class GH_NumberSlider : GH_SpecialObject
    {
        public GH_NumberSlider() : base("Number Slider", "Slider") { }

        public override Guid ComponentGuid => new Guid("57DA07BD-ECAB-415D-9D86-AF36D7073ABC");
        public decimal CurrentValue => Slider.Value;

        public bool SetSliderValue(decimal value)
        {
            Slider.Value = value;
            return true;
        }

        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Number((double)CurrentValue); }

        /// <summary>The slider bar; its value is the slider's current value.</summary>
        public Grasshopper.GUI.Base.GH_SliderBase Slider { get; } = new Grasshopper.GUI.Base.GH_SliderBase();
    }

    public class GH_Panel : GH_SpecialObject
    {
        public GH_Panel() : base("Panel", "Panel") { }

        public override Guid ComponentGuid => new Guid("59E0B89A-E487-49F8-BAB8-B5BAB16BE14C");
        public string UserText { get; set; } = "";

        public void SetUserText(string text) => UserText = text ?? "";

        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_String(UserText); }
    }

    public class GH_BooleanToggle : GH_SpecialObject
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle") { }

        public override Guid ComponentGuid => new Guid("2E78987B-9DFB-42A2-8B76-3923AC8BD91A");
        public bool Value { get; set; }

        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Boolean(Value); }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_DialKnob : GH_SpecialObject
    {
        public GH_DialKnob() : base("Dial Knob", "Knob") { }
        public override Guid ComponentGuid => new Guid("BC984576-7AA6-491F-A91D-E444C33675A7");
        public decimal Value { get; set; }
        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Number((double)Value); }
    }

    public class GH_MultiDimensionalSlider : GH_SpecialObject
    {
        public GH_MultiDimensionalSlider() : base("MD Slider", "MD") { }
        public override Guid ComponentGuid => new Guid("7B9CEA14-2F3E-4A04-B1F8-1C8E6FE8E4C7");
        public Rhino.Geometry.Point3d Value { get; set; }
        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Point(Value); }
    }

    public class GH_ColourSwatch : GH_SpecialObject
    {
        public GH_ColourSwatch() : base("Colour Swatch", "Swatch") { }
        public override Guid ComponentGuid => new Guid("9C53BAC0-BA66-40BD-8154-CE9829B9DB1A");
        public System.Drawing.Color SwatchColour { get; set; } = System.Drawing.Color.White;
        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Colour(SwatchColour); }
    }

    public class GH_ColourPickerObject : GH_SpecialObject
    {
        public GH_ColourPickerObject() : base("Colour Picker", "Colour") { }
        public override Guid ComponentGuid => new Guid("339C0EE1-CF11-444F-8E10-65C9150EA755");
        public System.Drawing.Color Colour { get; set; } = System.Drawing.Color.White;
        /// <summary>Asks the canvas to record an autosave: there is no autosave file here.</summary>
        public void TriggerAutoSave() { }
        protected override IEnumerable<IGH_Goo> Values() { yield return new GH_Colour(Colour); }
    }
}

namespace Grasshopper.GUI.Base
{
    public class GH_SliderBase
    {
        public decimal Value { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
    }
}

namespace Grasshopper.Kernel.Special
{
    /// <summary>A group frame: a nickname and the ids of the objects inside it.</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }
        public override Guid ComponentGuid => new Guid("C552A431-AF5B-46A9-A8A4-CF3F7C3E3E58");
        /// <summary>
        /// Leaves Attributes null (the Attributes getter calls this again and still gets null),
        /// whereas Grasshopper gives a group its own attributes.
        /// </summary>
        public override void CreateAttributes() { }
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
    }
}
