using System;
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Optional single-string JSON merge into <see cref="PlaningHullParams"/> / <see cref="DisplacementHullParams"/>.
    /// Call at the start of <c>SolveInstance</c> before reading typed inputs. Wired pins win (skip JSON assign), except header pins whose current value is unset.
    /// </summary>
    public static class HullParamJsonOverlay
    {
        public const int PlaningJsonPinIndex = 19;
        public const int DisplacementJsonPinIndex = 20;

        public static readonly int[] PlaningJsonOptionalPinIndices = { 3, 4, 5, 6 };
        public static readonly int[] DisplacementJsonOptionalPinIndices = { 3, 4, 5, 6 };

        public static void MarkOptionalPins(GH_Component component, int[] pinIndices)
        {
            if (component?.Params?.Input == null || pinIndices == null)
            {
                return;
            }
            foreach (var i in pinIndices)
            {
                if (i >= 0 && i < component.Params.Input.Count)
                {
                    component.Params.Input[i].Optional = true;
                }
            }
        }

        public static void ApplyPlaning(IGH_Component component, string jsonText, PlaningHullParams p, ICollection<string> messages)
        {
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                ApplyPlaning(component, (IList<string>)null, p, messages);
                return;
            }
            ApplyPlaning(component, new List<string> { jsonText }, p, messages);
        }

        public static void ApplyPlaning(IGH_Component component, IList<string> jsonItems, PlaningHullParams p, ICollection<string> messages)
        {
            if (component == null || p == null) { return; }
            if (!TryMergeJsonInputs(jsonItems, messages, out var byKey))
            {
                return;
            }

            double? beamLengthRatio = null;

            foreach (var kv in byKey)
            {
                var canon = HullParamAliases.ResolveCanonical(kv.Key);
                if (string.IsNullOrEmpty(canon))
                {
                    messages?.Add("JSON: ignored unknown key \"" + kv.Key + "\".");
                    continue;
                }
                if (canon == "__BeamLengthRatio__")
                {
                    if (kv.Value.TryGetDouble(out var r, messages, kv.Key))
                    {
                        beamLengthRatio = r;
                    }
                    continue;
                }
                if (!HullParamAliases.AppliesToPlaning(canon))
                {
                    if (canon == "HardBilge" || canon == "StemHeightF")
                    {
                        messages?.Add($"JSON: \"{kv.Key}\" ({canon}) applies to HullDisp only — ignored on HullFair1.");
                    }
                    continue;
                }
                TryApplyPlaningPin(component, canon, kv.Value, kv.Key, p, messages);
            }

            ApplyBoaFromBeamLengthRatio(component, 4, p.LOA, p.BOA, beamLengthRatio, ref p.BOA, messages);
        }

        public static void ApplyDisplacement(IGH_Component component, string jsonText, DisplacementHullParams p, ICollection<string> messages)
        {
            if (string.IsNullOrWhiteSpace(jsonText))
            {
                ApplyDisplacement(component, (IList<string>)null, p, messages);
                return;
            }
            ApplyDisplacement(component, new List<string> { jsonText }, p, messages);
        }

        public static void ApplyDisplacement(IGH_Component component, IList<string> jsonItems, DisplacementHullParams p, ICollection<string> messages)
        {
            if (component == null || p == null) { return; }
            if (!TryMergeJsonInputs(jsonItems, messages, out var byKey))
            {
                return;
            }

            double? beamLengthRatio = null;

            foreach (var kv in byKey)
            {
                var canon = HullParamAliases.ResolveCanonical(kv.Key);
                if (string.IsNullOrEmpty(canon))
                {
                    messages?.Add("JSON: ignored unknown key \"" + kv.Key + "\".");
                    continue;
                }
                if (canon == "__BeamLengthRatio__")
                {
                    if (kv.Value.TryGetDouble(out var r, messages, kv.Key))
                    {
                        beamLengthRatio = r;
                    }
                    continue;
                }
                if (!HullParamAliases.AppliesToDisplacement(canon))
                {
                    if (canon == "ChineStraightF")
                    {
                        messages?.Add($"JSON: \"{kv.Key}\" ({canon}) applies to HullFair1 only — ignored on HullDisp.");
                    }
                    continue;
                }
                TryApplyDisplacementPin(component, canon, kv.Value, kv.Key, p, messages);
            }

            ApplyBoaFromBeamLengthRatio(component, 4, p.LOA, p.BOA, beamLengthRatio, ref p.BOA, messages);
        }

        public static bool TryMergeJsonInputs(IList<string> jsonItems, ICollection<string> messages, out Dictionary<string, HullJsonValue> byKey)
        {
            byKey = new Dictionary<string, HullJsonValue>(StringComparer.OrdinalIgnoreCase);
            if (jsonItems == null || jsonItems.Count == 0)
            {
                return false;
            }
            var nonEmpty = 0;
            string parseError = null;
            foreach (var item in jsonItems)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }
                nonEmpty++;
                if (HullJsonSimple.TryParseObjectMerged(item, out var dict, out var title))
                {
                    foreach (var kv in dict)
                    {
                        byKey[kv.Key] = kv.Value;
                    }
                    continue;
                }
                if (!string.IsNullOrEmpty(title))
                {
                    parseError = title;
                }
            }
            if (byKey.Count > 0)
            {
                messages?.Add($"JSON: merged {nonEmpty} input string(s) → {byKey.Count} key(s).");
                return true;
            }
            if (!string.IsNullOrEmpty(parseError))
            {
                messages?.Add(parseError);
                return false;
            }
            if (nonEmpty == 0)
            {
                return false;
            }
            messages?.Add("JSON: no key/value pairs found.");
            return false;
        }

        private static void ApplyBoaFromBeamLengthRatio(
            IGH_Component comp,
            int boaPinIndex,
            double loa,
            double currentBoa,
            double? beamLengthRatio,
            ref double boa,
            ICollection<string> messages)
        {
            if (!JsonFillsNumericPin(comp, boaPinIndex, currentBoa))
            {
                return;
            }
            if (!beamLengthRatio.HasValue || loa <= 0.0)
            {
                return;
            }
            boa = loa * beamLengthRatio.Value;
            messages?.Add($"JSON: BOA = LOA × B/L ratio = {loa:G} × {beamLengthRatio.Value:G} → {boa:G} (m).");
        }

        /// <summary>True when a wire drives this pin — JSON must not override the canvas.</summary>
        private static bool PinWired(IGH_Component comp, int index)
        {
            return comp?.Params?.Input is { } inputs
                && index >= 0
                && index < inputs.Count
                && inputs[index].SourceCount > 0;
        }

        /// <summary>
        /// Fill numeric pin from JSON when nothing is wired, or when the current value is unset (≤ 0).
        /// </summary>
        private static bool JsonFillsNumericPin(IGH_Component comp, int pinIndex, double currentValue)
        {
            return !PinWired(comp, pinIndex) || currentValue <= 0.0;
        }

        private static bool JsonFillsTextPin(IGH_Component comp, int pinIndex, string currentValue)
        {
            return !PinWired(comp, pinIndex) || string.IsNullOrWhiteSpace(currentValue);
        }

        /// <summary>Writes a value that parsed; a JSON value that fails to parse never reaches it, so the pin keeps its own.</summary>
        private static bool Set<T>(T value, out T field)
        {
            field = value;
            return true;
        }

        private static bool TryApplyPlaningPin(IGH_Component comp, string canonical, HullJsonValue raw, string keyLabel, PlaningHullParams p, ICollection<string> messages)
        {
            double d; int n; string s;
            switch (canonical)
            {
                case "HullType":
                    if (!JsonFillsNumericPin(comp, 2, p.HullType)) { return false; }
                    return raw.TryGetInt(out n, messages, keyLabel) && Set(n, out p.HullType);
                case "LOA":
                    if (!JsonFillsNumericPin(comp, 3, p.LOA)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.LOA);
                case "BOA":
                    if (!JsonFillsNumericPin(comp, 4, p.BOA)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BOA);
                case "Depth":
                    if (!JsonFillsNumericPin(comp, 5, p.Depth)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.Depth);
                case "ProjectName":
                    if (!JsonFillsTextPin(comp, 6, p.ProjectName)) { return false; }
                    return raw.TryGetString(out s, messages, keyLabel) && Set(s, out p.ProjectName);
                case "ChineHeightF":
                    if (PinWired(comp, 7)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineHeightF);
                case "DeckCamber":
                    if (PinWired(comp, 8)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.DeckCamber);
                case "ChineWidth":
                    if (PinWired(comp, 10)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineWidth);
                case "ChineAngle":
                    if (PinWired(comp, 11)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineAngle);
                case "StemBlendF":
                    if (PinWired(comp, 12)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.StemBlendF);
                case "ChineStraightF":
                    if (PinWired(comp, 13)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineStraightF);
                case "BowHeight":
                    if (PinWired(comp, 14)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BowHeight);
                case "BowFlareF":
                    if (PinWired(comp, 15)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BowFlareF);
                case "SternHeight":
                    if (PinWired(comp, 16)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.SternHeight);
                case "SternFlareF":
                    if (PinWired(comp, 17)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.SternFlareF);
                case "TopLoft":
                    if (PinWired(comp, 18)) { return false; }
                    return raw.TryGetInt(out n, messages, keyLabel) && Set(n, out p.TopLoft);
                case "TransomCamber":
                    if (PinWired(comp, 9)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.TransomCamber);
                case "HardForefoot":
                    if (PinWired(comp, 21)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.HardForefoot);
                case "ForefootOffsetF":
                    if (PinWired(comp, 22)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ForefootOffsetF);
                default:
                    return false;
            }
        }

        private static bool TryApplyDisplacementPin(IGH_Component comp, string canonical, HullJsonValue raw, string keyLabel, DisplacementHullParams p, ICollection<string> messages)
        {
            double d; int n; bool b; string s;
            switch (canonical)
            {
                case "HullType":
                    if (!JsonFillsNumericPin(comp, 2, p.HullType)) { return false; }
                    return raw.TryGetInt(out n, messages, keyLabel) && Set(n, out p.HullType);
                case "LOA":
                    if (!JsonFillsNumericPin(comp, 3, p.LOA)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.LOA);
                case "BOA":
                    if (!JsonFillsNumericPin(comp, 4, p.BOA)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BOA);
                case "Depth":
                    if (!JsonFillsNumericPin(comp, 5, p.Depth)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.Depth);
                case "ProjectName":
                    if (!JsonFillsTextPin(comp, 6, p.ProjectName)) { return false; }
                    return raw.TryGetString(out s, messages, keyLabel) && Set(s, out p.ProjectName);
                case "StemHeightF":
                    if (PinWired(comp, 7)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.StemHeightF);
                case "ChineHeightF":
                    if (PinWired(comp, 8)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineHeightF);
                case "DeckCamber":
                    if (PinWired(comp, 9)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.DeckCamber);
                case "ChineWidth":
                    if (PinWired(comp, 11)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineWidth);
                case "ChineAngle":
                    if (PinWired(comp, 12)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ChineAngle);
                case "HardBilge":
                    if (PinWired(comp, 13)) { return false; }
                    return raw.TryGetBool(out b, messages, keyLabel) && Set(b, out p.HardBilge);
                case "StemBlendF":
                    if (PinWired(comp, 14)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.StemBlendF);
                case "BowHeight":
                    if (PinWired(comp, 15)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BowHeight);
                case "BowFlareF":
                    if (PinWired(comp, 16)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.BowFlareF);
                case "SternHeight":
                    if (PinWired(comp, 17)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.SternHeight);
                case "SternFlareF":
                    if (PinWired(comp, 18)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.SternFlareF);
                case "TopLoft":
                    if (PinWired(comp, PlaningJsonPinIndex)) { return false; }
                    return raw.TryGetInt(out n, messages, keyLabel) && Set(n, out p.TopLoft);
                case "TransomCamber":
                    if (PinWired(comp, 10)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.TransomCamber);
                case "HardForefoot":
                    if (PinWired(comp, 22)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.HardForefoot);
                case "ForefootOffsetF":
                    if (PinWired(comp, 23)) { return false; }
                    return raw.TryGetDouble(out d, messages, keyLabel) && Set(d, out p.ForefootOffsetF);
                case "TbDistCm":
                    if (raw.TryGetDouble(out var tb, messages, keyLabel)) { p.TbDistCm = tb; return true; }
                    return false;
                case "UpFromDatumCm":
                    if (raw.TryGetDouble(out var up, messages, keyLabel)) { p.UpFromDatumCm = up; return true; }
                    return false;
                case "TopOfKeelPHt":
                    if (raw.TryGetDouble(out _, messages, keyLabel)) { return true; }
                    return false;
                default:
                    return false;
            }
        }
    }
}
