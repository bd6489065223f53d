using System.Globalization;
using RalvoNix.Common.Json;
using RalvoNix.Powering.Foil;

namespace RalvoNix.Powering.Bulb;

/// <summary>
/// Bulb settings. Fields, because the component hands them to its pins by reference.
/// </summary>
public sealed class BulbConfig
{
    /// <summary>Section thickness, percent of bulb length.</summary>
    public double ThicknessPct = 15.0;

    /// <summary>Width divided by height.</summary>
    public double AspectRatio = 1.7;

    /// <summary>Fillet radius at the keel joint, millimetres; 0 leaves it sharp.</summary>
    public double FilletRadius;

    /// <summary>Whale-tail width factor 0-1: the tail's width as a share of the widest station's. 0 is the plain plan.</summary>
    public double TeWidth;
}

/// <summary>
/// Reads the Jb JsonPack row into a <see cref="BulbConfig"/>, in the manner of <see cref="FoilConfigJson"/>:
/// the spellings of the pins and of the row resolve to canonical keys, unknown keys are reported.
/// </summary>
public static class BulbConfigJson
{
    private static readonly Dictionary<string, string> Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    static BulbConfigJson()
    {
        Add("BulbNaca", "BulbNaca", "BulbNACA", "BlbNACA", "Bulb NACA", "Bulb NACA # 00-", "Bulb thickness");
        Add("AspectRatio", "AspectRatio", "AspRat", "Aspect ratio", "Bulb aspect ratio");
        Add("FilletRadius", "FilletRadius", "FilletRad", "FilR", "Fillet radius", "Fillet");
        Add("TeWidth", "TeWidth", "TEWidth", "TEwid", "TE width", "Whale tail", "Whale-tail width");
    }

    private static void Add(string canonical, params string[] spellings)
    {
        foreach (string spelling in spellings)
        {
            string key = JsonKey.Normalize(spelling);
            if (key.Length > 0 && !Map.ContainsKey(key)) Map[key] = canonical;
        }
    }

    public static bool TryApply(string json, BulbConfig config, List<string> msgs, HashSet<string> supplied, out string error)
    {
        if (!FoilConfigJson.TryReadObject(json, out var fields, out error)) return false;
        foreach (var kv in fields)
        {
            if (!Map.TryGetValue(JsonKey.Normalize(kv.Key), out var key))
            {
                msgs?.Add("JSON: unrecognised key \"" + kv.Key + "\", ignored.");
                continue;
            }
            if (!double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                msgs?.Add("JSON: \"" + kv.Key + "\" = \"" + kv.Value + "\" is not a number, ignored.");
                continue;
            }
            switch (key)
            {
                case "BulbNaca": config.ThicknessPct = number; break;
                case "AspectRatio": config.AspectRatio = number; break;
                case "FilletRadius": config.FilletRadius = number; break;
                case "TeWidth": config.TeWidth = number; break;
            }
            supplied?.Add(key);
        }
        return true;
    }
}
