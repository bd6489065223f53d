/*
 * Holds one value read from a hull template, where ValueKind says which of Number, Boolean, String
 * or Array carries the data, and each factory sets the tag with its matching field. Every typed
 * getter first calls TryGetScalar, which collapses an array to its first element, then converts
 * that scalar to the wanted type; TryGetInt builds on TryGetDouble. The warnings collection and
 * key label are passed down so that array collapsing is the one step that reports a message.
 */
namespace RalvoNix.HullFairing;

/// <summary>
/// Loosely-typed reader for a single key in a hull template JSON file.
/// Every getter is forgiving: missing key, empty array or wrong type
/// all return false instead of throwing — the GH component must
/// remain usable on partial / older / hand-edited templates.
/// </summary>
public sealed class HullJsonValue
{
    public enum Kind
    {
        Null,
        Number,
        Boolean,
        String,
        Array,
    }

    public Kind ValueKind { get; set; }

    public double Number { get; set; }

    public bool Boolean { get; set; }

    public string String { get; set; }

    public List<HullJsonValue> Array { get; set; }

    public static HullJsonValue FromNumber(double n)
    {
        return new HullJsonValue { ValueKind = Kind.Number, Number = n };
    }

    public static HullJsonValue FromBoolean(bool b)
    {
        return new HullJsonValue { ValueKind = Kind.Boolean, Boolean = b };
    }

    public static HullJsonValue FromString(string s)
    {
        // A null argument is stored as an empty string, so a String-kind value built here does not
        // hold null.
        return new HullJsonValue { ValueKind = Kind.String, String = s ?? "" };
    }

    public bool TryGetScalar(out HullJsonValue scalar, ICollection<string> warnings, string keyLabel)
    {
        scalar = null;

        // An array stands in for its first element, and a null or empty array counts as absent.
        // For example, [2.5, 3] yields 2.5 plus a warning that the array has 2 items.
        if (ValueKind == Kind.Array)
        {
            if (Array == null || Array.Count == 0)
            {
                return false;
            }

            if (Array.Count > 1 && warnings != null)
            {
                warnings.Add(string.Format("JSON \"{0}\": array has {1} items — using first.", keyLabel, Array.Count));
            }

            scalar = Array[0];
            // A null or Null-kind first element is treated as missing, so the result is false even
            // though scalar still holds that element.
            return scalar != null && scalar.ValueKind != Kind.Null;
        }

        if (ValueKind == Kind.Null)
        {
            return false;
        }

        // Any value that is neither an array nor Null is its own scalar.
        scalar = this;
        return true;
    }

    public bool TryGetDouble(out double value, ICollection<string> warnings, string keyLabel)
    {
        value = 0;
        HullJsonValue s;
        if (!TryGetScalar(out s, warnings, keyLabel))
        {
            return false;
        }

        // An array nested as the first element reaches the default case and fails.
        switch (s.ValueKind)
        {
            case Kind.Number:
                value = s.Number;
                return true;
            case Kind.Boolean:
                value = s.Boolean ? 1.0 : 0.0;
                return true;
            case Kind.String:
                // Strings are parsed with the invariant culture, so "1.5" succeeds on any machine
                // locale and "1,5" does not.
                return double.TryParse(
                    s.String,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out value);
            default:
                return false;
        }
    }

    public bool TryGetInt(out int value, ICollection<string> warnings, string keyLabel)
    {
        value = 0;
        double d;
        if (!TryGetDouble(out d, warnings, keyLabel))
        {
            return false;
        }

        // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        value = (int)System.Math.Round(d);
        return true;
    }

    public bool TryGetBool(out bool value, ICollection<string> warnings, string keyLabel)
    {
        value = false;
        HullJsonValue s;
        if (!TryGetScalar(out s, warnings, keyLabel))
        {
            return false;
        }

        switch (s.ValueKind)
        {
            case Kind.Boolean:
                value = s.Boolean;
                return true;
            case Kind.Number:
                // Any number whose magnitude exceeds 1e-12 counts as true, so 0.5 and -1 are true
                // while 1e-13 is false.
                value = System.Math.Abs(s.Number) > 1e-12;
                return true;
            case Kind.String:
                // Whitespace is trimmed, and only true or false in any letter case, or "1" or "0",
                // are accepted, so "yes" fails.
                string raw = (s.String ?? "").Trim();
                if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw == "1")
                {
                    value = true;
                    return true;
                }

                if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || raw == "0")
                {
                    value = false;
                    return true;
                }

                return false;
            default:
                return false;
        }
    }

    public bool TryGetString(out string value, ICollection<string> warnings, string keyLabel)
    {
        value = null;
        HullJsonValue s;
        if (!TryGetScalar(out s, warnings, keyLabel))
        {
            return false;
        }

        switch (s.ValueKind)
        {
            case Kind.String:
                value = s.String;
                return true;
            case Kind.Number:
                // Numbers are formatted with the invariant culture, so 0.5 gives "0.5" and never a
                // locale comma.
                value = s.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return true;
            case Kind.Boolean:
                value = s.Boolean ? "true" : "false";
                return true;
            default:
                return false;
        }
    }
}
