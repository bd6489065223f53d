/*
 * Builds the catamaran bridgedeck panels (spanning deck, inner topside cuts, stem and transom
 * trims, bridgedeck underside, front face and aft face) from hull panels, sheer curves and Json
 * settings, then joins the whole vessel. Build runs as one linear pipeline. It reads the Json
 * numbers and converts the centimetre lengths to mm, sorts hull panels into stem, transom and
 * inner/outer topside slots, and mirrors the outboard sheer across the plane Y = BCL/2 to get deck
 * rails. It then lofts a cambered deck and cuts panels against it, builds the underside inside a
 * loop that raises the clearance when needed, trims the deck front and End BD band, removes
 * topside pockets, and builds the aft face. The deck brep is replaced step by step, and res.Deck
 * is reassigned after each replacement. Most failures add a message and return the partly filled
 * Result at once. Construction curves collect in crvsOut and are copied to res.CrvsOut only at the
 * very end, so an early return carries no output curves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Hull + sheer rails + json -> TALTADOR.BdTrim panels.
    /// BCL and the other Json lengths are in CENTIMETRES - converted internally to mm.
    /// </summary>
    public static partial class HullBdTrimBuilder
    {
        // Json keys read here:
        // CoF / Curvature of Front F (default 0.96).
        // CoFFx (default 0.5).
        // Start BD Dist F (default 0.26) where the bridgedeck band starts, measured along the
        //   inside topside top edge / InterCrv from the bow.
        // End BD Dist F (default 0.96) same measure on the post-transom inside deck edge; 1 ends at the transom.
        // Fwd face Angle <deg> (default 0) used for the split-topside front face.
        // Height @ Centreline <cm>, Fore-aft Dist <cm>, Bridgedeck Clearance <cm>.
        // Hull fairing raises the sheer so the inner panel already projects through the
        // deck, so the panel is cut with the deck as supplied - no ExtendSrf and no lift.
        // Deck camber % is only used to report the reference lift (DkC%x BOA).
        public static Result Build(
            IList<IGH_Goo> hullGoos,
            IList<IGH_Goo> crvGoos,
            IList<string> jsonItems,
            double tolerance)
        {
            // The Result is created first so that every early return still hands back the messages
            // gathered so far; messages is the Result's own list, so adding to it writes straight
            // into the output.
            var res = new Result();
            var messages = res.Messages;

            var hulls = ToObjectList(hullGoos);
            var crvs = ToObjectList(crvGoos);
            var jsons = ToObjectListFromStrings(jsonItems);

            // Collects rails, hosts, seams and other construction curves in the order they are
            // made; only the valid ones are copied to the result after the join.
            var crvsOut = new List<object>();

            // A positive tolerance argument wins. Otherwise the active document's absolute
            // tolerance is used, floored at 0.01, and 0.01 applies when there is no document. For
            // example, a document tolerance of 0.001 gives 0.01. Whatever is picked is still
            // capped by MaxWorkingTolMm just below.
            double tol = tolerance > 0
                ? tolerance
                : (RhinoDoc.ActiveDoc != null
                    ? Math.Max(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance, 0.01)
                    : 0.01);
            if (RhinoDoc.ActiveDoc == null)
                messages.Add("No Rhino document — tolerance defaulted to 0.01 mm.");
            // Every later cut and intersection uses this capped tolerance, so a coarse model
            // tolerance cannot reach the stem and underside cuts.
            if (tol > MaxWorkingTolMm)
            {
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "Tolerance: document {0:G} mm - BdTrim cuts at {1:G} mm (the stem and underside cuts fail at coarser tolerances).",
                    tol, MaxWorkingTolMm));
                tol = MaxWorkingTolMm;
            }

            // jsonNums is the single list searched by every Json lookup that follows.
            var jsonNums = ToStringList(jsons, -1);
            double bcl;
            // BCL is the one required length; missing, zero or negative stops the build before any
            // geometry is made.
            if (!TryJsonNumber(jsonNums, "BCL multihull <cm>", out bcl) || bcl <= 0)
            {
                messages.Add("Json: \"BCL multihull <cm>\" missing or zero.");
                return res;
            }
            // The Json says centimetres; the model works in mm.
            bcl = CmToMm(bcl);

            double deckCamberPct;
            // Only the key's presence is checked; zero camber is allowed and later gives a zero
            // camber lift, which sets off the near-flat deck warning and the 1 mm floors.
            if (!TryJsonNumber(jsonNums, "Deck camber %", out deckCamberPct))
            {
                messages.Add("Json: \"Deck camber %\" missing.");
                return res;
            }

            // symY is the centreline: every mirror below uses the plane through (0, symY, 0) with
            // a Y normal. Example: BCL 600 cm becomes 6000 mm, so symY is 3000 and a panel near
            // Y=0 mirrors to near Y=6000.
            double symY = bcl * 0.5;
            // cof starts at 0.96 and scales both the bow blend rail and the UBC.
            double cof = 0.96, cofTmp;
            bool cofFound = TryJsonNumber(jsonNums, "Curvature of Front F", out cofTmp);
            if (cofFound)
                cof = cofTmp;
            // The long key wins when it is present and positive. The short "CoF" key is read only
            // when the long one is missing or not positive. Example: long key 0 with CoF 0.9 gives
            // 0.9, but long key 0 with no CoF leaves cof at 0.
            if ((!cofFound || cof <= 0) && TryJsonNumber(jsonNums, "CoF", out cofTmp))
                cof = cofTmp;
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Stage 1: Json BCL={0:F1} mm, Ym={1:F1}, DkC%={2:G}.",
                bcl, symY, deckCamberPct));

            // Slots for the panels to be classified; a "?" name means the slot was never filled,
            // and the stem warning near the end tests for that value.
            Brep stemTop = null, stemMid = null, transom = null, innerSrf = null;
            Brep outerTopside = null, outerLowerTo = null;
            Brep innerTopsideLower = null;
            string stemTopNm = "?", stemMidNm = "?", transomNm = "?", innerNm = "?";
            string outerToNm = "?", outerLwToNm = "?", innerLwToNm = "?";
            // Panel names come from the PnlNms overlay.
            List<string> panelOverlay = BuildPanelNameOverlay(hulls);

            // The split/unsplit choice, taken from the overlay names, later picks the underside
            // host (InterCrv or top edge), whether the front face is built, and the Stage 5
            // branch.
            bool splitTopside = HasSplitTopside(panelOverlay);
            // Name matching fills the topside slots first; the geometric fallbacks below only fill
            // what is still null.
            ResolveTopsidesByName(hulls, panelOverlay, symY,
                out innerSrf, out innerNm, out innerTopsideLower, out innerLwToNm,
                out outerTopside, out outerToNm, out outerLowerTo, out outerLwToNm);

            // With no hull list, stem, transom and the Y-centroid guesses are all skipped.
            if (hulls != null)
            {
                // Each entry is (panel, name, |centroid Y - symY|); the distance is the sort key
                // for the inner/outer topside guess.
                var maybe = new List<Tuple<Brep, string, double>>();
                List<string> stemSkipped = new List<string>();
                for (int i = 0; i < hulls.Count; i++)
                {
                    Brep b;
                    // Non-Brep items are skipped but the index i still runs over hulls, so overlay
                    // names stay aligned with their panels.
                    if (!TryBrep(hulls[i], out b)) continue;

                    // The transom test comes before the stem test; if several panels match the
                    // transom, the last one in the list is kept.
                    string nm = ResolvePanelName(i, panelOverlay, hulls[i], b);
                    if (IsTransomName(nm))
                    {
                        transom = b;
                        transomNm = nm;
                    }
                    else if (!string.IsNullOrEmpty(nm) && nm.IndexOf("Stem", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The order of the three tests decides the slot: a mid match wins, then
                        // the bottom-or-mid test skips the panel, and only then is it taken as the
                        // top stem. A stem-named panel matching none of them goes into no slot and
                        // not into maybe.
                        if (IsStemMid(nm))
                        {
                            stemMid = b;
                            stemMidNm = nm;
                        }
                        else if (IsStemBotOrMid(nm))
                            stemSkipped.Add(nm); // below deck, cannot host the deck cut
                        else if (IsStemTop(nm))
                        {
                            stemTop = b;
                            stemTopNm = nm;
                        }
                    }
                    else
                    {
                        // Panels that are neither stem nor transom become topside candidates; the
                        // inner topside faces the tunnel, so it should sit nearest the centreline.
                        var c = Centroid(b);
                        maybe.Add(new Tuple<Brep, string, double>(b, nm ?? "?", Math.Abs(c.Y - symY)));
                    }
                }

                if (stemSkipped.Count > 0)
                    messages.Add("Stem candidates ignored (below deck, cannot host the deck cut): "
                        + string.Join(", ", stemSkipped) + ".");

                // Inference runs only when no top stem was named, here with a Z floor of 0.
                // Because the unnamed stem was already added to maybe in the first pass, maybe is
                // rebuilt without the inferred stem and the transom.
                if (stemTop == null && hulls.Count > 0)
                {
                    int si = InferStemIndex(hulls, panelOverlay, transom, 0);
                    if (si >= 0 && TryBrep(hulls[si], out stemTop))
                    {
                        string nm = ResolvePanelName(si, panelOverlay, hulls[si], stemTop);
                        stemTopNm = string.IsNullOrEmpty(nm) ? "(inferred stem)" : nm + " (inferred stem)";
                        maybe.Clear();
                        for (int i = 0; i < hulls.Count; i++)
                        {
                            Brep b;
                            // This rebuild filters only by index and transom identity, so other
                            // stem-named panels become topside candidates here as well.
                            if (!TryBrep(hulls[i], out b) || i == si || b == transom) continue;
                            string rn = ResolvePanelName(i, panelOverlay, hulls[i], b);
                            maybe.Add(new Tuple<Brep, string, double>(b, rn ?? "?", Math.Abs(Centroid(b).Y - symY)));
                        }
                        messages.Add("Stem inferred: short X-span, forward, highest-Z panel — no Stem_Top name on PnlNms, so this is a guess.");
                    }
                }

                // This runs only when name matching found no inner topside. An ascending sort puts
                // the panel nearest the centreline first (inner). A descending sort puts the
                // farthest first (outer), which replaces any outer topside found by name.
                if (innerSrf == null && maybe.Count > 0)
                {
                    maybe.Sort((a, b) => a.Item3.CompareTo(b.Item3));
                    innerSrf = maybe[0].Item1;
                    innerNm = maybe[0].Item2 + " (Y-centroid guess)";
                    if (maybe.Count > 1)
                    {
                        maybe.Sort((a, b) => b.Item3.CompareTo(a.Item3));
                        outerTopside = maybe[0].Item1;
                        outerToNm = maybe[0].Item2 + " (Y-centroid guess)";
                    }
                    messages.Add("No Topside_S/Topside_P on PnlNms — inner/outer taken from the Y-centroid sort, which cannot separate a split hull's upper and lower panels.");
                }
            }

            // A split topside without a named inner lower panel: look for it.
            Brep innerTopsideFound;
            string innerLwFoundNm;
            // The lower inner panel is searched for only when the topside is split and name
            // matching gave none.
            if (splitTopside && innerTopsideLower == null
                && TryFindInnerLowerTopside(hulls, panelOverlay, symY, tol,
                    out innerTopsideFound, out innerLwFoundNm))
            {
                innerTopsideLower = innerTopsideFound;
                innerLwToNm = innerLwFoundNm;
            }

            messages.Add(splitTopside
                ? "Split topside: upper = " + innerNm + ", lower = " + innerLwToNm + ", stem lower = " + stemMidNm + "."
                : "Unsplit topside: one inner panel, TopsSL and StemM stay empty.");
            // The lower stem is carried onto StemM as supplied; it is never cut.
            if (stemMid != null) res.StemM = stemMid;

            if (stemTop != null)
                messages.Add("Stem: " + stemTopNm + ".");
            else
                messages.Add("No Stem_Top on HulPnl1 — wire Stem_Top or fix PnlNms alignment. Forward reach taken from sheer bow X only.");

            if (transom != null)
                messages.Add("Transom: " + transomNm + " (fair-hull panel — top extended through deck if needed, then deck and transom split on the intersection seam at Stage 2b).");
            else
                messages.Add("No Transom on HulPnl1 — aft end stays open. Wire TranPn from Hull Fairing.");

            if (innerSrf != null) messages.Add("Inner topside (ExtendSrf target): " + innerNm + ".");
            if (outerTopside != null) messages.Add("Outboard topside (sheer fallback): " + outerToNm + ".");
            if (outerLowerTo != null) messages.Add("Outboard lower topside: " + outerLwToNm + ".");

            // The sheer rails on Crvs are resolved once; the later picks (outboard, inner,
            // InterCrv, chines) all read from this one set.
            SheerRails rails = ResolveSheers(crvs, messages);
            // The outboard sheer is the deck's outer rail; when no rails are wired, the outer
            // topside's highest naked edge is used instead.
            Curve outRail = PickOutboardSheer(rails, symY);
            if (outRail == null && outerTopside != null)
            {
                outRail = HighestNakedEdge(outerTopside);
                if (outRail != null) messages.Add("Sheer rails not wired — using outer topside top naked edge.");
            }
            // Without an outboard rail there is no deck, so the build stops here.
            if (outRail == null)
            {
                messages.Add("Cannot pick outboard sheer — wire Sheer_S/P on Crvs or pass topside panels.");
                return res;
            }

            crvsOut.Add(outRail.DuplicateCurve());
            // span is twice the distance from the outboard rail to the centreline, which is the
            // beam across both hulls. Example: symY 3000 and rail mean Y -200 give 6400. That
            // passes the 0.6 x BCL = 3600 test, while a rail at Y 2000 gives 2000 and is rejected
            // as a single demihull.
            double outY = MeanY(outRail);
            double span = 2.0 * Math.Abs(outY - symY);
            if (span < bcl * 0.6)
            {
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "Outboard span {0:F0} mm — one demihull, not cat (need span across Y={1:F0}).",
                    span, symY));
                return res;
            }
            // Example: 3% of a 6400 mm span gives 192 mm. The value is not applied to the deck
            // surface; it sets the aft rail extension, the transom trim lift and the deck mid
            // height.
            double camberLift = deckCamberPct / 100.0 * span;
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Lift ref = DkC%xBOA = {0:G}% x {1:F0} = {2:F1} mm — deck camber rise at CL (reported only; panels are not lifted).",
                deckCamberPct, span, camberLift));

            // Mirroring the outboard sheer puts the copy on the opposite demihull's outboard side,
            // so the two rails bound a deck that spans both hulls.
            Curve inRailMirror = outRail.DuplicateCurve();
            inRailMirror.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
            crvsOut.Add(inRailMirror.DuplicateCurve());

            // Spanning deck rails, extended forward past the stem and aft past the transom.
            double stemSheerMinX; string stemForwardBasis;
            // The bow reach comes from the stem's deck-level X when that can be found; otherwise
            // from the stem/sheer minimum X.
            if (!TryStemDeckBowX(stemTop, outRail, tol, out stemSheerMinX, out stemForwardBasis))
            {
                stemSheerMinX = ForwardReachMm(stemTop, outRail);
                stemForwardBasis = "sheer/stem min-X reach";
            }
            // A reach below tolerance would give no forward extension, so the build stops.
            if (stemSheerMinX < tol)
            {
                messages.Add("Forward X reach is zero — check stem and sheer geometry.");
                return res;
            }
            // The forward extension is proportional to the reach, so a 1000 mm reach extends the
            // rails 1000 x DeckFwdExtendFactor mm past the bow.
            double deckFwdExtendMm = stemSheerMinX * DeckFwdExtendFactor;
            Curve deckOut = ExtendRailForward(outRail, deckFwdExtendMm, tol);
            Curve deckIn = ExtendRailForward(inRailMirror, deckFwdExtendMm, tol);
            // Taken before the aft extension, so stationAftX marks the transom station and not the
            // overshoot. It is later the fallback deck trim X, the topside trim X and the aft
            // limit for End BD.
            double stationAftX = ResolveAftX(deckOut, deckIn, null);
            // The aft overshoot equals the camber lift, floored at 1 mm: 192 mm in the example
            // above, and 1 mm for a flat deck, so the deck still crosses the transom.
            double deckAftExtend = Math.Max(camberLift, 1.0);
            deckOut = ExtendRailAft(deckOut, deckAftExtend, tol);
            deckIn = ExtendRailAft(deckIn, deckAftExtend, tol);
            crvsOut.Add(deckOut.DuplicateCurve());
            crvsOut.Add(deckIn.DuplicateCurve());
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck rails extended forward {0:F0} mm ({1:G} x {2} mm from {3}). FwdExt pin ignored in Stage 1.",
                deckFwdExtendMm, DeckFwdExtendFactor, stemSheerMinX, stemForwardBasis));
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck rails extended aft {0:F1} mm past the transom station X={1:F0} mm so the deck/transom trim is not edge-on-edge.",
                deckAftExtend, stationAftX));

            // Unlike stationAftX, this is taken from the extended rails and with the stem passed
            // in; it feeds the deck loft and every UBC build.
            double deckAftX = ResolveAftX(deckOut, deckIn, stemTop);
            // Example: cof 0.96 gives a blend factor of 0.42 x 0.96 = 0.4032 for the bow tip rail.
            Curve bowTipBlendRail = BuildBowTipSheerBlend(deckOut, deckIn, 0.42 * cof, messages);
            crvsOut.Add(bowTipBlendRail.DuplicateCurve());

            // The deck is lofted between the extended outer rail, its mirror and the bow blend; a
            // null result stops the build before any panel is cut.
            Brep deck = BuildCamberedDeck(
                deckOut, deckIn, bowTipBlendRail, deckCamberPct, deckAftX, symY, tol, messages);
            if (deck == null)
            {
                messages.Add("Spanning deck build failed.");
                return res;
            }
            res.Deck = deck;
            LogDeckTopology(messages, deck);
            // The deck box is used for the log line and for the stem height test below.
            BoundingBox db = deck.GetBoundingBox(true);
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Deck bbox: X={0:F0}..{1:F0} Y={2:F0}..{3:F0} Z={4:F0}..{5:F0} mm.",
                db.Min.X, db.Max.X, db.Min.Y, db.Max.Y, db.Min.Z, db.Max.Z));
            if (camberLift < 1.0)
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "Deck camber lift {0:F1} mm is under {1:F0} mm — a near-flat deck sits at sheer height, so the deck cut may find no intersection.",
                    camberLift, 1.0));

            // A stem whose top is more than tol below the deck's lowest point cannot be cut by the
            // deck, so it is dropped and inferred again, this time with the deck minimum Z as the
            // floor.
            if (stemTop != null)
            {
                BoundingBox sb = stemTop.GetBoundingBox(true);
                if (sb.IsValid && sb.Max.Z < db.Min.Z - tol)
                {
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "Stem {0} Max.Z={1:F0} mm is below deck Min.Z={2:F0} mm — not Stem_Top, clearing stem.",
                        stemTopNm, sb.Max.Z, db.Min.Z));
                    stemTop = null;
                }
            }
            if (stemTop == null && hulls != null && hulls.Count > 0)
            {
                int si = InferStemIndex(hulls, panelOverlay, transom, db.Min.Z);
                Brep b;
                if (si >= 0 && TryBrep(hulls[si], out b))
                {
                    stemTop = b;
                    // If the resolver returns null, the concatenation leaves just the suffix as
                    // the name.
                    stemTopNm = ResolvePanelName(si, panelOverlay, hulls[si], b) + " (inferred after deck Z check)";
                    messages.Add("Stem re-inferred above deck Min.Z after Stage 1 deck build.");
                }
            }

            // res.Deck is already set, so even this early return delivers the deck.
            if (innerSrf == null)
            {
                messages.Add("No inner topside — nothing to cut with the deck.");
                return res;
            }

            // Hull fairing already raised the inner sheer, so the inner panel pokes through the
            // deck: cut it with the deck as supplied - no ExtendSrf, no landing lift.
            Brep innerCut = innerSrf.DuplicateBrep();
            messages.Add(innerNm + ": cut with the deck as supplied — no ExtendSrf/lift. Hull fairing raises the sheer for bridgedeck clearance, so the panel must already project through the deck.");
            // The cut inner topside becomes TopsS; it is also the host for the front face, the End
            // BD edge and the Stage 5 pocket removal.
            Brep topSHost = TrimWithDeck(innerCut, deck, tol, messages, crvsOut, innerNm + " top-trim");
            res.TopsS = topSHost;
            LogPanelTopology(messages, innerNm + " after deck cut", topSHost);

            // The lower inner panel sits below the deck, so it is copied without a cut.
            Brep topSLLow = innerTopsideLower != null ? innerTopsideLower.DuplicateBrep() : null;
            if (topSLLow != null)
            {
                res.TopsSL = topSLLow;
                messages.Add(innerLwToNm + ": below the deck, carried without a deck cut.");
                LogPanelTopology(messages, innerLwToNm + " as supplied", topSLLow);
            }

            // Stays null unless the deck cut actually changed the stem; Stage 4b then finds no
            // stem trim edge, and Stage 6 raises a warning.
            Brep stemTopOut = null;
            if (stemTop != null)
            {
                Brep stemCut = stemTop.DuplicateBrep();
                Brep stemTrim = TrimWithDeck(stemCut, deck, tol, messages, crvsOut, stemTopNm + " top-trim");
                // Reference equality with the input is the no-cut signal here: an unchanged panel
                // is kept off StemT.
                if (stemTrim == stemCut)
                {
                    messages.Add(stemTopNm + ": deck cut did not happen — StemT output left null so the Stage 4 deck-front chain is not built from an untrimmed panel.");
                }
                else
                {
                    stemTopOut = stemTrim;
                    res.StemT = stemTrim;
                }
            }
            else messages.Add("No Stem_Top — StemT output left null.");

            if (stemMid != null) messages.Add(stemMidNm + ": below the deck, carried untouched onto StemM.");

            // ------------------------------------------------------------------
            // Stage 3 BUS (Bridgedeck Underside)
            //   Reference Pt: inboard host on the inner topside top edge (unsplit) or the
            //   InterCrv (split), at Start BD Dist F from the bow.
            //   UBC Pt 3 = host at Y=BCL/2, raised by Height @ Centreline and moved aft by
            //   Fore-aft Dist. The BUS ends on the inner topsides by construction.
            // ------------------------------------------------------------------
            double jClearance = TryJsonCm(jsonNums, "Bridgedeck Clearance <cm>", "Bridgedeck Clearance");
            // Each length is read under its "<cm>" key or its bare key, and the Stage 3 message
            // reports the values as mm. A missing clearance comes back as zero or less and stops
            // the build below.
            double jHcl = TryJsonCm(jsonNums, "Height @ Centreline <cm>", "Height @ Centreline");
            double jFad = TryJsonCm(jsonNums, "Fore-aft Dist <cm>", "Fore-aft Dist");
            double jCoFFx;
            // CoFFx defaults to 0.5 and, with CoF, shapes the UBC; the UBC error message warns
            // that the two must not make interior control points coincide.
            double cofFx = TryJsonNumber(jsonNums, "CoFFx", out jCoFFx) ? jCoFFx : 0.5;
            int tunnelFlattening = ReadTunnelFlattening(jsonNums, messages);
            double jStartBd = TryJsonFactor(jsonNums, "Start BD Dist F", 0.26);
            bool jEndBdWasValid;
            // The flag records whether the Json value was used; it only changes message wording.
            double jEndBd = TryJsonFactorEndBd(jsonNums, "End BD Dist F", 0.96, out jEndBdWasValid);
            // Clearance is required for the UBC. This return comes after the deck, stem and
            // topside outputs are already set.
            if (jClearance <= 0)
            {
                messages.Add("Json: \"Bridgedeck Clearance <cm>\" missing or zero — cannot build UBC.");
                return res;
            }
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Stage 3 prep: clearance={0:F0} mm, H@CL={1:F0} mm, fore-aft={2:F0} mm, StartBD={3:G}, EndBD={4:G} ({5}), CoFFx={6:G}, CoF={7:G}.",
                jClearance, jHcl, jFad, jStartBd, jEndBd, jEndBdWasValid ? "Json" : "default 0.96", cofFx, cof));

            // Stage 2b: the fair-hull transom lands on the deck seam, not past it.
            Brep transomCutDisplay = null;
            // True only when the seam trim of transom and deck succeeds; otherwise the deck is
            // trimmed at the station X below.
            bool transomDeckCutFound = false;
            if (transom != null)
            {
                Brep transomCutBrep = transom.DuplicateBrep();
                Brep deckForTransom = deck;
                // The same 1 mm floor as the aft rail extension.
                double deckCamberLift = Math.Max(camberLift, 1.0);
                // Both breps are passed by ref and may be replaced; the deck copy is adopted only
                // when the seam cut reports success.
                transomDeckCutFound = TrimHullTransomAndDeck(
                    ref transomCutBrep, ref deckForTransom, deckCamberLift, symY, tol,
                    messages, crvsOut, transomNm);
                if (transomDeckCutFound)
                {
                    transomCutDisplay = transomCutBrep;
                    deck = deckForTransom;
                    res.Deck = deck;
                    LogDeckTopology(messages, deck);
                    LogBrepBox(messages, transomNm + " (deck seam trim)", transomCutDisplay);
                    LogBrepBox(messages, "Deck (aft trimmed on transom seam)", deck);
                }
                else
                {
                    // The fallback trims only the transom against the unchanged deck; the flag
                    // stays false, so the deck is still notched at the station below.
                    Brep transomCut = TrimWithDeck(transomCutBrep, deck, tol, messages,
                        crvsOut, transomNm + " deck-trim (fallback)");
                    if (transomCut == transomCutBrep)
                        messages.Add(transomNm + ": deck cut did not happen — extend+seam and direct intersection both failed; the aft end stays open.");
                    else
                        transomCutDisplay = transomCut;
                }
            }

            // A null notch result leaves the deck as it was.
            if (!transomDeckCutFound)
            {
                Brep deckAftNotched = TrimDeckAtTransom(deck, stationAftX, tol, messages);
                if (deckAftNotched != null)
                {
                    deck = deckAftNotched;
                    res.Deck = deck;
                    LogDeckTopology(messages, deck);
                    LogBrepBox(messages, "Deck (aft trimmed to transom station)", deckAftNotched);
                }
            }
            messages.Add(splitTopside
                ? "Split topside — BUS host/trim uses InterCrv + lower inner panels."
                : "Unsplit topside — BUS host = extended " + innerNm + " top edge @ Start BD Dist F (not InterCrv).");

            // Topside host edge — split topside uses InterCrv + lower inner panels;
            // unsplit uses the inner top naked edge @ Start BD Dist F.
            Curve hostCut = null;
            Brep hostPortInrBrep = null, hostStbdInrBrep = null;
            // A split topside hosts the underside on the inner InterCrv, and its side hosts are
            // the lower inner panel and its mirror; either one missing stops the build.
            if (splitTopside)
            {
                Curve hostInter = PickInnerInterCrv(rails, symY);
                if (hostInter == null)
                {
                    messages.Add("Split topside but no InterCrv on Crvs — wire InterCrv_S/P.");
                    return res;
                }
                hostCut = hostInter;
                messages.Add("BUS host: inner InterCrv (split topside).");
                if (topSLLow == null)
                {
                    messages.Add("Split topside but no inner lower panel (Topside_SL/PL) on HulPnl1.");
                    return res;
                }
                hostPortInrBrep = topSLLow.DuplicateBrep();
                hostStbdInrBrep = topSLLow.DuplicateBrep();
                hostStbdInrBrep.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
            }
            else
            {
                // An unsplit topside hosts the underside on the top edge of innerCut, the copy
                // handed to the deck trim: the horizontal top edge if found, else the highest
                // naked edge.
                hostCut = PickHorizontalTopEdge(innerCut, tol);
                if (hostCut == null) hostCut = HighestNakedEdge(innerCut);
                if (hostCut == null)
                {
                    messages.Add("Extended " + innerNm + " has no top edge for BUS host.");
                    return res;
                }
                messages.Add("BUS host: " + innerNm + " top naked edge as supplied (hull-fairing raised sheer).");
                hostPortInrBrep = innerCut.DuplicateBrep();
                hostStbdInrBrep = innerCut.DuplicateBrep();
                hostStbdInrBrep.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
            }

            // Host Crv runs bow -> stern.
            hostCut = EnsureBowToStern(hostCut);
            // The mirrored host is built from the bow-to-stern host curve.
            Curve hostMirror = hostCut.DuplicateCurve();
            hostMirror.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
            EnsureBowToStern(hostMirror);

            crvsOut.Add(hostCut.DuplicateCurve());

            // Reference Pt at Start BD Dist F along the host Crv (bow=0).
            Point3d hostR;
            // Per the key description, the reference point lies Start BD Dist F along the host
            // from the bow. With the default 0.26 on a 9000 mm host it is about 2340 mm back from
            // the bow tip.
            if (!TryPointAlongFromBow(hostCut, jStartBd, tol, out hostR))
            {
                messages.Add("Could not sample inner host at Start BD Dist F from the bow.");
                return res;
            }
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Start BD Dist F={0:G} → host {1:F0},{2:F0},{3:F0} mm on {4}.",
                jStartBd, hostR.X, hostR.Y, hostR.Z,
                splitTopside ? "InterCrv" : "extended topside top"));

            // End BD Dist F: F=1 is the transom station, F<1 is a point on the post-transom
            // inside deck edge, between Start BD and the transom station.
            Brep topsCutUpper = topSHost.DuplicateBrep();
            // Keeps the bow side of the station X on a copy of TopsS, so the End BD edge is
            // sampled forward of the transom; a null result keeps the untrimmed copy.
            Brep topsideCutResult = TrimBrepKeepBow(topsCutUpper, stationAftX, tol, messages, innerNm);
            if (topsideCutResult != null)
                topsCutUpper = topsideCutResult;
            // The End BD edge is tried in order: the deck seam, then the horizontal top edge, then
            // the highest naked edge.
            Curve endBdEdge = DeckTrimEdge(topsCutUpper, deck, tol, messages,
                innerNm + " post-transom");
            if (endBdEdge == null) endBdEdge = PickHorizontalTopEdge(topsCutUpper, tol);
            if (endBdEdge == null) endBdEdge = HighestNakedEdge(topsCutUpper);
            endBdEdge = EnsureBowToStern(endBdEdge);
            if (endBdEdge != null && endBdEdge.IsValid)
                crvsOut.Add(endBdEdge.DuplicateCurve());

            // NaN means "no End BD station"; every check below either sets a valid X or leaves it
            // NaN.
            double endBdX = double.NaN;
            // F at 1 (within 1e-9) or above snaps to the transom station, but only when Start BD
            // lies forward of it by more than tol.
            if (jEndBd >= 1.0 - 1e-9)
            {
                if (hostR.X < stationAftX - tol)
                {
                    endBdX = stationAftX;
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "End BD Dist F=1 → station X={0:F0} mm (transom); no BDt — trouser closes on hull transom.",
                        stationAftX));
                }
                else
                    messages.Add("End BD Dist F=1 but Start BD is at or aft of the transom — End BD ignored.");
            }
            else if (endBdEdge != null && endBdEdge.IsValid
                && TryPointAlongFromBowEndBd(endBdEdge, jEndBd, tol, out Point3d endBdPt))
            {
                // A sampled X must lie more than tol aft of Start BD and more than tol forward of
                // the station. Example: Start 2340 and station 9000 accept X 8700 but reject 2000
                // and 9000.
                endBdX = endBdPt.X;
                if (endBdX <= hostR.X + tol)
                {
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "End BD X={0:F0} mm on post-transom edge is not aft of Start BD X={1:F0} mm — ignored.",
                        endBdX, hostR.X));
                    endBdX = double.NaN;
                }
                else if (endBdX >= stationAftX - tol)
                {
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "End BD X={0:F0} mm is at or aft of transom station X={1:F0} mm — ignored.",
                        endBdX, stationAftX));
                    endBdX = double.NaN;
                }
                else
                {
                    var eb = endBdEdge.GetBoundingBox(true);
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "End BD Dist F={0:G} ({1}) on post-transom {2} edge → X={3:F0} mm (edge X={4:F0}..{5:F0}, Start BD X={6:F0}, transom X={7:F0}).",
                        jEndBd, jEndBdWasValid ? "Json" : "default", innerNm, endBdX,
                        eb.Min.X, eb.Max.X, hostR.X, stationAftX));
                }
            }
            else
            {
                messages.Add("End BD: could not sample End BD Dist F on the post-transom inner deck edge — BUS and deck fall back to the hull transom station.");
            }

            // A valid X turns the band on. Only the F=1 path can land at the station, and that
            // case closes the trouser on the hull transom. Any other valid X is a tunnel end,
            // which needs the deck notch and the BDt.
            bool endBdBandActive = !double.IsNaN(endBdX);
            bool endBdAtTransom = endBdBandActive && endBdX >= stationAftX - tol;
            bool endBdTunnelEnd = endBdBandActive && !endBdAtTransom;

            // UBC references in Rhino space (Y=symY plane).
            Point3d p0 = new Point3d(hostR.X, symY, hostR.Z);
            // P3 is the host point moved onto the centreline plane, then moved aft by the fore-aft
            // distance and up by the height at centreline. Example: host (2340, 250, 900),
            // fore-aft 300 and height 200 give (2640, 3000, 1100).
            Point3d ubcP3 = new Point3d(p0.X + jFad, symY, p0.Z + jHcl);
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "UBC P4: host {0:F0},{1:F0},{2:F0} → Y=BCL/2 → +{3:F0} UP / +{4:F0} aft = {5:F0},{6:F0},{7:F0}.",
                hostR.X, hostR.Y, hostR.Z, jHcl, jFad, ubcP3.X, ubcP3.Y, ubcP3.Z));

            // The inner chines are used only by the floor deficit check in the loop below.
            List<Curve> innerChineCrvs = PickInnerChines(rails, hostCut, symY);
            Curve ubc = null;
            Brep bds = null;
            Curve tunnelTopBusCrv = null;
            // The arc lift is 12% of BCL with a 500 mm floor: BCL 6000 gives 720 mm. The same
            // value is passed to the front face.
            double ubcArcLift = Math.Max(500.0, bcl * 0.12);
            // The underside is cut aft at the End BD X when the band is on, else at the deck aft
            // X.
            double ubcAftX = endBdBandActive ? endBdX : deckAftX;
            int busAttempts = 0;
            // Each pass builds the UBC and the loft, trims the aft end, and measures how far the
            // floor sits below the inner chine. It stops when the deficit is within tol or after
            // four raises, so it makes at most five builds.
            for (;;)
            {
                // The UBC is rebuilt every pass because jClearance grows between passes.
                ubc = BuildUbc(
                    deckAftX, ubcP3, symY, jClearance, cof, cofFx, messages, crvsOut);
                if (ubc == null)
                {
                    messages.Add("UBC failed (check CoFFx vs CoF — interior CPs must not coincide).");
                    return res;
                }

                bds = BuildBusLoft(ubc, hostR, ubcP3, hostPortInrBrep, hostStbdInrBrep,
                    symY, jFad, jHcl, tunnelFlattening, ubcArcLift, tol, messages, crvsOut,
                    out tunnelTopBusCrv, PickInnerSheer(rails, symY),
                    PickInnerInterCrv(rails, symY));
                if (bds == null)
                {
                    messages.Add("BUS loft failed (port edge, centre, starboard edge).");
                    return res;
                }

                // The arcs end on the inner topsides by construction, so the BUS is only cut
                // down at its aft end.
                Brep bdsTrim = TrimBrepKeepBow(bds, ubcAftX, tol, messages,
                    endBdBandActive ? "BUS EndBD" : "BUS transom");
                // A failed aft trim keeps the uncut loft.
                if (bdsTrim != null) bds = bdsTrim;

                // The clearance is raised at most four times.
                if (busAttempts >= 4 || hostPortInrBrep == null)
                    break;

                // The deficit is measured only over the band from Start BD X to the aft trim X;
                // the out value gives the X of the reported spot.
                double deficit = BusFloorDeficit(bds, hostPortInrBrep, innerChineCrvs,
                    hostR.X, ubcAftX, symY, tol, out double deficitXCheck);
                if (deficit <= tol)
                    break;

                // The raise adds the chine margin to the deficit, so a 40 mm deficit raises the
                // clearance by 40 + BusChineMarginMm.
                double landLift = deficit + BusChineMarginMm;
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "BUS below the inner chine: {0:F0} mm too low at X={1:F0} mm (floor = Max(inner chine, topside bottom) + {2:F0} mm) - clearance raised {3:F0} -> {4:F0} mm.",
                    deficit, deficitXCheck, BusChineMarginMm,
                    jClearance, jClearance + landLift));

                // The raised clearance carries on to the deck notch and the BDt, not just the next
                // loop pass.
                jClearance += landLift;
                busAttempts++;
            }

            LogBrepBox(messages, endBdBandActive ? "BUS (EndBD aft, StartBD fwd)" : "BUS (transom aft, StartBD fwd)", bds);

            // Notch the deck for the tunnel at the End BD station.
            Curve brdgBandLeadMid = null;
            // Only a tunnel-end band notches the deck. The cutters are the uncut inner topside and
            // its mirror, and the lead-edge curve that comes out is reused by the BDt.
            if (endBdTunnelEnd)
            {
                Brep creases = innerSrf.DuplicateBrep();
                Brep creasesMirror = creases.DuplicateBrep();
                creasesMirror.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
                Brep deckEndBandNotched = NotchDeckAtEndBd(
                    deck, creases, creasesMirror, endBdX, symY, jClearance, tol, messages,
                    crvsOut, out brdgBandLeadMid);
                if (deckEndBandNotched != null && deckEndBandNotched.IsValid)
                {
                    deck = deckEndBandNotched;
                    res.Deck = deck;
                    LogDeckTopology(messages, deck);
                    LogBrepBox(messages, "Deck (tunnel notched at End BD)", deck);
                }
            }

            if (hostPortInrBrep == null && hostStbdInrBrep == null)
            {
                messages.Add("No topside panels for BUS trim — outputting untrimmed sweep.");
                res.BDundr = bds;
                return res;
            }
            messages.Add("BUS ends on the inner topsides by construction — no trim to the panels.");
            res.BDundr = bds;
            LogBrepBox(messages, "BUS (pre deck cut)", bds);
            // On a split hull the underside must reach the lower inner panel; no intersection only
            // adds a warning, and the build goes on.
            if (splitTopside && topSLLow != null && bds != null)
            {
                Point3d[] busProbeIx;
                if (!Intersection.BrepBrep(bds, topSLLow, tol, out Curve[] preDeckCx, out busProbeIx)
                    || preDeckCx == null || preDeckCx.Length == 0)
                {
                    BoundingBox hostB = hostCut.GetBoundingBox(true);
                    messages.Add(string.Format(CultureInfo.InvariantCulture,
                        "WARNING: the bridgedeck underside never reaches {0} - it stays above the InterCrv (InterCrv Z {1:F0}..{2:F0} mm, BUS lowest Z {3:F0} mm). The underside starts at the InterCrv and must run downward: lower Bridgedeck Clearance.",
                        innerLwToNm, hostB.Min.Z, hostB.Max.Z, bds.GetBoundingBox(true).Min.Z));
                }
            }

            // ------------------------------------------------------------------
            // Stage 4a: bridgedeck front face (BUS_F, split topside only) and the BUS bow cut.
            // ------------------------------------------------------------------
            double busBowX = Math.Min(ubc.PointAtStart.X, ubc.PointAtEnd.X);
            Brep brdgFront = null;
            // The front face is cut against the deck-trimmed inner topside and its mirror.
            Brep bdfHost = topSHost;
            Brep bdfHostMirror = null;
            if (bdfHost != null)
            {
                bdfHostMirror = bdfHost.DuplicateBrep();
                bdfHostMirror.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
            }
            Brep bdfChamferSeg = null;
            bool busBowCut = false;
            bool brdgFrontSplitHalf = false;
            if (splitTopside)
            {
                // The face angle defaults to 0 when the key is absent.
                double fwdFaceAngleDeg = TryJsonNumber(jsonNums, "Fwd face Angle <deg>", out double fwdFaceAngleJson)
                    ? fwdFaceAngleJson : 0;
                List<Brep> bdfAllPieces;
                brdgFront = BuildBrdgFront(
                    bds, deck, bdfHost, bdfHostMirror,
                    fwdFaceAngleDeg,
                    symY, ubcArcLift, tol, messages, crvsOut,
                    out bdfChamferSeg,
                    out bdfAllPieces);
                // With several pieces, the one whose centroid Y is nearest the host point's Y is
                // kept. brdgFrontSplitHalf tells the whole-boat step to mirror it instead of
                // treating it as a full-width face.
                if (bdfAllPieces.Count > 1)
                {
                    Brep bdfPickBest = null;
                    double bdfPickBestCy = double.PositiveInfinity;
                    foreach (Brep bdfCandidate in bdfAllPieces)
                    {
                        Point3d bdfCenB = Centroid(bdfCandidate);
                        double bdfY = Math.Abs(bdfCenB.Y - hostR.Y);
                        if (bdfY < bdfPickBestCy) { bdfPickBestCy = bdfY; bdfPickBest = bdfCandidate; }
                    }
                    if (bdfPickBest != null)
                    {
                        brdgFront = bdfPickBest;
                        brdgFrontSplitHalf = true;
                        messages.Add(string.Format(CultureInfo.InvariantCulture,
                            "BUS_F: {0} piece(s) - the tunnel middle needs none, so the face is one panel per hull; carrying the A-side piece and mirroring it.",
                            bdfAllPieces.Count));
                    }
                }
                // Without a front face the Stage 4b chain has no middle segment, so the build
                // stops here.
                if (brdgFront == null)
                {
                    messages.Add("Stage 4a: BUS_F failed — the tunnel mouth stays open and the deck front chain has no middle segment, so Stage 4b is skipped.");
                    return res;
                }
                res.BDfrnt = brdgFront;
                LogBrepBox(messages, "BUS_F", brdgFront);
                // The underside's bow is cut at the forward end of the UBC (the smaller X of its
                // two ends); busBowCut records success for the mouth-edge join.
                Brep bdfTunnelTipTrim = CutBusBowWithDeckSurface(bds, deck, busBowX, tol, messages, crvsOut);
                if (bdfTunnelTipTrim != null)
                {
                    bds = bdfTunnelTipTrim;
                    res.BDundr = bds;
                    busBowCut = true;
                    LogBrepBox(messages, "BUS (bow cut, split hull)", bds);
                }
            }
            else
            {
                Brep bdfTunnelTipTrim = CutBusBowWithDeckSurface(bds, deck, busBowX, tol, messages, crvsOut);
                if (bdfTunnelTipTrim != null)
                {
                    bds = bdfTunnelTipTrim;
                    res.BDundr = bds;
                    LogBrepBox(messages, "BUS (bow cut)", bds);
                }
            }

            // The middle link of the deck-front chain is the front face on a split hull and the
            // underside itself otherwise.
            Brep stemOut = splitTopside ? brdgFront : bds;
            string stemOutNm = splitTopside ? "BUS_F" : "BUS";

            // Three deck seams form the chain: stem, inner topside and middle link. The stem seam
            // comes from stemTopOut, so a failed stem cut leaves it missing.
            Curve stemTeMid = DeckTrimEdge(stemTopOut, deck, tol, messages, stemTopNm);
            // This seam is only reported through its end points; it is not part of the trim chain.
            Curve stemTeSheer = StemSheerProfileSeam(stemTop, outRail, tol, messages, stemTopNm);
            if (stemTeSheer != null)
                ReportStemSeamEndpoints(stemTeSheer, outRail,
                    PickInboardSheer(rails, symY), tol, messages, stemTopNm);
            Curve topsTe = DeckTrimEdge(topSHost, deck, tol, messages, innerNm);
            Curve stemOutTe = DeckTrimEdge(stemOut, deck, tol, messages,
                stemOutNm);

            // Split hull with a bow-cut BUS: join BUS_F's deck edge with the BUS deck seam
            // into one mouth edge when that makes it longer.
            if (splitTopside && busBowCut && bds != null)
            {
                // The join tolerance is ten times tol with a 1 mm floor (tol 0.01 gives 1 mm). The
                // joined curve replaces the face seam only when it is longer by more than tol.
                Curve busSeamC = DeckTrimEdge(bds, deck, tol, messages, "BUS");
                if (busSeamC != null && busSeamC.IsValid && stemOutTe != null)
                {
                    Curve[] mouthParts = new Curve[]
                    {
                        stemOutTe.DuplicateCurve(), busSeamC.DuplicateCurve()
                    };
                    Curve[] mouthJoin = Curve.JoinCurves(mouthParts, Math.Max(tol * 10.0, 1.0));
                    Curve mouthEdge = LongestCurve(mouthJoin);
                    if (mouthEdge != null && mouthEdge.GetLength() > stemOutTe.GetLength() + tol)
                    {
                        messages.Add(string.Format(CultureInfo.InvariantCulture,
                            "Mouth edge: BUS_F deck seam {0:F0} mm + BUS deck seam {1:F0} mm joined → {2:F0} mm.",
                            stemOutTe.GetLength(), busSeamC.GetLength(), mouthEdge.GetLength()));
                        stemOutTe = mouthEdge;
                    }
                }
            }

            // With any seam missing, the deck keeps the transom and notch trims already applied
            // and the front is left on.
            if (stemTeMid == null || topsTe == null || stemOutTe == null)
            {
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "Stage 4b: deck trim edge missing (StemTE={0}, TopsTE={1}, {2}TE={3}) — deck left untrimmed.",
                    stemTeMid != null, topsTe != null, stemOutNm, stemOutTe != null));
                return res;
            }

            // A null result was already reported inside the split, so the return adds no message.
            Curve topsSwp = SplitTopEdgeAtBus(topsTe, stemOutTe,
                stemOutNm, tol, messages);
            if (topsSwp == null)
                return res; // already reported

            // ------------------------------------------------------------------
            // Stage 4b: deck front discard along the StemTE / TopsSwp / mouth chain.
            // ------------------------------------------------------------------
            double deckMidH = Math.Max(500.0, deckCamberPct / 100.0 * span);
            // Example: BCL 6000 gives a mid extension of 900 mm, and a 192 mm camber lift gives a
            // mid height of 500 mm through its floor.
            double deckMidExt = Math.Max(800.0, bcl * 0.15);
            Brep deckTrimmed = TrimDeckFrontWithChain(
                deck, stemTeMid, topsSwp, stemOutTe, symY, deckMidExt, deckMidH, tol,
                messages, crvsOut);
            if (deckTrimmed == null)
                return res;

            deck = deckTrimmed;
            res.Deck = deck;
            LogDeckTopology(messages, deck);
            LogBrepBox(messages, "Deck (front discarded)", deck);

            // Stage 5 needs an End BD station; without one the result ends with the front-trimmed
            // deck.
            if (!endBdBandActive)
            {
                messages.Add("Stage 5: no valid End BD station — BDt and pocket removal skipped.");
                return res;
            }

            // ------------------------------------------------------------------
            // Stage 5: pocket removal + BDt
            //   Split topside: TopsS loses the tunnel band, TopsSL loses its pocket.
            //   Unsplit: single TopsS pocket removal.
            //   End BD at transom: no BDt; the trouser closes on the hull transom.
            // ------------------------------------------------------------------
            double startBdX = hostR.X;
            // Reported only; it includes the aft overshoot, so it can lie past the transom
            // station.
            double deckAftXNow = deck.GetBoundingBox(true).Max.X;
            messages.Add(string.Format(CultureInfo.InvariantCulture,
                "Stage 5 uses End BD X={0:F0} mm (deck aft X={1:F0} mm incl. overshoot, Start BD X={2:F0} mm).",
                endBdX, deckAftXNow, startBdX));
            // Held as object because it may become a Brep list when pieces are kept separate.
            object topsSRemnant = topSHost.DuplicateBrep();
            List<Brep> aboveBusPieces = null;
            List<Brep> extraLowerPieces = new List<Brep>();
            List<Brep> pocketPieces;

            if (splitTopside)
            {
                // Split topside: TopsS loses the tunnel band in place, and failure stops the
                // build. The lower panel then has its pocket removed; if that fails, the pieces
                // are kept separate, the first becomes TopsSL and the rest go to Stage 6 as extra
                // lower pieces.
                if (!RemoveTunnelBand(ref topsSRemnant, bdfChamferSeg, startBdX, endBdX, tol, messages, crvsOut, innerNm))
                    return res;
                Brep lowerHost = topSLLow.DuplicateBrep();
                if (RemoveTopsidePocket(ref lowerHost, bds, null, startBdX, endBdX, symY, tol, messages, crvsOut,
                        innerLwToNm, false, out pocketPieces, tunnelTopBusCrv))
                {
                    topSLLow = AsSingleTrimmedFace(lowerHost);
                }
                else
                {
                    List<Brep> lowerPieces = RemovePocketKeepSeparate(topSLLow, bds, startBdX, endBdX, symY, tol,
                        messages, crvsOut, innerLwToNm, tunnelTopBusCrv);
                    if (lowerPieces == null)
                        return res;
                    topSLLow = lowerPieces[0];
                    for (int k = 1; k < lowerPieces.Count; k++)
                        extraLowerPieces.Add(lowerPieces[k]);
                }
                res.TopsSL = topSLLow;
                LogBrepBox(messages, "TopsSL (above-seam strip removed)", topSLLow);
                LogPanelTopology(messages, "TopsSL", topSLLow);
                res.TopsS = topsSRemnant;
                LogBrepPanels(messages, "TopsS aft remnant (tunnel band removed)", topsSRemnant);
                LogPanelTopology(messages, "TopsS", topsSRemnant);
            }
            else if (endBdAtTransom)
            {
                // End BD at the transom: one pocket pass on TopsS, with the flag set so the skin
                // above the underside comes back as separate pieces. A single panel is output as a
                // Brep, several as a list.
                Brep pocketHost = topsSRemnant as Brep ?? DuplicateFirstBrep(topsSRemnant);
                if (pocketHost == null)
                {
                    messages.Add("Stage 5b: TopsS pocket host is not a Brep.");
                    return res;
                }
                if (!RemoveTopsidePocket(ref pocketHost, bds, null, startBdX, endBdX, symY, tol, messages, crvsOut,
                        innerNm, true, out aboveBusPieces, tunnelTopBusCrv))
                    return res;
                topsSRemnant = pocketHost;
                var topsSPanels = new List<object>();
                if (topsSRemnant != null)
                    topsSPanels.Add(topsSRemnant);
                if (aboveBusPieces != null)
                {
                    foreach (Brep piece in aboveBusPieces)
                        topsSPanels.Add(piece);
                }
                res.TopsS = topsSPanels.Count == 1 ? topsSPanels[0] : (object)topsSPanels;
                res.TopsSL = null;
                messages.Add(string.Format(CultureInfo.InvariantCulture,
                    "End BD at transom: TopsS carries {0} panel(s) (below/above BUS) — trouser closes without BDt.",
                    topsSPanels.Count));
                LogBrepPanels(messages, "TopsS aft remnant (below-BUS skin)", topsSRemnant);
                LogPanelTopology(messages, "TopsS", topsSRemnant);
                if (aboveBusPieces != null)
                {
                    foreach (Brep piece in aboveBusPieces)
                    {
                        LogBrepBox(messages, "TopsS above-BUS skin", piece);
                        LogPanelTopology(messages, "TopsS above-BUS", piece);
                    }
                }
            }
            else
            {
                // Unsplit tunnel end: a pocket removal in place. If it fails, the separate-pieces
                // fallback starts again from the deck-trimmed TopsS, not from the remnant.
                Brep pocketHost = topsSRemnant as Brep ?? DuplicateFirstBrep(topsSRemnant);
                if (pocketHost == null)
                {
                    messages.Add("Stage 5b: TopsS pocket host is not a Brep.");
                    return res;
                }
                if (RemoveTopsidePocket(ref pocketHost, bds, null, startBdX, endBdX, symY, tol, messages, crvsOut,
                        innerNm, false, out pocketPieces, tunnelTopBusCrv))
                {
                    topsSRemnant = pocketHost;
                    res.TopsS = topsSRemnant;
                    res.TopsSL = null;
                    LogBrepPanels(messages, "TopsS aft remnant (pocket removed)", topsSRemnant);
                    LogPanelTopology(messages, "TopsS", topsSRemnant);
                }
                else
                {
                    List<Brep> separatePieces = RemovePocketKeepSeparate(topSHost, bds, startBdX, endBdX, symY, tol,
                        messages, crvsOut, innerNm, tunnelTopBusCrv);
                    if (separatePieces == null)
                        return res;
                    topsSRemnant = separatePieces;
                    // One piece is output as a Brep, more as a list, matching the other branches.
                    res.TopsS = separatePieces.Count != 1 ? (object)separatePieces : separatePieces[0];
                    res.TopsSL = null;
                    LogBrepPanels(messages, "TopsS (pocket removed, pieces kept separate)", separatePieces);
                    LogPanelTopology(messages, "TopsS", separatePieces);
                }
            }

            Brep brdgAft = null;
            if (endBdTunnelEnd)
            {
                // The BDt side cutter joins the inner upper and lower topsides; its mirror covers
                // the other hull.
                Brep sideCutter = JoinBrepsSafe(new List<Brep> { innerSrf, innerTopsideLower }, tol, messages, "BDt side cutter A");
                Brep sideCutterMirror = sideCutter != null ? sideCutter.DuplicateBrep() : null;
                if (sideCutterMirror != null)
                    sideCutterMirror.Transform(Transform.Mirror(new Plane(new Point3d(0, symY, 0), Vector3d.YAxis)));
                brdgAft = BuildBrdgAft(brdgBandLeadMid, deck, bds, sideCutter, sideCutterMirror,
                    innerSrf, innerTopsideLower, splitTopside, endBdX, symY, jClearance, tol, messages, crvsOut);
                if (brdgAft != null)
                {
                    res.BDtran = brdgAft;
                    LogBrepBox(messages, "BDt", brdgAft);
                }
                else
                    messages.Add("Stage 5a: BDt failed — the bridgedeck transom stays open.");
            }
            else if (endBdAtTransom)
            {
                // Cleared so the result holds no BDt when the trouser closes on the hull transom.
                res.BDtran = null;
                messages.Add("Stage 5a: BDt skipped — End BD Dist F=1 closes the trouser on the hull transom.");
            }

            // ------------------------------------------------------------------
            // Stage 6: whole-boat panel list and join.
            // ------------------------------------------------------------------
            object vesselObj = null;
            // Starts as boxed false and is passed by ref to the join, which may replace it.
            object solidObj = false;
            // The names of the hull panels this build supplies in cut form, so the whole-boat list
            // can leave out their originals.
            HashSet<string> replacedNames = BuildReplacedPanelNames(splitTopside, innerNm, innerLwToNm,
                stemTopNm, stemMidNm, transomNm, innerTopsideLower != null, stemMid != null, transom != null);
            // A transom with no trimmed result means the shell is open aft; this is reported as a
            // warning, not only as a message.
            if (transom != null && transomCutDisplay == null)
                res.Warnings.Add("Transom trim failed - Transom pin is empty and the shell is open at the transom. See Msg Stage 2b.");
            // "?" means no stem was ever found; a named stem whose deck cut failed leaves the bow
            // open and raises a warning.
            if (stemTopNm != "?" && stemTopOut == null)
                res.Warnings.Add("Stem_Top deck cut failed - StemTop pin is empty and the shell is open at the bow. See Msg Stage 2.");
            int portCount, stbdCount;
            // The port and starboard panel counts come out of the list build and go straight into
            // the join.
            res.Panels = BuildWholeBoatPanels(hulls, panelOverlay, replacedNames, res.Deck, res.BDundr,
                brdgFront, brdgFrontSplitHalf, brdgAft, res.TopsS, topSLLow, extraLowerPieces,
                stemTopOut, stemMid, transomCutDisplay, symY, out portCount, out stbdCount);
            JoinWholeVessel(res.Panels, portCount, stbdCount, symY, tol, messages, ref vesselObj, ref solidObj);
            // A join result that is not a Brep leaves Vessel null.
            res.Vessel = vesselObj as Brep;
            messages.Add("Stage 6 join: Solid=" + (solidObj != null ? solidObj.ToString() : null)
                + (vesselObj != null ? ", Joined brep OK." : ", Joined null."));
            // IsSolid is true only when the join left a boxed true; null or anything else reads as
            // false.
            res.IsSolid = solidObj is bool isSolid && isSolid;
            res.JoinOk = vesselObj != null;
            // Only valid curves are copied, so null or failed construction curves in crvsOut are
            // dropped.
            foreach (object o in crvsOut)
            {
                Curve crv = o as Curve;
                if (crv != null && crv.IsValid)
                    res.CrvsOut.Add(crv.DuplicateCurve());
            }
            return res;
        }
    }
}
