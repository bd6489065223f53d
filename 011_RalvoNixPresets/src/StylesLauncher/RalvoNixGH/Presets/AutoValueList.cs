using System;
using System.Collections.Generic;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

// Auto wire-up of dropdowns: the component makes a wired Value List feeding its input and
// keeps the items of every Value List wired there in sync with the given names. Identical
// content means zero object updates and zero solutions. Anything else wired to the input is
// left alone.
namespace RalvoNix.Presets
{
    internal sealed class AutoValueList
    {
        private readonly GH_Component _owner;
        private readonly int _inputIndex;
        private readonly string _listNickName;
        private bool _made;     // this instance owns a list it made (except-once and serialized).
        private bool _queued;   // a make-it-exist solution is already scheduled.

        public AutoValueList(GH_Component owner, int inputIndex, string listNickName)
        {
            _owner = owner;
            _inputIndex = inputIndex;
            _listNickName = listNickName;
        }

        // make the list if this instance never made one, then rebuild the items of every
        // Value List feeding this input. matched lists keep the user's item selection.
        public string Update(IList<string> names, string preferred)
        {
            try
            {
                if (names.Count > 0) Ensure(names, preferred);
                return Sync(names, preferred);
            }
            catch (Exception ex)
            {
                // never let the assist crash solving; report it on the component.
                return "Dropdown sync failed: " + ex.Message;
            }
        }

        // items are stored as quoted string literals; a plain name would be read as an
        // expression and not parse.
        private static string Expr(string name)
        {
            return "\"" + name.Replace("\"", "\\\"") + "\"";
        }

        private static void Fill(GH_ValueList vl, string[] items, string keep, string preferred)
        {
            vl.ListItems.Clear();
            foreach (string name in items)
                vl.ListItems.Add(new GH_ValueListItem(name, Expr(name)));
            vl.ListMode = GH_ValueListMode.DropDown;
            if (items.Length == 0) return;
            int pick = Array.IndexOf(items, keep);              // keep what they had,
            if (pick < 0) pick = Array.IndexOf(items, preferred); // else the saved preference.
            vl.SelectItem(Math.Max(0, pick));
        }

        private void Ensure(IList<string> names, string preferred)
        {
            IGH_Param pin = _owner.Params.Input[_inputIndex];
            if (_made || _queued || pin.SourceCount > 0) return;
            GH_Document doc = _owner.OnPingDocument();
            if (doc == null) return;
            _queued = true;
            string[] items = new List<string>(names).ToArray();
            Guid owner = _owner.InstanceGuid;
            doc.ScheduleSolution(5, d =>
            {
                _queued = false;
                if (d.FindObject(owner, true) == null || pin.SourceCount > 0) return; // deleted, or wired meanwhile.
                var vl = new GH_ValueList();
                vl.CreateAttributes();
                vl.NickName = _listNickName;
                Fill(vl, items, null, preferred);
                PointF g = pin.Attributes.InputGrip; // just left of the input grip.
                vl.Attributes.Pivot = new PointF(g.X - 220f, g.Y - 11f);
                vl.Attributes.ExpireLayout();
                d.AddObject(vl, false, int.MaxValue); // top z-order so the wire isn't under other parts.
                pin.AddSource(vl);
                _made = true;
                _owner.ExpireSolution(false);
            });
        }

        private string Sync(IList<string> names, string preferred)
        {
            IGH_Param pin = _owner.Params.Input[_inputIndex];
            int lists = 0, rebuild = 0;
            foreach (IGH_Param source in pin.Sources)
            {
                // fall back to the top-level object the source's attributes belong to.
                GH_ValueList vl = source as GH_ValueList
                    ?? (source?.Attributes?.GetTopLevel?.DocObject) as GH_ValueList;
                if (vl == null) continue; // panel, slider, anything they wired themselves.
                lists++;
                if (Matches(vl, names)) continue;
                string keep = vl.FirstSelectedItem?.Name;
                GH_ValueList captured = vl;
                Guid id = vl.InstanceGuid;
                GH_Document doc = vl.OnPingDocument();
                if (doc == null) continue;
                string[] items = new List<string>(names).ToArray();
                doc.ScheduleSolution(5, _ =>
                {
                    if (captured == null || captured.InstanceGuid != id) return;
                    Fill(captured, items, keep, preferred);
                    captured.ExpireSolution(false);
                });
                rebuild++;
            }
            if (lists == 0) return _queued ? "Making a Value List for " + pin.NickName + "."
                                           : "No Value List wired to " + pin.NickName + ".";
            if (rebuild == 0) return "Value List already matches (" + names.Count + " items).";
            return "Rebuilding " + rebuild + " Value List(s) with " + names.Count + " items.";
        }

        private static bool Matches(GH_ValueList vl, IList<string> names)
        {
            if (vl.ListItems.Count != names.Count) return false;
            for (int i = 0; i < names.Count; i++)
            {
                if (vl.ListItems[i].Name != names[i]) return false;
                if (vl.ListItems[i].Expression != Expr(names[i])) return false;
            }
            return true;
        }

        private string MadeKey => "AutoValueListMade_" + _inputIndex;

        public void Write(GH_IWriter writer) => writer.SetBoolean(MadeKey, _made);
        public void Read(GH_IReader reader) { if (reader.ItemExists(MadeKey)) _made = reader.GetBoolean(MadeKey); }
    }
}
