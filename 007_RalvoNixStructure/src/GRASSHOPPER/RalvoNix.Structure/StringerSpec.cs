/*
 * Turns a text stiffener spec into a StringerSpec holding a section type, height, width and
 * thickness, or returns false with a message and a null spec. The input is trimmed, upper-cased
 * and stripped of spaces, then split on 'X' into dimensions parsed with the invariant culture. The
 * FLAT_BAR_ and F_ forms both go through CreateFlat, which sets width to zero. T and L forms need
 * exactly three positive numbers. Every successful parse sets thickness through the Thickness
 * alias, so web and flange thickness always come out equal.
 */
using System;
using System.Globalization;

namespace RalvoNix.Structure
{
    /// <summary>Cross-section family for a stringer.</summary>
    public enum StringerSection
    {
        T,
        L,
        F
    }

    /// <summary>
    /// Parsed stringer spec.
    /// </summary>
    public sealed class StringerSpec
    {
        /// <summary>
        /// This prefix is tested before the single-letter forms because its second character is
        /// 'L', not '_', so the T_/L_/F_ check would reject it.
        /// </summary>
        private const string FlatBarPrefix = "FLAT_BAR_";

        /// <summary>T, L, or F.</summary>
        public StringerSection Type { get; set; }

        /// <summary>Stiffener height Hs (mm).</summary>
        public double Height { get; set; }

        /// <summary>Web/leg width Ws (mm); unused for pure flat bar <c>FLAT_BAR_HHHxT</c>.</summary>
        public double Width { get; set; }

        /// <summary>Web thickness Ts (mm).</summary>
        public double WebThickness { get; set; }

        /// <summary>Leg/flange thickness Tf (mm).</summary>
        public double FlangeThickness { get; set; }

        /// <summary>Legacy alias: use <see cref="WebThickness"/>.</summary>
        public double Thickness
        {
            get { return WebThickness; }
            // The setter writes both thicknesses, while the getter reads only WebThickness.
            // Setting FlangeThickness afterwards is the only way to make the two differ.
            set
            {
                WebThickness = value;
                FlangeThickness = value;
            }
        }

        /// <summary>
        /// Parses <c>T_HHHxWWWxTTT</c>, <c>L_HHHxWWWxTTT</c>, <c>F_HHHxTT</c>, <c>F_HHHxWWWxTT</c>
        /// or <c>FLAT_BAR_HHHxTT</c> (case and spaces ignored).
        /// </summary>
        public static bool TryParse(string raw, out StringerSpec spec, out string error)
        {
            spec = null;
            error = null;

            if (string.IsNullOrWhiteSpace(raw))
            {
                error = "Empty stiffener spec.";
                return false;
            }

            // For example, " t_200 x 100 x 10 " becomes "T_200X100X10". Upper-casing also lets a
            // lowercase 'x' act as the separator.
            string normalized = raw.Trim().ToUpperInvariant().Replace(" ", "");

            if (normalized.StartsWith(FlatBarPrefix, StringComparison.Ordinal))
            {
                // For example, "FLAT_BAR_150X12" splits into "150" and "12", giving height 150 and
                // thickness 12.
                string[] flatParts = normalized.Substring(FlatBarPrefix.Length).Split('X');
                double flatHeight = 0.0;
                double flatThickness = 0.0;
                bool flatOk = flatParts.Length == 2
                    && TryDim(flatParts[0], out flatHeight)
                    && TryDim(flatParts[1], out flatThickness)
                    && flatHeight > 0.0
                    && flatThickness > 0.0;
                if (!flatOk)
                {
                    error = "Could not parse spec: " + raw + " (expected FLAT_BAR_HHHxTT).";
                    return false;
                }

                spec = CreateFlat(flatHeight, flatThickness);
                return true;
            }

            // Requiring a length of at least 3 rejects a bare "T_" with no dimensions after the
            // underscore.
            if (normalized.Length < 3 || normalized[1] != '_')
            {
                error = "Spec must start with T_, L_, F_, or FLAT_BAR_.";
                return false;
            }

            char typeChar = normalized[0];
            if (typeChar != 'T' && typeChar != 'L' && typeChar != 'F')
            {
                error = "Spec type must be T, L, or F: " + raw;
                return false;
            }

            // Doubled separators such as "T_200XX10" produce an empty part, and TryDim then fails
            // on it.
            string[] parts = normalized.Substring(2).Split('X');

            if (typeChar == 'F')
            {
                double barHeight;
                double barWidth;
                double barThickness;

                // F_HHHxTT, or F_HHHxWWWxTT where the width is ignored.
                if (parts.Length == 2
                    && TryDim(parts[0], out barHeight)
                    && TryDim(parts[1], out barThickness)
                    && barHeight > 0.0
                    && barThickness > 0.0)
                {
                    spec = CreateFlat(barHeight, barThickness);
                    return true;
                }

                // The middle width is parsed but neither range-checked nor kept. For example,
                // F_150X0X12 still yields height 150 and thickness 12.
                if (parts.Length == 3
                    && TryDim(parts[0], out barHeight)
                    && TryDim(parts[1], out barWidth)
                    && TryDim(parts[2], out barThickness)
                    && barHeight > 0.0
                    && barThickness > 0.0)
                {
                    spec = CreateFlat(barHeight, barThickness);
                    return true;
                }

                error = "Could not parse spec: " + raw + " (expected F_HHHxTT).";
                return false;
            }

            // These start at zero so they are definitely assigned when the && chain stops early.
            // In that case the positive-value checks are never reached.
            double height = 0.0;
            double width = 0.0;
            double thickness = 0.0;
            bool parsed = parts.Length == 3
                && TryDim(parts[0], out height)
                && TryDim(parts[1], out width)
                && TryDim(parts[2], out thickness)
                && height > 0.0
                && width > 0.0
                && thickness > 0.0;
            if (!parsed)
            {
                error = "Could not parse spec: " + raw + " (expected N_HHHxWWWxTTT).";
                return false;
            }

            spec = new StringerSpec
            {
                Type = typeChar == 'T' ? StringerSection.T : StringerSection.L,
                Height = height,
                Width = width,
                Thickness = thickness
            };
            return true;
        }

        private static StringerSpec CreateFlat(double height, double thickness)
        {
            return new StringerSpec
            {
                Type = StringerSection.F,
                Height = height,
                Width = 0.0,
                Thickness = thickness
            };
        }

        private static bool TryDim(string text, out double value)
        {
            // The invariant culture makes "12.5" parse on any machine, while "12,5" fails.
            // NumberStyles.Float also accepts an exponent such as "1.5E2".
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
