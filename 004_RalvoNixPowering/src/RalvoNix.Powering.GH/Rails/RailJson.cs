using System.Globalization;
using System.Text.RegularExpressions;

namespace RalvoNix.Powering.Rails;

public static class RailJson
{
    // JRail's block arrives as a flat { "key": number } object
    static readonly Regex Pair = new(
        @"""((?:[^""\\]|\\.)*)""\s*:\s*(-?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)",
        RegexOptions.Compiled);

    /// <summary>
    /// Only "key": number pairs match, so string, bool and null values drop out and nested pairs
    /// are read too; order and duplicate keys are kept, and empty or whitespace input gives an
    /// empty list.
    /// </summary>
    public static List<KeyValuePair<string, double>> Flat(string json)
    {
        var list = new List<KeyValuePair<string, double>>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        foreach (Match m in Pair.Matches(json))
            if (double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                list.Add(new KeyValuePair<string, double>(m.Groups[1].Value, v));
        return list;
    }

    /// <summary>
    /// Halves round away from zero: 2.5 gives 3, -2.5 gives -3.
    /// </summary>
    static int Int(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    // General block ──────────────────────────────────────────────
    // Order follows the Rail General component: DivPnl, Panels, Rails, AngCL.
    public static RailConfig General(string json, int railsPin, out string error)
    {
        error = null;
        var kv = Flat(json);
        var c = new RailConfig();
        foreach (var p in kv) c.GenKeys.Add(p.Key);

        // Values are read by position, not by key name; missing trailing values leave the
        // RailConfig defaults.
        if (kv.Count >= 1) c.DivisionType = Int(kv[0].Value);
        if (kv.Count >= 2) c.PanelCount = Int(kv[1].Value);
        if (kv.Count >= 3) c.RailCount = Int(kv[2].Value);
        if (kv.Count >= 4) c.AngleFromClDeg = kv[3].Value;

        // The pin fills in only when the block gives no positive rail count.
        if (c.RailCount <= 0 && railsPin > 0) c.RailCount = railsPin;
        if (c.RailCount <= 0) { error = "Rail count is 0."; return null; }
        return c;
    }

    // Config taken straight from the DivPnl / Panels / Rails / AngCL inputs
    public static RailConfig FromPins(int divPnl, int panelCount, int rails, double angCl) => new()
    {
        DivisionType = divPnl,
        PanelCount = panelCount,
        RailCount = rails,
        AngleFromClDeg = angCl,
        GenKeys = { "DivPnl (pin)", "Panels (pin)", "Rails (pin)", "AngCL (pin)" }
    };

    // Groups block ───────────────────────────────────────────────
    public static RailGroupSpec Group(string json, out string error)
    {
        error = null;
        var kv = Flat(json);
        // Only the first four values are used, but every key is still recorded.
        if (kv.Count < 4)
        {
            error = "JRail group needs 4 values (spacing, start F, height, face angle); got " + kv.Count + ".";
            return null;
        }
        var g = new RailGroupSpec
        {
            SpacingMm = kv[0].Value,
            StartF = kv[1].Value,
            HeightMm = kv[2].Value,
            FaceAngleDeg = kv[3].Value
        };
        foreach (var p in kv) g.Keys.Add(p.Key);
        return g;
    }

    // Rail i takes group i; rails past the third group, or past the last one
    // supplied, reuse that last group.
    public static bool ExpandRails(RailConfig cfg, IList<RailGroupSpec> groups, out string error)
    {
        error = null;
        cfg.Rails.Clear();
        if (groups == null || groups.Count == 0) { error = "No JRail groups supplied."; return false; }

        // Zero rails leaves Rails empty and still returns true.
        int n = cfg.RailCount;
        var spacing = new double[n];
        for (int i = 0; i < n; i++)
        {
            // With 5 groups, rails 0–2 take groups 0–2 and rails 3+ take group 2; with 2 groups,
            // rails 1+ take group 1.
            int gi = Math.Min(i, Math.Min(2, groups.Count - 1));
            var g = groups[gi];
            spacing[i] = g.SpacingMm;
            cfg.Rails.Add(new RailSpec
            {
                Index = i, GroupIndex = gi,
                StartF = g.StartF, HeightMm = g.HeightMm, FaceAngleDeg = g.FaceAngleDeg
            });
        }

        // Offsets accumulate the spacings: from the last rail back when the
        // division type is 2, otherwise from the first rail on.
        bool above = cfg.DivisionType == 2;
        // Spacings 100, 150, 150 give offsets 100, 250, 400 forward, or 400, 300, 150 for type 2.
        double acc = 0;
        if (above)
            for (int i = n - 1; i >= 0; i--) { acc += spacing[i]; cfg.Rails[i].OffsetMm = acc; }
        else
            for (int i = 0; i < n; i++) { acc += spacing[i]; cfg.Rails[i].OffsetMm = acc; }
        return true;
    }
}
