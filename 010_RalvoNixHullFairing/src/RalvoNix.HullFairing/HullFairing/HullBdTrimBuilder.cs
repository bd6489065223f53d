/*
 * Provides helpers for a partial static class that pick edges and panels from a hull model and cut
 * a notch into a deck Brep at an X station. Panel names come from an overlay list, a
 * "YS.PanelName" user-dictionary string, or reflection on the raw object. Case-insensitive
 * substring tokens in those names separate stem, transom and topside panels. NotchDeckAtEndBd
 * first calls TryNotchWithRibbonFence, which splits the deck once with three vertical ribbons. If
 * that returns null, it splits with a full-width ribbon at the station and two ribbons along the
 * wall/deck seams; either path drops pieces aft of the station inside the seam Y band and succeeds
 * only when one single-face keeper remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    public static partial class HullBdTrimBuilder
    {
        /// <summary>
        /// Scans naked edges, skips steep ones, and scores the rest by weighted top Z plus
        /// horizontal extent, returning a duplicate of the best. Example with tol 0.01 (minDz 20):
        /// an edge with dz 300 and horiz 100 is skipped, since 300 &gt; 65 and 300 &gt; 20. An edge
        /// with dz 15 and horiz 10 is kept, since 15 is not above minDz.
        /// </summary>
        private static Curve PickHorizontalTopEdge(Brep brep, double tol)
        {
            if (brep == null) return null;
            Curve best = null;
            double bestScore = double.NegativeInfinity;
            // Both the slope ratio and this floor must be exceeded to reject an edge; tol 0.01
            // gives 20 and tol 2 gives 40.
            double minDz = Math.Max(tol * 20.0, 20.0);
            foreach (BrepEdge e in brep.Edges)
            {
                if (e == null || e.Valence != EdgeAdjacency.Naked) continue;
                BoundingBox b = e.GetBoundingBox(true);
                if (!b.IsValid) continue;
                double dz = b.Max.Z - b.Min.Z;
                double horiz = Math.Max(b.Max.X - b.Min.X, Math.Abs(b.Max.Y - b.Min.Y));
                // Clamping keeps a point-like edge from having zero horizontal extent in the ratio
                // test and the score.
                if (horiz < tol) horiz = tol;
                if (dz > horiz * 0.65 && dz > minDz)
                {
                    continue;
                }
                // Top Z is multiplied by MinSplitFaceAreaMm2 before the horizontal extent is
                // added, so with a weight above 1 a higher edge outranks a merely longer one.
                double score = (b.Max.Z * MinSplitFaceAreaMm2) + horiz;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = e.DuplicateCurve();
                }
            }
            // When no naked edge passes the filter, or the Brep has none, the choice is left to
            // HighestNakedEdge.
            return best ?? HighestNakedEdge(brep);
        }

        /// <summary>
        /// Reports true as soon as any name, upper-cased, contains TOPSIDE_SL or TOPSIDE_PL or ends
        /// in _SL or _PL. A null or empty list gives false.
        /// </summary>
        private static bool HasSplitTopside(List<string> panelNames)
        {
            if (panelNames == null) return false;
            for (int i = 0; i < panelNames.Count; i++)
            {
                // Falls back from a null ShortName result to the raw entry and then to an empty
                // string, so ToUpperInvariant never sees null.
                string n = (ShortName(panelNames[i]) ?? panelNames[i] ?? "").ToUpperInvariant();
                if (n.Contains("TOPSIDE_SL") || n.Contains("TOPSIDE_PL") || n.EndsWith("_SL") ||
                    n.EndsWith("_PL")) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects Brep panels whose short name contains _SL, _PL or LOWER and picks the one whose
        /// centroid lies nearest the mirror plane in Y. panelNames must be non-null whenever panels
        /// is. Panels past the end of panelNames are named "?" and so never match.
        /// </summary>
        private static bool TryFindInnerLowerTopside(List<object> panels, List<string> panelNames, double mirrorY,
            double tol, out Brep lower, out string lowerName)
        {
            lower = null;
            lowerName = "?";
            if (panels == null) return false;
            var sl = new List<Tuple<Brep, string, double>>();
            for (int i = 0; i < panels.Count; i++)
            {
                Brep b;
                if (!TryBrep(panels[i], out b)) continue;
                string nm = i < panelNames.Count ? ShortName(panelNames[i]) ?? "?" : "?";
                string u = nm.ToUpperInvariant();
                if (!u.Contains("_SL") && !u.Contains("_PL") && !u.Contains("LOWER")) continue;
                double cy = Math.Abs(Centroid(b).Y - mirrorY);
                sl.Add(new Tuple<Brep, string, double>(b, nm, cy));
            }
            if (sl.Count == 0) return false;
            // Ascending sort on |centroid Y − mirrorY| puts the innermost panel first. Example:
            // with mirrorY 0, centroids at Y 1200 and −400 give 1200 and 400, so the second panel
            // wins.
            sl.Sort((a, b) => a.Item3.CompareTo(b.Item3));
            lower = sl[0].Item1;
            lowerName = sl[0].Item2;
            return lower != null && lower.IsValid;
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test; a null or empty name yields false rather than
        /// throwing.
        /// </summary>
        private static bool Contains(string name, string token)
        {
            return !string.IsNullOrEmpty(name) &&
                   name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any name containing PartTransom, "TranPn" or "Trn" in any letter case counts as transom.
        /// </summary>
        private static bool IsTransomName(string name)
        {
            return Contains(name, PartTransom) ||
                   Contains(name, "TranPn") ||
                   Contains(name, "Trn");
        }

        /// <summary>
        /// Spaces become underscores so that "Stem Bot" can match underscore tokens such as
        /// "Stem_Bottom" and the regex in IsStemBotOrMid.
        /// </summary>
        private static string NormalizeStemName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string s = ShortName(name);
            if (s == null) return null;
            return s.Replace(' ', '_');
        }

        private static bool IsStemTop(string name)
        {
            string n = NormalizeStemName(name);
            if (n == null) return false;
            return Contains(n, PartStemTop) || Contains(n, "StemTop");
        }

        /// <summary>
        /// The PartStemMid, PartStemBot and "Stem_Bottom" tests accept a name even if it also
        /// contains Top. The "StemBot" and regex tests reject names containing Top. Example: "Stem
        /// Lower Bot" becomes "Stem_Lower_Bot" and matches "Stem_.*Bot".
        /// </summary>
        private static bool IsStemBotOrMid(string name)
        {
            string n = NormalizeStemName(name);
            if (n == null) return false;
            if (Contains(n, PartStemMid)) return true;
            if (Contains(n, PartStemBot) || Contains(n, "Stem_Bottom")) return true;
            if (Contains(n, "StemBot") && !Contains(n, "Top")) return true;
            return Regex.IsMatch(n, "Stem_.*Bot", RegexOptions.IgnoreCase) &&
                   !Contains(n, "Top");
        }

        /// <summary>
        /// Returns false for a null Brep or dictionary, a missing "YS.PanelName" key, or a blank
        /// value.
        /// </summary>
        private static bool TryGetBrepPanelName(Brep brep, out string name)
        {
            name = null;
            if (brep?.UserDictionary == null) return false;
            if (!brep.UserDictionary.TryGetString("YS.PanelName", out name)) return false;
            return !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Name precedence is the overlay entry at the same index when non-empty, then the Brep's
        /// "YS.PanelName" tag, then a name read from the raw object; overlay must be non-null.
        /// </summary>
        private static string ResolvePanelName(int index, List<string> overlay,
            object raw, Brep brep)
        {
            string o = index < overlay.Count ? ShortName(overlay[index]) : null;
            if (!string.IsNullOrEmpty(o)) return o;
            string tag;
            if (TryGetBrepPanelName(brep, out tag)) return ShortName(tag);
            return ShortName(NameFromObject(raw));
        }

        /// <summary>
        /// Tries the public properties Name, DisplayName, UserString and Value in that order via
        /// reflection, returning the first whose value prints non-blank. Otherwise it uses the
        /// goo's or object's own ToString.
        /// </summary>
        private static string NameFromObject(object raw)
        {
            if (raw == null) return null;
            foreach (string attr in new[] { "Name", "DisplayName", "UserString", "Value" })
            {
                PropertyInfo p = raw.GetType().GetProperty(attr);
                if (p == null) continue;
                object v = p.GetValue(raw, null);
                if (v != null && !string.IsNullOrWhiteSpace(v.ToString())) return v.ToString();
            }
            IGH_Goo g = raw as IGH_Goo;
            if (g != null)
            {
                string s = g.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }

            return raw.ToString();
        }

        /// <summary>
        /// Makes two passes: the first finds the widest panel and the overall X range. The second
        /// keeps narrow, non-transom, non-stem-bottom panels that start in the lowest quarter of X
        /// and reach minZ, then returns the index with the highest top Z, or −1. Example: X range
        /// 0..12000 and widest 10000 give trimMaxX 3000. A panel spanning X 500..2500 (width 2000 ≤
        /// 4000) qualifies if its top reaches minZ.
        /// </summary>
        private static int InferStemIndex(List<object> panels, List<string> overlay, Brep transomPanel,
            double minDeckZ)
        {
            if (panels == null || panels.Count == 0) return -1;

            double maxWidth = 0.0;
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            foreach (object raw in panels)
            {
                Brep b;
                if (!TryBrep(raw, out b)) continue;
                BoundingBox bb = b.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                maxWidth = Math.Max(maxWidth, bb.Max.X - bb.Min.X);
                minX = Math.Min(minX, bb.Min.X);
                maxX = Math.Max(maxX, bb.Max.X);
            }

            // maxWidth stays 0 when no panel converts to a valid Brep, so this also covers lists
            // with no usable geometry.
            if (maxWidth <= 0.0 || maxX <= minX) return -1;

            double trimMaxX = minX + (0.25 * (maxX - minX));
            // A positive minDeckZ sets the floor to minDeckZ − BusChineMarginMm; otherwise a fixed
            // 600 is used.
            double minZ = minDeckZ > 0.0 ? (minDeckZ - BusChineMarginMm) : 600.0;

            int winner = -1;
            double highestZ = double.NegativeInfinity;

            for (int i = 0; i < panels.Count; i++)
            {
                Brep b;
                if (!TryBrep(panels[i], out b)) continue;
                // Reference equality skips the exact transom Brep instance, even if its name would
                // not mark it as transom.
                if (ReferenceEquals(b, transomPanel)) continue;

                string name = ResolvePanelName(i, overlay, panels[i], b);
                if (IsStemBotOrMid(name)) continue;
                if (IsTransomName(name)) continue;

                BoundingBox bb = b.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                double width = bb.Max.X - bb.Min.X;
                if (width > (maxWidth * 0.4)) continue;
                if (bb.Min.X > trimMaxX) continue;
                if (bb.Max.Z < minZ) continue;

                if (bb.Max.Z > highestZ)
                {
                    highestZ = bb.Max.Z;
                    winner = i;
                }
            }

            return winner;
        }

        /// <summary>
        /// Returns the notched deck, or null to leave the deck unchanged, with each reason logged
        /// to msg. brdgAftXDeck receives the ribbon/deck cut curve at xEndBd when one is found.
        /// </summary>
        private static Brep NotchDeckAtEndBd(Brep deck, Brep innerWallA, Brep innerWallB,
            double xEndBd, double mirrorY, double clearanceMm, double tol,
            List<string> msg, List<object> preview, out Curve brdgAftXDeck)
        {
            // The out curve is cleared first so every early null return leaves it null.
            brdgAftXDeck = null;
            if (deck == null || !deck.IsValid) return null;

            BoundingBox db = deck.GetBoundingBox(true);
            // A deck whose max X is not beyond xEndBd + tol has nothing aft of the station to
            // remove.
            if (!db.IsValid || db.Max.X <= xEndBd + tol)
            {
                msg.Add("Deck notch: deck already stops at or forward of End BD.");
                return null;
            }

            Curve seamA = BrepBrepLongest(innerWallA, deck, tol);
            Curve seamB = BrepBrepLongest(innerWallB, deck, tol);
            if (seamA == null && seamB == null)
            {
                msg.Add("Deck notch: no inner topside ∩ deck seam — tunnel deck left full length.");
                return null;
            }

            // A missing seam's Y is mirrored from the other as 2·mirrorY − Y. Example: mirrorY 0
            // and seamA mean Y −900 give y2 = 900, a band of −900..900 and a fence of 1800.
            double y1 = seamA != null ? MeanY(seamA) : (2.0 * mirrorY - MeanY(seamB));
            double y2 = seamB != null ? MeanY(seamB) : (2.0 * mirrorY - MeanY(seamA));
            double yLo = Math.Min(y1, y2);
            double yHi = Math.Max(y1, y2);
            double fence = yHi - yLo;
            if (fence < tol * 10.0)
            {
                msg.Add("Deck notch: inner topside seams coincide in Y — no tunnel band to notch.");
                return null;
            }

            // The Z range extends 500 below the lower of clearanceMm and the deck bottom, and 500
            // above the deck top, so every ribbon passes fully through the deck.
            double zlo = Math.Min(clearanceMm, db.Min.Z) - 500.0;
            double zhi = db.Max.Z + 500.0;

            // The ribbon spans the deck's whole Y extent, widened on each side by
            // MinSplitFaceAreaMm2 used as a length margin, so it cuts edge to edge.
            Brep endRibbon = PlumbRibbonAcrossX(xEndBd, db.Min.Y - MinSplitFaceAreaMm2, db.Max.Y + MinSplitFaceAreaMm2, zlo, zhi);
            if (endRibbon == null)
            {
                msg.Add("Deck notch: plumb ribbon on X=End BD could not be built.");
                return null;
            }

            // This curve is only reported through the out value, preview and msg; a null result
            // does not stop the notch.
            Curve notchAftXDeck = BrepBrepLongest(endRibbon, deck, tol);
            if (notchAftXDeck != null)
            {
                brdgAftXDeck = notchAftXDeck.DuplicateCurve();
                preview.Add(notchAftXDeck.DuplicateCurve());
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "BrdgAft_X_Deck: ribbon∩deck at X={0:F0} mm, len={1:F0} mm (notch aft boundary).",
                    xEndBd, notchAftXDeck.GetLength()));
            }

            // The single-split fence is tried first; a null result falls through to the full-width
            // cutters below.
            Brep fenced = TryNotchWithRibbonFence(deck, seamA, seamB, xEndBd, yLo, yHi, zlo, zhi, mirrorY, tol, msg);
            if (fenced != null)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch at End BD X={0:F0} mm: ribbon fence removed the tunnel pocket between Y={1:F0} and {2:F0} in one split - deck stays {3}, side decks still run aft to the transom.",
                    xEndBd, yLo, yHi, HullDeckBuilder.DescribeTopology(fenced, 0.01)));
                return fenced;
            }

            // These cutters follow the entire seams and are extended BrdgFrontExtrudeMm past both
            // ends.
            Brep cutterSouth = VerticalRibbonAlongSeam(seamA, zlo, zhi, BrdgFrontExtrudeMm);
            Brep cutterNorth = VerticalRibbonAlongSeam(seamB, zlo, zhi, BrdgFrontExtrudeMm);

            List<Brep> pieces = new List<Brep> { deck.DuplicateBrep() };
            // Each split runs on the running piece list, so later cutters also cut pieces made by
            // earlier ones; afterEndRibbon keeps the count for the log.
            pieces = SplitPiecesBy(pieces, endRibbon, tol);
            int afterEndRibbon = pieces.Count;
            pieces = SplitPiecesBy(pieces, cutterSouth, tol);
            pieces = SplitPiecesBy(pieces, cutterNorth, tol);
            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck notch: split by End BD ribbon → {0} piece(s), then by both wall ribbons → {1}.",
                afterEndRibbon, pieces.Count));

            // Fewer than two pieces means no cutter actually split the deck.
            if (pieces.Count < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch: split at X={0:F0} mm gave {1} piece(s) — tunnel deck left full length.",
                    xEndBd, pieces.Count));
                return null;
            }

            double centreY = 0.5 * (yLo + yHi);
            double halfSpan = 0.5 * fence;
            // A piece is dropped only if its centroid is closer to centre Y than halfSpan −
            // keepHalf. keepHalf is the larger of MinBrdgFaceHeightMm and fence·MaxWorkingTolMm,
            // capped at a quarter of the fence. Example: fence 1800 gives halfSpan 900 and a cap
            // of 450; if the larger value exceeds 450, only centroids within 450 of centre are
            // dropped.
            double keepHalf = Math.Min(Math.Max(MinBrdgFaceHeightMm, fence * MaxWorkingTolMm), halfSpan * 0.5);

            var keepers = new List<Brep>();
            int droppedCount = 0;
            double droppedArea = 0.0;
            for (int i = 0; i < pieces.Count; i++)
            {
                Brep b = pieces[i];
                if (b == null || !b.IsValid) continue;

                Point3d c = Centroid(b);
                // The 10·tol margin keeps pieces whose centroid sits on or just aft of the
                // station.
                bool aft = c.X > xEndBd + tol * 10.0;
                bool inband = Math.Abs(c.Y - centreY) < halfSpan - keepHalf;
                if (aft && inband)
                {
                    droppedCount++;
                    droppedArea += AreaOf(b);
                }
                else
                {
                    keepers.Add(b);
                }
            }

            if (droppedCount == 0)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch: no piece classified as tunnel deck aft of X={0:F0} mm (Y band {1:F0}..{2:F0}) — deck left full length.",
                    xEndBd, yLo, yHi));
                return null;
            }

            if (keepers.Count == 0)
            {
                msg.Add("Deck notch: every piece looked like tunnel deck — deck left full length.");
                return null;
            }

            // Keepers are never joined; anything other than one keeper with one face leaves the
            // deck unchanged.
            if (keepers.Count != 1 || keepers[0].Faces.Count != 1)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch: full-width cutters left {0} keeper(s) — joining them would make the deck a multi-face Brep. Leaving the single-face deck un-notched; fix the ribbon fence.",
                    keepers.Count));
                return null;
            }

            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck notch at End BD X={0:F0} mm: dropped {1} tunnel piece(s) ({2:F0} mm²) between Y={3:F0} and {4:F0}; 1 single-face keeper — side decks still run aft to the transom.",
                xEndBd, droppedCount, droppedArea, yLo, yHi));
            // The keeper is rebuilt from its single face before being returned.
            return AsSingleTrimmedFace(keepers[0]);
        }

        /// <summary>
        /// Returns null to signal the caller to use full-width cutters. It mirrors a missing seam
        /// and clips both seams to X ≥ xEndBd. It then builds a front ribbon across the band and
        /// two ribbons along the clipped seams, all widened or extended by BusChineMarginMm, and
        /// splits the deck with all three at once.
        /// </summary>
        private static Brep TryNotchWithRibbonFence(Brep deck, Curve seamA, Curve seamB,
            double xEndBd, double yLo, double yHi, double zLo, double zHi,
            double mirrorY, double tol, List<string> msg)
        {
            if (deck == null || !deck.IsValid || (seamA == null && seamB == null)) return null;

            Curve seamSouth = seamA != null ? seamA : MirrorCurveAboutY(seamB, mirrorY);
            Curve seamNorth = seamB != null ? seamB : MirrorCurveAboutY(seamA, mirrorY);
            if (seamSouth == null || seamNorth == null) return null;

            Curve ribbonSouth = ClipCurveToAftX(seamSouth, xEndBd, tol);
            Curve ribbonNorth = ClipCurveToAftX(seamNorth, xEndBd, tol);
            if (ribbonSouth == null || ribbonNorth == null)
            {
                msg.Add("Deck notch fence: no inner topside seam aft of End BD - using full-width cutters.");
                return null;
            }

            Brep front = PlumbRibbonAcrossX(xEndBd, yLo - BusChineMarginMm, yHi + BusChineMarginMm, zLo, zHi);
            Brep rollSouth = VerticalRibbonAlongSeam(ribbonSouth, zLo, zHi, BusChineMarginMm);
            Brep rollNorth = VerticalRibbonAlongSeam(ribbonNorth, zLo, zHi, BusChineMarginMm);
            if (front == null || rollSouth == null || rollNorth == null)
            {
                msg.Add("Deck notch fence: ribbon build failed - using full-width cutters.");
                return null;
            }

            Brep[] smallPieces;
            try
            {
                // A split exception returns null without a log line, and the caller falls back.
                smallPieces = deck.Split(new List<Brep> { front, rollSouth, rollNorth }, tol);
            }
            catch
            {
                return null;
            }

            if (smallPieces == null || smallPieces.Length < 2)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch fence: split gave {0} piece(s) - using full-width cutters.",
                    smallPieces == null ? 0 : smallPieces.Length));
                return null;
            }

            double centreY = 0.5 * (yLo + yHi);
            double halfSpan = 0.5 * (yHi - yLo);
            double keepHalf = Math.Min(Math.Max(MinBrdgFaceHeightMm, (yHi - yLo) * MaxWorkingTolMm), halfSpan * 0.5);

            var keepers = new List<Brep>();
            int droppedCount = 0;
            double droppedArea = 0.0;
            for (int i = 0; i < smallPieces.Length; i++)
            {
                Brep b = smallPieces[i];
                if (b == null) continue;
                // Invalid pieces have no usable centroid or area, so their bounding-box centre
                // decides the drop count. They never become keepers, and their area is not summed.
                if (!b.IsValid)
                {
                    BoundingBox bb = b.GetBoundingBox(false);
                    if (bb.IsValid && bb.Center.X > xEndBd + tol * 10.0 && Math.Abs(bb.Center.Y - centreY) < halfSpan - keepHalf)
                    {
                        droppedCount++;
                    }

                    continue;
                }

                Point3d c = Centroid(b);
                bool aft = c.X > xEndBd + tol * 10.0;
                bool inband = Math.Abs(c.Y - centreY) < halfSpan - keepHalf;
                if (aft && inband)
                {
                    droppedCount++;
                    droppedArea += AreaOf(b);
                }
                else
                {
                    keepers.Add(b);
                }
            }

            // Needs at least one dropped piece and exactly one single-face keeper.
            if (droppedCount == 0 || keepers.Count != 1 || keepers[0].Faces.Count != 1)
            {
                msg.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck notch fence: {0} piece(s), kept {1}, dropped {2} - not a clean single face, using full-width cutters.",
                    smallPieces.Length, keepers.Count, droppedCount));
                return null;
            }

            msg.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck notch fence: dropped 1 tunnel pocket ({0:F0} mm2).", droppedArea));
            return AsSingleTrimmedFace(keepers[0]);
        }

        /// <summary>
        /// The plane passes through (0, mirrorY, 0) with a Y normal, mapping y to 2·mirrorY − y
        /// with X and Z unchanged. Example: mirrorY 500 sends y 200 to 800. A duplicate is
        /// transformed, so the input curve is left as is.
        /// </summary>
        private static Curve MirrorCurveAboutY(Curve c, double mirrorY)
        {
            if (c == null || !c.IsValid) return null;
            Curve dup = c.DuplicateCurve();
            if (!dup.Transform(Transform.Mirror(new Plane(
                    new Point3d(0.0, mirrorY, 0.0),
                    Vector3d.YAxis)))) return null;
            return dup;
        }

        /// <summary>
        /// Keeps the part with X ≥ xMin, with tol at least 0.01. The whole curve is copied if it
        /// already lies aft, null is returned if it lies wholly forward, and otherwise it is split
        /// at the first plane intersection only. Example: a curve over X 1000..5000 with xMin 3000
        /// splits into 1000..3000, rejected because its min is below 2999.9, and 3000..5000, which
        /// is kept.
        /// </summary>
        private static Curve ClipCurveToAftX(Curve c, double xMin, double tolerance)
        {
            if (c == null || !c.IsValid) return null;
            double tol = Math.Max(tolerance, 0.01);
            BoundingBox bb = c.GetBoundingBox(true);
            if (!bb.IsValid) return null;
            if (bb.Min.X >= xMin - tol) return c.DuplicateCurve();
            if (bb.Max.X <= xMin + tol) return null;

            Plane cutPlane = new Plane(new Point3d(xMin, 0.0, 0.0), Vector3d.XAxis);
            CurveIntersections ix = Intersection.CurvePlane(c, cutPlane, tol);
            if (ix == null || ix.Count == 0) return null;
            Curve[] pieces = c.Split(ix[0].ParameterA);
            if (pieces == null || pieces.Length == 0) return null;
            Curve best = null;
            double bestMaxX = double.NegativeInfinity;
            for (int i = 0; i < pieces.Length; i++)
            {
                Curve e = pieces[i];
                if (e == null || !e.IsValid) continue;
                BoundingBox eb = e.GetBoundingBox(true);
                if (!eb.IsValid) continue;
                // Pieces reaching more than 10·tol forward of xMin are discarded; among the rest,
                // the one reaching farthest in +X wins.
                if (eb.Min.X < xMin - tol * 10.0) continue;
                if (eb.Max.X > bestMaxX)
                {
                    bestMaxX = eb.Max.X;
                    best = e;
                }
            }

            return best != null ? best.DuplicateCurve() : null;
        }

        /// <summary>
        /// Mirror of ClipCurveToAftX: keeps the part with X ≤ xMax, choosing the surviving piece
        /// that reaches lowest in X.
        /// </summary>
        private static Curve ClipCurveToFwdX(Curve c, double xMax, double tolerance)
        {
            if (c == null || !c.IsValid) return null;
            double tol = Math.Max(tolerance, 0.01);
            BoundingBox bb = c.GetBoundingBox(true);
            if (!bb.IsValid) return null;
            if (bb.Max.X <= xMax + tol) return c.DuplicateCurve();
            if (bb.Min.X >= xMax - tol) return null;

            Plane cutPlane = new Plane(new Point3d(xMax, 0.0, 0.0), Vector3d.XAxis);
            CurveIntersections ix = Intersection.CurvePlane(c, cutPlane, tol);
            if (ix == null || ix.Count == 0) return null;
            Curve[] pieces = c.Split(ix[0].ParameterA);
            if (pieces == null || pieces.Length == 0) return null;
            Curve best = null;
            double bestMinX = double.PositiveInfinity;
            for (int i = 0; i < pieces.Length; i++)
            {
                Curve e = pieces[i];
                if (e == null || !e.IsValid) continue;
                BoundingBox eb = e.GetBoundingBox(true);
                if (!eb.IsValid) continue;
                if (eb.Max.X > xMax + tol * 10.0) continue;
                if (eb.Min.X < bestMinX)
                {
                    bestMinX = eb.Min.X;
                    best = e;
                }
            }

            return best != null ? best.DuplicateCurve() : null;
        }

        /// <summary>
        /// Bounds may be given in either order. Example: xLo 5000 and xHi 2000 clip aft of 2000,
        /// then forward of 5000.
        /// </summary>
        private static Curve ClipCurveToXRange(Curve c, double xLo, double xHi, double tolerance)
        {
            Curve aft = ClipCurveToAftX(c, Math.Min(xLo, xHi), tolerance);
            return aft == null ? null : ClipCurveToFwdX(aft, Math.Max(xLo, xHi), tolerance);
        }

        /// <summary>
        /// Keeps the part at or above zMin, splitting at the first intersection with the horizontal
        /// plane at that height. Among pieces not dipping more than 10·tol below, the longest is
        /// chosen.
        /// </summary>
        private static Curve ClipCurveToMinZ(Curve c, double zMin, double tolerance)
        {
            if (c == null || !c.IsValid) return null;
            double tol = Math.Max(tolerance, 0.01);
            BoundingBox bb = c.GetBoundingBox(true);
            if (!bb.IsValid) return null;
            if (bb.Min.Z >= zMin - tol) return c.DuplicateCurve();
            if (bb.Max.Z <= zMin + tol) return null;

            // Plane is a value type, so setting OriginZ changes only this local copy of WorldXY.
            Plane cutPlane = Plane.WorldXY;
            cutPlane.OriginZ = zMin;
            CurveIntersections ix = Intersection.CurvePlane(c, cutPlane, tol);
            if (ix == null || ix.Count == 0) return null;
            Curve[] pieces = c.Split(ix[0].ParameterA);
            if (pieces == null || pieces.Length == 0) return null;

            Curve best = null;
            double bestLen = 0.0;
            for (int i = 0; i < pieces.Length; i++)
            {
                Curve e = pieces[i];
                if (e == null || !e.IsValid) continue;
                BoundingBox eb = e.GetBoundingBox(true);
                if (!eb.IsValid) continue;
                if (eb.Min.Z < zMin - tol * 10.0) continue;
                double L = e.GetLength();
                if (L > bestLen)
                {
                    bestLen = L;
                    best = e;
                }
            }

            return best != null ? best.DuplicateCurve() : null;
        }

        /// <summary>
        /// Returns the input itself when it is null, invalid or multi-face, or when duplicating the
        /// face fails. Otherwise it returns a new Brep of the single face, with meshes not copied.
        /// </summary>
        private static Brep AsSingleTrimmedFace(Brep b)
        {
            if (b == null || !b.IsValid) return b;
            if (b.Faces.Count != 1) return b;
            Brep dup = b.Faces[0].DuplicateFace(false);
            return dup == null || !dup.IsValid ? b : dup;
        }

        /// <summary>
        /// A null msg list is tolerated.
        /// </summary>
        private static void LogDeckTopology(List<string> msg, Brep deck)
        {
            msg?.Add("Deck topology: " + HullDeckBuilder.DescribeTopology(deck, 0.01) + ".");
        }

        /// <summary>
        /// Logs topology for a single Brep or for each convertible item of an enumerable. Other
        /// containers get an "unsupported container" message.
        /// </summary>
        private static void LogPanelTopology(List<string> msg, string label, object panels)
        {
            if (msg == null) return;
            if (panels == null)
            {
                msg.Add(label + " topology: null.");
                return;
            }

            Brep single = panels as Brep;
            if (single != null)
            {
                msg.Add(label + " topology: " + HullDeckBuilder.DescribeTopology(single, 0.01) + ".");
                return;
            }

            IEnumerable e = panels as IEnumerable;
            if (e != null)
            {
                // index counts every item, including those that do not convert, so logged indices
                // match positions in the source list.
                int index = 0;
                int count = 0;
                foreach (object raw in e)
                {
                    Brep b;
                    if (TryBrep(raw, out b))
                    {
                        msg.Add(label + " [" + index + "] topology: " + HullDeckBuilder.DescribeTopology(b, 0.01) + ".");
                        count++;
                    }

                    index++;
                }

                // "empty list" is also logged when items exist but none converts to a Brep.
                if (count == 0) msg.Add(label + " topology: empty list.");
                return;
            }

            msg.Add(label + " topology: unsupported container.");
        }

        /// <summary>
        /// Builds a planar ribbon at constant X: a line from yLo to yHi at zLo extruded upward by
        /// zHi − zLo. Any exception or invalid result gives null.
        /// </summary>
        private static Brep PlumbRibbonAcrossX(double x, double yLo, double yHi, double zLo, double zHi)
        {
            try
            {
                LineCurve rail = new LineCurve(new Point3d(x, yLo, zLo), new Point3d(x, yHi, zLo));
                Surface face = Surface.CreateExtrusion(rail, new Vector3d(0, 0, zHi - zLo));
                Brep b = face != null ? Brep.CreateFromSurface(face) : null;
                return b != null && b.IsValid ? b : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a vertical cutter following a seam's plan shape. Samples are flattened to zLo,
        /// fitted with a degree-3 curve or a polyline, extended linearly by extendMm at both ends,
        /// and extruded up to zHi.
        /// </summary>
        private static Brep VerticalRibbonAlongSeam(Curve seam, double zLo, double zHi, double extendMm)
        {
            if (seam == null || !seam.IsValid) return null;
            try
            {
                var pts = new List<Point3d>();
                const int samples = 32;
                for (int i = 0; i < samples; i++)
                {
                    // i/(samples − 1) runs from 0 to 1 inclusive, so both seam endpoints are
                    // sampled; spacing is even in parameter, not in arc length.
                    Point3d sample = seam.PointAt(seam.Domain.ParameterAt(i / (double)(samples - 1)));
                    pts.Add(new Point3d(sample.X, sample.Y, zLo));
                }

                // push each end past the seam so the ribbon is long enough to split the deck
                Curve incoming = Curve.CreateInterpolatedCurve(pts, 3);
                if (incoming == null || !incoming.IsValid)
                {
                    incoming = new PolylineCurve(pts);
                }
                if (incoming == null || !incoming.IsValid) return null;

                Curve extended = incoming.Extend(CurveEnd.Both, extendMm, CurveExtensionStyle.Line);
                // If Extend fails, the unextended curve is still extruded.
                if (extended != null && extended.IsValid) incoming = extended;

                Surface face = Surface.CreateExtrusion(incoming, new Vector3d(0, 0, zHi - zLo));
                Brep b = face != null ? Brep.CreateFromSurface(face) : null;
                return b != null && b.IsValid ? b : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Split a set of pieces by one cutter. Pieces the cutter does not split are
        /// returned untouched; invalid pieces are dropped.</summary>
        private static List<Brep> SplitPiecesBy(List<Brep> pieces, Brep cutter, double tol)
        {
            // When the cutter is null or invalid, the input list itself is returned, invalid
            // pieces included.
            var result = new List<Brep>();
            if (pieces == null) return result;
            if (cutter == null || !cutter.IsValid)
            {
                return pieces;
            }

            for (int i = 0; i < pieces.Count; i++)
            {
                Brep b = pieces[i];
                if (b == null || !b.IsValid) continue;
                Brep[] halves = null;
                // A throwing split is treated the same as a piece the cutter missed.
                try { halves = b.Split(cutter, tol); }
                catch { halves = null; }

                // Fewer than two halves means no cut, so the original piece is kept.
                if (halves == null || halves.Length < 2)
                {
                    result.Add(b);
                    continue;
                }

                for (int h = 0; h < halves.Length; h++)
                {
                    if (halves[h] != null && halves[h].IsValid) result.Add(halves[h]);
                }
            }

            return result;
        }
    }
}
