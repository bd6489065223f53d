/*
 * Builds the topside surface between the sheer and outer chine rails. The three named loft types
 * send sheer, intermediate curve and outer chine, in that order, to a multi-rail loft, and any
 * other loft type falls back to a two-rail straight loft. Invalid rails throw ArgumentException,
 * and a three-rail type without a valid intermediate curve throws InvalidOperationException.
 */
using Rhino.Geometry;

namespace RalvoNix.HullFairing;

/// <summary>Topside loft dispatch: 2-rail vs multi-rail loft.</summary>
public static class ShapeTopsideLoft {
    public static Brep BuildTopside(
        Curve sheer,
        Curve? interCrv,
        Curve outer,
        TopLoftType loftType,
        ICollection<string>? messages)
    {
        if (sheer is null || !sheer.IsValid)
            throw new ArgumentException("Sheer rail is missing or invalid.");
        if (outer is null || !outer.IsValid)
            throw new ArgumentException("Outer chine rail is missing or invalid.");

        switch (loftType)
        {
            case TopLoftType.Loose:
            {
                if (interCrv is null || !interCrv.IsValid)
                    throw new InvalidOperationException(
                        "InterCrv is required for Loose topside loft.");
                return HullSurfaceBuilder.MultiRailLoft(
                    [sheer, interCrv, outer],
                    LoftType.Loose,
                    "Topside");
            }
            case TopLoftType.Tight:
            {
                if (interCrv is null || !interCrv.IsValid)
                    throw new InvalidOperationException(
                        "InterCrv is required for Tight topside loft.");
                return HullSurfaceBuilder.MultiRailLoft(
                    [sheer, interCrv, outer],
                    LoftType.Tight,
                    "Topside");
            }
            case TopLoftType.Straight:
            {
                if (interCrv is null || !interCrv.IsValid)
                    throw new InvalidOperationException(
                        "InterCrv is required for Straight topside loft.");
                return HullSurfaceBuilder.MultiRailLoft(
                    [sheer, interCrv, outer],
                    LoftType.Straight,
                    "Topside");
            }
            // Covers None and any out-of-range value. A supplied interCrv is ignored here, and
            // this is the only path that writes a status message.
            default:
            {
                messages?.Add(ShapeTopside.FormatLoftStatus(TopLoftType.None, false));
                return HullSurfaceBuilder.StraightLoft(sheer, outer, "Topside");
            }
        }
    }
}
