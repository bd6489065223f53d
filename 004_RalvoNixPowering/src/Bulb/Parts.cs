using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.Powering.Bulb;

/// <summary>
/// Writes the Ballast record of the weights ledger: mass, centre of gravity and a material
/// named from the density.
/// </summary>
public static class BallastJson
{
    private const double Lead = 11000, CastIron = 7200, Steel = 7850;

    public static string Write(double massKg, Point3d cogMm, double densityKgM3)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"Item\": \"Ballast\"");
        sb.Append(", \"Weight\": ").Append(Num(massKg));
        sb.Append(", \"CoG\": ").Append(RalvoNix.Common.Weights.LedgerCog.FromMillimetres(cogMm));
        sb.Append(", \"Model\": \"").Append(Material(densityKgM3)).Append("\"");
        sb.Append(", \"Length\": \"N/A\"");
        sb.Append(", \"Area\": \"N/A\"");
        sb.Append("}");
        return sb.ToString();
    }

    private static bool Near(double a, double b)
    {
        return Math.Abs(a - b) < 0.5;
    }

    /// <summary>Names the material for a known density, or writes the density itself.</summary>
    public static string Material(double densityKgM3)
    {
        if (Near(densityKgM3, Lead)) return "Lead";
        if (Near(densityKgM3, CastIron)) return "Cast iron";
        if (Near(densityKgM3, Steel)) return "Steel";
        return Num(densityKgM3) + " kg/m3";
    }

    private static string Num(double v)
    {
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// What the ballast split returns: the ballast block below the line, the keel stub above it,
/// and whether a ballast block was found.
/// </summary>
public sealed class BallastResult
{
    public Brep Ballast;
    public Brep Stub;
    public bool Divided;

    /// <summary>Things to report about the split. Empty on a clean run.</summary>
    public readonly List<string> Messages = new List<string>();

    public void Say(string text)
    {
        if (!string.IsNullOrEmpty(text)) Messages.Add(text);
    }
}

/// <summary>
/// What the bulb build returns: the solids, their lateral counterparts, any loose pieces, and
/// the messages gathered on the way.
/// </summary>
public sealed class BulbResult
{
    public Brep BulbSolid;
    public Brep Solid;
    public Brep Lateral;
    public Brep LateralBulb;

    public readonly List<Brep> Loose = new List<Brep>();

    /// <summary>Things to report about the build. Empty on a clean run.</summary>
    public readonly List<string> Messages = new List<string>();

    public bool Ok { get { return Solid != null; } }

    public void Say(string text)
    {
        if (!string.IsNullOrEmpty(text)) Messages.Add(text);
    }
}
