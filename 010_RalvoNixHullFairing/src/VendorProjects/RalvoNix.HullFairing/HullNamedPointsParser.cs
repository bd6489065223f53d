/*
 * Builds a HullControlPoints record from Grasshopper input items by gathering named points into
 * one ordinal-keyed dictionary and then mapping fixed keys onto the record's properties. An item
 * either carries points JSON text, which HullPointsJson parses straight into the dictionary, or
 * goes through a chain of fallbacks that looks for a named point in the Rhino document or in the
 * item itself. Names found that second way pass through HullPointNames.Canonicalize before
 * insertion. Construct is the shared last step for Parse and ParseJson: it checks the required
 * keys, throws with a diagnostic prefix when any are missing, and resolves the base point against
 * a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;

namespace RalvoNix.HullFairing;

/// <summary>
/// Resolves GH_String item 1 (named points JSON text) or GH_Point/GH_Guid
/// items (legacy Rhino-native callers) into a populated
/// <see cref="HullControlPoints"/>.
/// </summary>
public static class HullNamedPointsParser
{
    /// <summary>
    /// Convenience overload that discards the JSON tolerance; Construct still receives it for the
    /// Org distance check.
    /// </summary>
    public static HullControlPoints Parse(
        IEnumerable<IGH_Goo> items,
        RhinoDoc? doc,
        ICollection<string>? warnings = null)
        => Parse(items, doc, warnings, out _);

    /// <summary>
    /// When <paramref name="items"/> carries a serialized points JSON
    /// string (item 1, JSON mode), a tolerance read from it is surfaced via
    /// <paramref name="jsonTolerance"/> and used instead of the document
    /// tolerance.
    /// </summary>
    public static HullControlPoints Parse(
        IEnumerable<IGH_Goo> items,
        RhinoDoc? doc,
        ICollection<string>? warnings,
        out double? jsonTolerance)
    {
        jsonTolerance = null;

        // A null sequence is a hard error, unlike null items inside it, which the loop skips.
        if (items is null)
        {
            throw new ArgumentException("HullPoints input is null.");
        }

        // Falls back to the active document; when that is also null, every object-ID lookup fails
        // and only JSON text or text-named points can resolve.
        var model = doc ?? RhinoDoc.ActiveDoc;
        // Ordinal keys, so canonical names must match case exactly. The JSON and document paths
        // share this dictionary, so a key that a JSON item filled first makes a later document
        // point with the same key a duplicate.
        var byName = new Dictionary<string, Point3d>(StringComparer.Ordinal);
        // Raw names in arrival order, used only by the diagnostics after the loop.
        var rawSeen = new List<string>();
        var unresolved = 0;

        foreach (var goo in items)
        {
            if (goo is null)
            {
                continue;
            }

            // Text-socket path (preferred): the record serializes to a
            // compact points JSON string carried on a single GH_String
            // item. Anything else falls through to the legacy
            // Rhino-native path below.
            if (goo is GH_String textGoo && HullPointsJson.LooksLikeJson(textGoo.Value))
            {
                // Parse returns a count, with zero meaning nothing was parsable, and may set
                // jsonTolerance through the ref; several JSON items all feed the same dictionary.
                if (HullPointsJson.Parse(textGoo.Value, byName, warnings, ref jsonTolerance) == 0)
                {
                    warnings?.Add("Points JSON item contained no parsable points.");
                }

                continue;
            }

            if (!TryResolveNamedPoint(goo, model, out var rawName, out var point))
            {
                unresolved++;
                continue;
            }

            // An object that is found but has a blank name is counted as unresolved, like an item
            // that none of the fallbacks could place.
            if (string.IsNullOrWhiteSpace(rawName))
            {
                unresolved++;
                continue;
            }

            rawSeen.Add(rawName);

            // Canonicalize may add its own warnings; the first item to reach a key wins and later
            // items with that key are dropped with a warning.
            var key = HullPointNames.Canonicalize(rawName, warnings);
            if (byName.ContainsKey(key))
            {
                warnings?.Add($"Duplicate hull point name ignored: \"{key}\".");
                continue;
            }

            byName[key] = point;
        }

        if (unresolved > 0 && warnings is not null)
        {
            warnings.Add($"{unresolved} input item(s) could not be resolved as a named model point.");
        }

        // Fires only when document names were seen but none survived; points added from JSON
        // suppress it.
        if (rawSeen.Count > 0 && byName.Count == 0 && warnings is not null)
        {
            warnings.Add(
                "Named points were read but none matched a known hull key. "
                + "Raw Object Names: "
                + string.Join(", ", rawSeen.Select(n => $"\"{n}\"")));
        }

        // Chooses the text that prefixes the missing-keys exception: the resolved list if anything
        // resolved, otherwise a hint that depends on whether raw names arrived and whether a
        // document exists.
        var diag = byName.Count > 0
            ? $"Resolved {byName.Count} point(s): {string.Join(", ", byName.Keys.Select(k => $"\"{k}\""))}. "
            : rawSeen.Count == 0
                ? (model is null
                    ? "No Rhino document is active and no points JSON text item was supplied — headless callers must pass the Hull_Points JSON string on the Pts input. "
                    : "No named model points resolved from the Pts input — check Content Cache wiring and that hull points exist in the Rhino document. ")
                : "No points matched after canonicalisation. Raw names: " + string.Join(", ", rawSeen.Select(n => $"\"{n}\"")) + ". ";

        // Tolerance order: the value from JSON, then the document's absolute tolerance, then 0.01.
        return Construct(byName, warnings, jsonTolerance ?? model?.ModelAbsoluteTolerance ?? 0.01, diag);
    }

    /// <summary>
    /// JSON entry point used by headless callers that have the points JSON
    /// text but no Rhino.Geometry.Point3d list.
    /// </summary>
    public static HullControlPoints ParseJson(
        string json,
        ICollection<string>? warnings,
        out double? jsonTolerance)
    {
        jsonTolerance = null;

        var byName = new Dictionary<string, Point3d>(StringComparer.Ordinal);
        // Same dictionary fill as the JSON branch of Parse, but here zero points is fatal rather
        // than a warning.
        var resolved = HullPointsJson.Parse(json, byName, warnings, ref jsonTolerance);
        if (resolved == 0)
        {
            throw new ArgumentException("Points JSON contained no parsable points.");
        }

        // With no document argument, the tolerance falls back to the active document if there is
        // one, then to 0.01.
        return Construct(
            byName,
            warnings,
            jsonTolerance ?? RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01,
            $"Parsed {resolved} point(s) from JSON. ");
    }

    // Bg.B2, Bg.B3 (bilge deck-shelf endpoint) and Ch.S3 (chine stern end) are
    // OPTIONAL keys; when absent they are left as Point3d.Unset.
    private static HullControlPoints Construct(
        Dictionary<string, Point3d> byName,
        ICollection<string>? warnings,
        double tolerance,
        string missingContext)
    {
        // Every RequiredPlaning key must be present; all missing keys are reported together, after
        // missingContext.
        var missing = HullPointNames.RequiredPlaning.Where(k => !byName.ContainsKey(k)).ToList();
        if (missing.Count > 0)
        {
            throw new ArgumentException(
                $"{missingContext}"
                + "Missing required named model points: "
                + string.Join(", ", missing.Select(k => $"\"{k}\"")));
        }

        // The direct indexer reads below rely on the required-key check; a key read here that is
        // absent and not in RequiredPlaning would throw KeyNotFoundException. The pairing is
        // fixed, e.g. SheerAftE reads Sh.S3 and SheerAftB reads Sh.S4.
        return new HullControlPoints
        {
            StemSheerB     = byName["Sh.B1"],
            StemSheerE     = byName["Sh.B2"],
            SheerAftE      = byName["Sh.S3"],
            SheerAftB      = byName["Sh.S4"],
            ChineE         = byName["Ch.B2"],
            ChineSternB    = byName["Ch.S4"],
            BilgeSternB    = byName["Bg.S4"],
            BilgeSternE    = byName["Bg.S3"],
            BowAngleA      = byName["Bw.ang"],
            BasePt         = ResolveBasePoint(byName, warnings, tolerance),
            BilgeBowB      = Optional(byName, "Bg.B2"),
            BilgeBowE      = Optional(byName, "Bg.B3"),
            ChineSternE    = Optional(byName, "Ch.S3"),
        };
    }

    private static Point3d Optional(Dictionary<string, Point3d> byName, string key)
        => byName.TryGetValue(key, out var pt) ? pt : Point3d.Unset;

    /// <summary>
    /// Uses Org as the base point when present, otherwise the world origin; an Org farther than
    /// tolerance from origin is still returned but adds a warning, e.g. Org at (3, 4, 0) with
    /// tolerance 0.01 is 5 away and warns with 5.000 mm.
    /// </summary>
    private static Point3d ResolveBasePoint(
        Dictionary<string, Point3d> byName,
        ICollection<string>? warnings,
        double tolerance)
    {
        if (!byName.TryGetValue("Org", out var org))
        {
            return Point3d.Origin;
        }

        var offset = org.DistanceTo(Point3d.Origin);
        if (offset > tolerance && warnings is not null)
        {
            warnings.Add(
                $"Org is not at origin (distance = {offset:F3} mm). "
                + "All other hull points are used in absolute model coordinates.");
        }

        return org;
    }

    /// <summary>
    /// Finds the first 8-4-4-4-12 hex GUID anywhere in a string, braces optional, and captures it
    /// without the braces.
    /// </summary>
    private static readonly Regex GuidTextRegex =
        new(@"\{?(?<guid>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\}?",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Tries each route to a named point in order and stops at the first success: a GH_Guid value,
    /// a GH_Point reference, any geometric goo reference, a cast to Guid, a Guid property found by
    /// reflection, a name parsed from the item's text paired with the item's own location, and
    /// finally a GUID found in that text.
    /// </summary>
    private static bool TryResolveNamedPoint(IGH_Goo goo, RhinoDoc? doc, out string? name, out Point3d point)
    {
        name = null;
        point = Point3d.Unset;

        if (goo is null)
        {
            return false;
        }

        if (goo is GH_Guid guidGoo && guidGoo.Value != Guid.Empty
            && TryResolveFromObjectId(guidGoo.Value, doc, out name, out point))
        {
            return true;
        }

        if (goo is GH_Point ghPoint && ghPoint.ReferenceID != Guid.Empty
            && TryResolveFromObjectId(ghPoint.ReferenceID, doc, out name, out point))
        {
            return true;
        }

        if (goo is IGH_GeometricGoo geometricGoo && geometricGoo.ReferenceID != Guid.Empty
            && TryResolveFromObjectId(geometricGoo.ReferenceID, doc, out name, out point))
        {
            return true;
        }

        if (goo.CastTo<Guid>(out var castGuid) && castGuid != Guid.Empty
            && TryResolveFromObjectId(castGuid, doc, out name, out point))
        {
            return true;
        }

        var reflectionId = TryGetReferenceIdByReflection(goo);
        if (reflectionId != Guid.Empty
            && TryResolveFromObjectId(reflectionId, doc, out name, out point))
        {
            return true;
        }

        // Unlike the other steps, this one needs no document: the name comes from ToString and the
        // point from the goo itself.
        var textName = TryParseNameFromText(goo.ToString());
        if (!string.IsNullOrWhiteSpace(textName)
            && TryGetLocation(goo, out var textLocation))
        {
            name = textName;
            point = textLocation;
            return true;
        }

        if (TryParseGuidFromText(goo.ToString(), out var parsedGuid)
            && parsedGuid != Guid.Empty
            && TryResolveFromObjectId(parsedGuid, doc, out name, out point))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks public properties with these names in order, accepts only Guid-typed ones and returns
    /// the first non-empty value; any exception from lookup or read moves on to the next name.
    /// </summary>
    private static Guid TryGetReferenceIdByReflection(IGH_Goo goo)
    {
        if (goo is null)
        {
            return Guid.Empty;
        }

        var type = goo.GetType();
        foreach (var propName in new[] { "ReferenceID", "ReferenceId", "Id", "ObjectId", "Guid" })
        {
            try
            {
                var property = type.GetProperty(propName);
                if (property is null || property.PropertyType != typeof(Guid))
                {
                    continue;
                }

                var value = (Guid)property.GetValue(goo)!;
                if (value != Guid.Empty)
                {
                    return value;
                }
            }
            catch
            {
                // Property access not possible on this goo type; skip and try
                // the next reflection candidate name.
            }
        }

        return Guid.Empty;
    }

    /// <summary>
    /// A direct Point3d cast is tried before a GH_Point cast, and IsValid rejects Unset coordinates
    /// from either.
    /// </summary>
    private static bool TryGetLocation(IGH_Goo goo, out Point3d location)
    {
        location = Point3d.Unset;

        if (goo is null)
        {
            return false;
        }

        if (goo.CastTo<Point3d>(out var pt3) && pt3.IsValid)
        {
            location = pt3;
            return true;
        }

        if (goo.CastTo<GH_Point>(out var ghPoint) && ghPoint?.Value.IsValid == true)
        {
            location = ghPoint.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Takes the text before any '{', then the part after the last colon, and normalizes it; for
    /// "Point: Sh.B1 {1,2,3}" the cut gives "Point: Sh.B1" and the candidate " Sh.B1" before
    /// NormalizeName. Text with neither character is used whole.
    /// </summary>
    private static string? TryParseNameFromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();

        var braceIdx = trimmed.IndexOf('{');
        if (braceIdx >= 0)
        {
            trimmed = trimmed.Substring(0, braceIdx).TrimEnd(' ', '\t', ':');
        }

        var lastColon = trimmed.LastIndexOf(':');
        var candidate = lastColon >= 0 ? trimmed.Substring(lastColon + 1) : trimmed;

        candidate = HullPointNames.NormalizeName(candidate);
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            return candidate;
        }

        return null;
    }

    private static bool TryParseGuidFromText(string text, out Guid objectId)
    {
        objectId = Guid.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var match = GuidTextRegex.Match(text);
        // Guid.TryParse re-checks the captured group and fills objectId; when nothing matches,
        // objectId stays empty.
        return match.Success && Guid.TryParse(match.Groups["guid"].Value, out objectId);
    }

    /// <summary>
    /// Looks up the ID in the document and accepts Point objects and non-empty point clouds, where
    /// a cloud supplies its first point; any other geometry fails. Success also needs a non-blank
    /// object name, which is normalized only for Point objects.
    /// </summary>
    private static bool TryResolveFromObjectId(Guid objectId, RhinoDoc? doc, out string? name, out Point3d point)
    {
        name = null;
        point = Point3d.Unset;

        if (doc is null || objectId == Guid.Empty)
        {
            return false;
        }

        var ro = doc.Objects.FindId(objectId);
        if (ro is null)
        {
            return false;
        }

        name = GetObjectName(ro);

        if (ro.Geometry is Point doc_point)
        {
            point = doc_point.Location;
            if (!string.IsNullOrWhiteSpace(name))
            {
                name = HullPointNames.NormalizeName(name);
            }

            return !string.IsNullOrWhiteSpace(name);
        }

        if (ro.Geometry is PointCloud { Count: > 0 } cloud)
        {
            point = cloud[0].Location;
            return !string.IsNullOrWhiteSpace(name);
        }

        return false;
    }

    /// <summary>
    /// Prefers the attribute name, then RhinoObject.Name, and trims whichever is used; when both
    /// are blank the result is null.
    /// </summary>
    private static string? GetObjectName(Rhino.DocObjects.RhinoObject ro)
    {
        if (ro is null)
        {
            return null;
        }

        var fromAttributes = ro.Attributes?.Name;
        if (!string.IsNullOrWhiteSpace(fromAttributes))
        {
            return fromAttributes.Trim();
        }

        var fromComponent = ro.Name;
        if (!string.IsNullOrWhiteSpace(fromComponent))
        {
            return fromComponent.Trim();
        }

        return null;
    }
}
