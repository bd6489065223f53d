/*
 * Gathers stringer inputs from several sources and picks each value from the first source in a
 * fixed order that supplies it. That order is the typed pins in StringerSolveSettings, then the
 * stiffener and material JSON parsed by StiffenerLibraryJson, then the zone MaterialRow, then the
 * PanelConfigRow. The two shorter Resolve overloads pass null rows into the full one. The full
 * overload returns a StringerResolvedInputs, or null when no section is found or a given spec
 * cannot be read. Plain notes go only into messages, while problems go into both lists through
 * Report.
 */
using System.Collections.Generic;

namespace RalvoNix.Structure
{
    /// <summary>
    /// Resolve reads Spec, Csa, Dens and Mat from here, and a zero or blank value in any of them
    /// lets a lower-priority source supply that value.
    /// </summary>
    public sealed class StringerSolveSettings
    {
        public string Spec { get; set; }
        public double Csa { get; set; }
        public Rhino.Geometry.Brep Vessel { get; set; }
        public bool Flip { get; set; }
        public bool FlipL { get; set; }
        public double Off { get; set; }
        public double Dens { get; set; }
        public string Mat { get; set; }
        public string Item { get; set; }
        public double Tol { get; set; }
        public string StiffenerJson { get; set; }
        public string MaterialJson { get; set; }
        public List<string> ZoneRows { get; set; }
        public List<string> PanelConfigRows { get; set; }

        // Default true = Env on.
        public bool BuildEnv { get; set; } = true;

        public StringerSolveSettings() { }
    }

    /// <summary>
    /// Mat comes back as the empty string rather than null when no source names a material.
    /// </summary>
    public sealed class StringerResolvedInputs
    {
        public StringerSpec Spec { get; set; }
        public double Csa { get; set; }
        public double Dens { get; set; }
        public string Mat { get; set; }
        public string Zone { get; set; }

        public bool BuildEnv { get; set; } = true;

        public StringerResolvedInputs() { }
    }

    // Merges the library JSON, the zone schedule row, the panel config row and scalar pins into one stringer input set.
    // The BuildEnv pin is turned off for cored / non-metal zones.
    public static class StringerInputResolver
    {
        /// <summary>
        /// With no zone or panel config row, the section can only come from the Spec pin or the
        /// stiffener JSON.
        /// </summary>
        public static StringerResolvedInputs Resolve(StringerSolveSettings settings, List<string> messages, List<string> warnings)
        {
            return Resolve(settings, (MaterialRow)null, (PanelConfigRow)null, messages, warnings);
        }

        public static StringerResolvedInputs Resolve(StringerSolveSettings settings, MaterialRow zoneRow, List<string> messages, List<string> warnings)
        {
            return Resolve(settings, zoneRow, (PanelConfigRow)null, messages, warnings);
        }

        public static StringerResolvedInputs Resolve(StringerSolveSettings settings, MaterialRow zoneRow,
            PanelConfigRow cfgRow, List<string> messages, List<string> warnings)
        {
            // Null arguments are replaced with fresh locals, so the call still runs, but text
            // written into a replaced list never reaches the caller.
            if (settings == null) settings = new StringerSolveSettings();
            if (messages == null) messages = new List<string>();
            if (warnings == null) warnings = new List<string>();

            StringerSpec stfSpec;
            double stfCsa;
            string stfName;
            string err;
            // A failed stiffener parse leaves stfSpec null, stfCsa 0 and stfName null; blank JSON
            // is silent, malformed JSON is reported, and resolution carries on either way.
            if (!StiffenerLibraryJson.TryParseStiffener(settings.StiffenerJson, out stfSpec, out stfCsa, out stfName, out err))
            {
                if (err != null)
                    Report(messages, warnings, "StfJSN: " + err);
            }

            double metalDens;
            string metalName;
            // err is reused here; on failure metalDens is not positive, so the density checks
            // below move past it.
            if (!StiffenerLibraryJson.TryParseMetal(settings.MaterialJson, out metalDens, out metalName, out err))
            {
                if (err != null)
                    Report(messages, warnings, "MetJSN: " + err);
            }

            StringerSpec spec;
            bool pinned = !string.IsNullOrWhiteSpace(settings.Spec);
            // A typed Spec wins over every other source; if it cannot be parsed, the whole resolve
            // stops with null instead of falling back to the JSON or the rows.
            if (pinned)
            {
                if (!StringerSpec.TryParse(settings.Spec, out spec, out err))
                {
                    Report(messages, warnings, err ?? "Could not parse stiffener spec.");
                    return null;
                }
            }
            else
                spec = stfSpec;

            // The zone row is consulted only when neither the pin nor the stiffener JSON gave a
            // section, and an unreadable zone spec is fatal, with the offending text quoted.
            if (spec == null && zoneRow != null && zoneRow.HasStringer)
            {
                if (!StringerSpec.TryParse(zoneRow.StringerSpec, out spec, out err))
                {
                    Report(messages, warnings, "Zone " + zoneRow.Zone + ": "
                        + (err ?? "unreadable stringer spec") + " (" + zoneRow.StringerSpec + ")");
                    return null;
                }
            }

            // Panel config schedule is the last source for the section.
            if (spec == null && cfgRow != null && cfgRow.HasStringer)
                spec = cfgRow.Stringer;

            // With no section, a zone that allocates none and a schedule row without a zone row
            // each get a plain note; every other case is also a warning because required input is
            // missing.
            if (spec == null)
            {
                if (zoneRow != null && !zoneRow.HasStringer)
                {
                    messages.Add("Zone " + zoneRow.Zone + " (" + zoneRow.Name + ") allocates no stringers; nothing built here.");
                    return null;
                }
                if (zoneRow == null && cfgRow != null)
                {
                    messages.Add("Zone " + cfgRow.Zone + ": the schedule names no stringer extrusion; nothing built here.");
                    return null;
                }
                Report(messages, warnings, "No stiffener section: wire CfgJSN, MatJSN or StfJSN, or type a Spec such as T_035x025x5.");
                return null;
            }

            // The CSA order is pin, stiffener JSON, then panel config row, and the zone row
            // supplies none; for example Csa 0, A_mm2 absent and a row value of 420 give 420.
            double csa = settings.Csa > 0.0 ? settings.Csa : stfCsa;
            if (csa <= 0.0 && cfgRow != null)
                csa = cfgRow.StringerCsaMm2;
            // Flags a mixed pair: the section came from the Spec pin but the area came from
            // StfJSN, which may describe a different profile.
            if (pinned && stfSpec != null && settings.Csa <= 0.0 && stfCsa > 0.0)
                messages.Add("Spec came from the pin but CSA came from StfJSN (" + stfCsa.ToString("0.#")
                    + " mm2) - check they describe the same section.");

            // Density and material name each fall back from pin to material JSON, zone row and
            // panel config row, one step at a time while still missing; they resolve independently
            // and can come from different sources.
            double dens = settings.Dens > 0.0 ? settings.Dens : metalDens;
            string mat = !string.IsNullOrWhiteSpace(settings.Mat) ? settings.Mat : metalName;
            if (zoneRow != null)
            {
                if (dens <= 0.0)
                    dens = zoneRow.StringerDensityKgM3;
                if (string.IsNullOrWhiteSpace(mat))
                    mat = zoneRow.StringerMaterialName;
            }
            if (cfgRow != null)
            {
                if (dens <= 0.0)
                    dens = cfgRow.StringerDensityKgM3;
                if (string.IsNullOrWhiteSpace(mat))
                    mat = cfgRow.StringerMaterialName;
            }
            // This is only a note: the stiffener JSON named a profile but no source named a
            // material.
            if (string.IsNullOrWhiteSpace(mat) && !string.IsNullOrWhiteSpace(stfName))
                messages.Add("No material name: Model will carry the spec code only (profile " + stfName + ").");

            // Zone prefers the zone row and is empty only when neither row is given.
            return new StringerResolvedInputs
            {
                Spec = spec,
                Csa = csa,
                Dens = dens,
                Mat = mat ?? "",
                Zone = zoneRow != null ? zoneRow.Zone : (cfgRow != null ? cfgRow.Zone : ""),
                BuildEnv = ResolveBuildEnv(zoneRow, settings.BuildEnv, messages)
            };
        }

        // FRP cored / non-metal zones -> no Env; other zones keep the pin.
        private static bool ResolveBuildEnv(MaterialRow zoneRow, bool mkEnvPin, System.Collections.Generic.IList<string> messages)
        {
            // A false pin always wins, with no message; only a true pin can be switched off by the
            // zone row, and the panel config row is never consulted.
            if (!mkEnvPin)
                return false;
            if (zoneRow != null && zoneRow.IsFrpCoredOrNonMetal)
            {
                if (messages != null)
                    messages.Add("Zone " + zoneRow.Zone + " (" + (zoneRow.Name ?? "FRP cored") + "): Env skipped - not used on cored laminate.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every warning also lands in messages, so warnings holds only the entries that block or
        /// weaken the result.
        /// </summary>
        private static void Report(List<string> messages, List<string> warnings, string text)
        {
            messages.Add(text);
            warnings.Add(text);
        }
    }
}
