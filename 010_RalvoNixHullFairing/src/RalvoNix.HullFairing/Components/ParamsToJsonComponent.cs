/*
 * Builds one flat JSON object from whatever is wired into the single input, walking the wired
 * sources themselves rather than the merged input data. For each source, ResolveOwner finds the
 * top-level object, ResolveKey picks a name from it, and JsonKey.Clean turns that name into a key
 * plus a unit. TryEncodeSource reads the value straight from known UI controls and otherwise falls
 * back to the source's data through TryEncodeVolatileData and TryEncodeGoo. UniqueKey renames
 * clashing keys before they go into a case-insensitive dictionary, which is serialised and then
 * parsed back as a check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using RalvoNix.Common.Json;
using RalvoNix.Gh;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Packs directly-wired UI primitives (sliders, toggles, panels, value lists) into a
    /// flat JSON object keyed by each source's NickName. Wire sources straight into
    /// <c>In</c> — do not use Merge or Relay, which hide the originals from introspection.
    /// </summary>
    public class ParamsToJsonComponent : GH_Component
    {
        /// <summary>
        /// Compared case-insensitively with the cleaned key; a match only adds a warning and a
        /// remark, and the source is still packed under that key.
        /// </summary>
        static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Number Slider",
            "Slider",
            "Toggle",
            "Boolean Toggle",
            "Panel",
            "Value List",
            "Swatch",
            "Colour Swatch",
            "Knob",
            "Dial Knob",
        };

        public ParamsToJsonComponent()
            : base(
                "Params to JSON",
                "JsonPack",
                "Pack directly-wired sliders, toggles, panels and value lists into a JSON object keyed by NickName.",
                "RalvoNix",
                "Admin")
        { }

        public override Guid ComponentGuid =>
            new Guid("B4E8C2D1-6F3A-4E91-8C7D-2A5B9E1F4D60");

        protected override Bitmap Icon => RalvoNixGhIcon.For("JsonPack");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "In",
                "In",
                "Wire many UI primitives (sliders, toggles, panels, value lists) directly into this pin. Do not use Merge or Relay — keys come from each source NickName.",
                GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Json", "Json", "Flat JSON object keyed by connected primitive NickName.", GH_ParamAccess.item);
            pManager.AddTextParameter("Keys", "Keys", "Keys emitted, in source connection order.", GH_ParamAccess.list);
            pManager.AddTextParameter("Msg", "Msg", "Skipped geometry, duplicate keys, generic/unset names.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var messages = new List<string>();
            var keys = new List<string>();
            // Both dictionaries ignore case, so "Beam" and "beam" count as the same key and the
            // later one is renamed. unitByKey holds an entry for every key in pairs, because both
            // are written together.
            var pairs = new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
            var unitByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            IGH_Param input = Params.Input[0];
            // With nothing wired, the output is the empty object "{}" plus a message.
            if (input?.Sources == null || input.Sources.Count == 0)
            {
                messages.Add("No sources wired to In.");
                DA.SetData(0, "{}");
                DA.SetDataList(1, keys);
                DA.SetDataList(2, messages);
                return;
            }

            // Sources are walked in connection order, which becomes the order of the Keys output.
            foreach (IGH_Param source in input.Sources)
            {
                if (source == null) continue;
                IGH_DocumentObject owner = ResolveOwner(source);
                string rawKey = ResolveKey(owner, source);
                // Clean runs on the raw name, so the emptiness and generic-name checks below see
                // the cleaned key; the unit it returns is read only when telling clashing keys
                // apart.
                string key = JsonKey.Clean(rawKey, out string unit);
                if (string.IsNullOrWhiteSpace(key))
                {
                    messages.Add("Skipped source with empty NickName/Name.");
                    continue;
                }
                if (GenericNames.Contains(key))
                {
                    messages.Add($"Warning: generic key \"{key}\" — rename the slider/toggle for a meaningful JSON key.");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Generic NickName \"{key}\" — rename the UI control.");
                }

                // A source that cannot be encoded is skipped before UniqueKey, so it neither
                // claims a key nor pushes a later duplicate to a number.
                bool ok = TryEncodeSource(source, owner, out HullJsonValue value, out string skipReason);
                if (!ok)
                {
                    if (!string.IsNullOrEmpty(skipReason)) messages.Add(skipReason);
                    continue;
                }

                key = UniqueKey(key, unit, rawKey, pairs, unitByKey, messages);
                pairs[key] = value;
                unitByKey[key] = unit;
                keys.Add(key);
            }

            string json = HullJsonSimple.SerializeObject(pairs, true);
            // The serialised text is parsed back as a check; a failure is reported as an Error,
            // but the JSON is still output.
            if (!HullJsonSimple.TryParseObject(json, out _, out string parseErr))
            {
                messages.Add($"Emit round-trip parse failed: {parseErr}");
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, parseErr);
            }
            DA.SetData(0, json);
            DA.SetDataList(1, keys);
            DA.SetDataList(2, messages);
        }

        static string UniqueKey(
            string key,
            string unit,
            string rawKey,
            Dictionary<string, HullJsonValue> pairs,
            Dictionary<string, string> unitByKey,
            List<string> messages)
        {
            // A key that is not taken yet is returned unchanged.
            if (!pairs.ContainsKey(key)) return key;

            string alt = key;
            // When the units differ, the unit is tried first as a suffix: "Beam" held with unit m
            // and a new "Beam" with unit ft gives "Beam (ft)". Equal units, or no unit on the new
            // source, go straight to numbering.
            if (!string.IsNullOrEmpty(unit) && !string.Equals(unitByKey[key], unit, StringComparison.OrdinalIgnoreCase))
                alt = key + " (" + unit + ")";

            // Numbering starts at 2 and builds on the bare key, dropping any unit suffix: if "Beam
            // (ft)" is also taken, the result is "Beam 2", then "Beam 3".
            int n = 2;
            while (pairs.ContainsKey(alt))
            {
                alt = key + " " + n.ToString(CultureInfo.InvariantCulture);
                n++;
            }

            messages.Add(
                $"Duplicate key \"{key}\" from \"{rawKey}\": emitted as \"{alt}\". " +
                "Rename the slider to choose the key.");

            return alt;
        }

        static IGH_DocumentObject ResolveOwner(IGH_Param source)
        {
            try
            {
                // For a parameter inside a component the top-level object is that component, while
                // a free-standing control such as a slider is its own top level. A null or an
                // exception falls back to the source itself.
                IGH_DocumentObject owner = source.Attributes?.GetTopLevel?.DocObject;
                if (owner != null) return owner;
            }
            catch { }

            return source;
        }

        static string ResolveKey(IGH_DocumentObject owner, IGH_Param source)
        {
            // Names are tried in this order: owner NickName, owner Name, source NickName, source
            // Name. Each is trimmed, and if all are blank the result is "", which SolveInstance
            // skips.
            string key = owner?.NickName;
            if (!string.IsNullOrWhiteSpace(key)) return key.Trim();

            key = owner?.Name;
            if (!string.IsNullOrWhiteSpace(key)) return key.Trim();

            key = source?.NickName;
            if (!string.IsNullOrWhiteSpace(key)) return key.Trim();

            return source?.Name?.Trim() ?? "";
        }

        static bool TryEncodeSource(
            IGH_Param source,
            IGH_DocumentObject owner,
            out HullJsonValue value,
            out string skipReason)
        {
            value = null;
            skipReason = null;

            // Known controls are read from their own state, not from the data they output.
            if (owner is GH_NumberSlider slider)
            {
                decimal v = slider.Slider.Value;
                if (decimal.Truncate(v) == v)
                {
                    value = HullJsonValue.FromNumber((double)v);
                }
                else
                {
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    value = HullJsonValue.FromNumber(d);
                }

                return true;
            }

            if (owner is GH_BooleanToggle toggle)
            {
                value = HullJsonValue.FromBoolean(toggle.Value);
                return true;
            }

            if (owner is GH_Panel panel)
            {
                // A panel always gives a string, even when its text is a number: "5" stays the
                // string "5".
                value = HullJsonValue.FromString(panel.UserText ?? "");
                return true;
            }

            if (owner is GH_ValueList valueList)
            {
                // Only the first selected item counts; with none selected, the source is skipped
                // with a message.
                GH_ValueListItem item = valueList.FirstSelectedItem;
                if (item == null)
                {
                    skipReason = $"Value List \"{owner.NickName}\": nothing selected.";
                    return false;
                }

                // Expression is used when present, else Name; the text is trimmed and stripped of
                // surrounding double quotes.
                string text = (item.Expression ?? item.Name ?? "").Trim().Trim('\"');
                // A number is tried first, then true or false ignoring case, else a string: "2.5"
                // gives 2.5, "True" gives true, and Carbon in double quotes gives the string
                // Carbon.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    value = HullJsonValue.FromNumber(d);
                else if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                    value = HullJsonValue.FromBoolean(true);
                else if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                    value = HullJsonValue.FromBoolean(false);
                else
                    value = HullJsonValue.FromString(text);

                return true;
            }

            if (owner is GH_DialKnob knob)
            {
                double d = Convert.ToDouble(knob.Value, CultureInfo.InvariantCulture);
                value = HullJsonValue.FromNumber(d);
                return true;
            }

            // Any other source, such as a component's output parameter, is encoded from its
            // current data.
            return TryEncodeVolatileData(source, owner, out value, out skipReason);
        }

        static bool TryEncodeVolatileData(
            IGH_Param source,
            IGH_DocumentObject owner,
            out HullJsonValue value,
            out string skipReason)
        {
            value = null;
            skipReason = null;

            // This raw, uncleaned name is used only in the messages below.
            string key = ResolveKey(owner, source);
            var values = new List<HullJsonValue>();

            // The first geometry or unsupported item ends the loop and skips the whole source,
            // even if earlier items were encoded.
            foreach (object o in source.VolatileData.AllData(true))
            {
                if (!(o is IGH_Goo goo)) continue;
                if (TryEncodeGoo(goo, out HullJsonValue one, out bool geom))
                {
                    if (one != null) values.Add(one);
                    continue;
                }

                if (geom)
                {
                    skipReason = $"Skipped geometry for \"{key}\" — geometry is not serialised to JSON.";
                    return false;
                }

                skipReason = $"Skipped unsupported type for \"{key}\": {goo.GetType().Name}.";
                return false;
            }

            // A source with no non-null items gets no key.
            if (values.Count == 0)
            {
                skipReason = $"No data from \"{key}\".";
                return false;
            }

            // One value is emitted as a scalar and several as an array in data order, so a list of
            // 1, 2 and 3 becomes an array of those three numbers.
            if (values.Count == 1)
            {
                value = values[0];
                return true;
            }

            value = new HullJsonValue
            {
                ValueKind = HullJsonValue.Kind.Array,
                Array = values
            };
            return true;
        }

        static bool TryEncodeGoo(IGH_Goo goo, out HullJsonValue value, out bool isGeometry)
        {
            value = null;
            isGeometry = false;

            // Only numbers, integers, booleans and strings are encodable, and they are checked in
            // that order.
            if (goo is GH_Number gn)
            {
                value = HullJsonValue.FromNumber(gn.Value);
                return true;
            }

            if (goo is GH_Integer gi)
            {
                value = HullJsonValue.FromNumber(gi.Value);
                return true;
            }

            if (goo is GH_Boolean gb)
            {
                value = HullJsonValue.FromBoolean(gb.Value);
                return true;
            }

            if (goo is GH_String gs)
            {
                value = HullJsonValue.FromString(gs.Value ?? "");
                return true;
            }

            // Geometry sets isGeometry, which the caller turns into a geometry-specific skip
            // message; any other type returns false with the flag left unset.
            if (goo is IGH_GeometricGoo)
            {
                isGeometry = true;
                return false;
            }

            return false;
        }
    }
}
