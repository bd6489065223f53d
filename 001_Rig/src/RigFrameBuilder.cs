using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    // Turns the named points and Jrig into the Frame: the spar curves and one line member per
    // wire, strut and spar. Pure geometry - no Grasshopper or Rhino document. Starboard members
    // are built first; the port side is their mirror image in the mirror plane.
    public static class RigFrameBuilder
    {
        // The headstay foil is the forestay line scaled about its midpoint by this factor.
        public const double HeadstayFoilScale = 0.995;

        public static RigFrame Build(
            RigPoints points,
            RigConfig config,
            double mastLengthMm,
            double mastWidthMm,
            Plane mirror,
            IList<string> messages,
            IList<double> spreaderFactors = null,
            double tolerance = 0.01)
        {
            if (points == null || config == null)
            {
                return null;
            }

            // Length and width are the mast section's size; without them no frame is built.
            if (mastLengthMm <= 0 || mastWidthMm <= 0)
            {
                if (messages != null)
                {
                    messages.Add("Mast section size is missing - wire the mast section surface into Sect.");
                }
                return null;
            }

            var curves = RigCurves.Build(points, config, messages);
            if (curves == null)
            {
                return null;
            }

            // The spreader loop sets every spreader tip and so every shroud length.
            var loop = SpreaderLoop.Build(curves.Mast, points.ShroudChainplate, config, mastWidthMm, mirror, messages, spreaderFactors);
            if (loop == null)
            {
                return null;
            }

            var frame = new RigFrame
            {
                Spreaders = loop.Tiers.Count,
                Mirror = mirror,
                MastLengthMm = mastLengthMm,
                MastWidthMm = mastWidthMm,
                CraneLengthMm = config.CraneLengthMm
            };
            var nodes = new NodeTable(frame);
            var toStarboard = Transform.Mirror(mirror);

            var mastHead = nodes.Get(points.MastHead, "masthead");
            var bury = nodes.Get(curves.BuryPoint, "mast-bury");
            nodes.Get(points.Gooseneck, "gooseneck");

            // Spars first, each in its own group.
            Add(frame, "Mast", "spar", "mast", "CL", bury, mastHead, curves.Mast, "R-mast");
            // The boom is offset along X by 0.7 of the mast section length, then turned by
            // Boom Angle about the mast axis at gooseneck height.
            var half = new Vector3d(0.7 * mastLengthMm, 0, 0);
            var boom = new Line(curves.Boom.From + half, curves.Boom.To + half);

            if (Math.Abs(config.BoomAngleDeg) > 1e-9)
            {
                Line axis;
                if (RigCurves.TryBoomAxis(curves.Mast, points.Gooseneck.Z, mastLengthMm, tolerance, out axis))
                {
                    boom.Transform(Transform.Rotation(config.BoomAngleDeg * Math.PI / 180.0, axis.Direction, axis.From));
                }
                else if (messages != null)
                {
                    messages.Add("Boom Angle: the mast did not cross gooseneck height; boom left on the centreline.");
                }
            }
            Add(frame, "Boom", "spar", "boom", "CL", nodes.Get(boom.From, "gooseneck"),
                nodes.Get(boom.To, "mainsail-clew"), new LineCurve(boom), "R-boom");
            var forestayHead = nodes.Get(curves.ForestayHead, "forestay-head");
            var forestayFoot = nodes.Get(points.ForeTack, "foresail-tack");
            Add(frame, "Forestay", "wire", "stays", "CL", forestayHead, forestayFoot,
                new LineCurve(curves.Forestay), "R-stay");
            var headstay = new LineCurve(curves.Forestay);
            headstay.Transform(Transform.Scale(curves.Forestay.PointAt(0.5), HeadstayFoilScale));
            Add(frame, "Headstay", "spar", "headstay", "CL", forestayHead, forestayFoot,
                headstay, "R-stay");
            var backstayHead = nodes.Get(curves.BackstayHead, "backstay-head");
            var backstayFoot = nodes.Get(points.BackstayChainplate, "backstay-chainplate");
            // A backstay whose midpoint lies off the mirror plane is a starboard stay with a
            // mirrored port twin.
            var starboardBackstay =
                Math.Abs(mirror.DistanceTo(curves.Backstay.PointAt(0.5))) > 1;
            Add(frame, "Backstay", "wire", "stays", starboardBackstay ? "S" : "CL", backstayHead, backstayFoot,
                new LineCurve(curves.Backstay), "R-stay");
            if (starboardBackstay)
            {
                var port = new LineCurve(curves.Backstay);
                port.Transform(toStarboard);
                Add(frame, "Backstay", "wire", "stays", "P", backstayHead,
                    nodes.Get(port.PointAtEnd, "backstay-chainplate"), port, "R-stay");
            }

            // Each tier: vertical, diagonal and spreader on the starboard side.
            var shroudRoot = nodes.Get(points.ShroudChainplate, "shroud-chainplate");
            var collar = points.MastCollar - new Vector3d(mastLengthMm / 2.0, 0, 0);
            var fromTier = new List<RigMember>();
            foreach (var tier in loop.Tiers)
            {
                var n = tier.Index.ToString(CultureInfo.InvariantCulture);
                var tip = nodes.Get(tier.Tip, "spreader-tip");
                var down = tier.Index == 0 ? shroudRoot : nodes.Get(tier.Start, "spreader-tip");
                var root = nodes.Get(tier.MastPoint, "spreader-root");
                if (tier.Index == 0 && !config.HasLowers)
                {
                    // Masthead rig (no lowers): the first vertical runs from the mast collar to the tip.
                    fromTier.Add(Add(frame, "V0", "wire", "verticals", "S", nodes.Get(collar, "mast-collar-fwd"),
                        tip, new LineCurve(collar, tier.Tip), "R-shrd"));
                }
                else
                {
                    fromTier.Add(Add(frame, "V" + n, "wire", "verticals", "S", tip,
                        down, new LineCurve(tier.Vertical), "R-shrd"));
                }
                fromTier.Add(Add(frame, "D" + n, "wire", "diagonals", "S",
                    nodes.Get(tier.Root, "diagonal-root"), nodes.Get(tier.Foot, "diagonal-foot"),
                    new LineCurve(tier.Diagonal), "R-shrd"));
                fromTier.Add(Add(frame, "Spr" + n, "strut", "spreaders", "S",
                    nodes.Get(tier.SpreaderOuter, "spreader-outer"), root,
                    new LineCurve(tier.Spreader), "R-sprd"));
            }

            // Cap shroud from the topmost tip to the caps point.
            var top = loop.Tiers[loop.Tiers.Count - 1];
            var topLabel = loop.Tiers.Count.ToString(CultureInfo.InvariantCulture);
            fromTier.Add(Add(frame, "D" + topLabel, "wire", "diagonals", "S", nodes.Get(top.Tip, "spreader-tip"),
                nodes.Get(loop.CapShroud.To, "caps"), new LineCurve(loop.CapShroud), "R-shrd"));

            // Forward lowers: from the lowest spreader root to a chainplate as far forward of the
            // mast collar as the lowest diagonal foot is aft of it, plus two mast section lengths.
            var lowest = loop.Tiers[0];
            if (config.ForwardLowers)
            {
                var aft = lowest.Foot.X - points.MastCollar.X;
                var chainplate = new Point3d(points.MastCollar.X - aft - 2.0 * mastLengthMm, mirror.Origin.Y, lowest.Foot.Z);
                fromTier.Add(Add(frame, "FwdLwr", "wire", "lowers", "S", nodes.Get(lowest.MastPoint, "spreader-root"),
                    nodes.Get(chainplate, "forward-lower-chainplate"), new LineCurve(lowest.MastPoint, chainplate), "R-shrd"));
            }

            // Babystay: from the second tier's root (or beside the mast when there is one tier)
            // to a chainplate five mast section lengths back from the collar.
            if (config.HasBabystay)
            {
                var head = loop.Tiers.Count > 1
                    ? loop.Tiers[1].Root
                    : loop.Division[2] + (mirror.ZAxis * (loop.Side * mastWidthMm / 2.0)) - (Vector3d.ZAxis * mastWidthMm);
                var chainplate = points.MastCollar - new Vector3d(5.0 * mastLengthMm, 0, 0);
                Add(frame, "Babystay", "wire", "stays", "CL", nodes.Get(head, "babystay-head"),
                    nodes.Get(chainplate, "babystay-chainplate"), new LineCurve(head, chainplate), "R-stay");
            }
            // Inner stay: from the mast, Masthead dist down from the head, to the foresail tack
            // moved along X by Tack dist.
            if (config.HasInnerStay)
            {
                var under = (Curve)curves.Mast.DuplicateCurve();
                under.Reverse();
                under.Domain = new Interval(0, 1);
                var stayFromHead = RigCurves.Clamp01(config.InnerStayMastheadMm / curves.Mast.GetLength());
                var head = under.PointAt(stayFromHead) - new Vector3d(mastLengthMm, 0, 0);
                var tack = points.ForeTack + new Vector3d(config.InnerStayTackMm, 0, 0);
                Add(frame, "Innerstay", "wire", "stays", "CL", nodes.Get(head, "innerstay-head"),
                    nodes.Get(tack, "staysail-tack"), new LineCurve(tack, head), "R-stay");
            }

            foreach (var m in fromTier)
            {
                var c = m.Centreline.DuplicateCurve();
                c.Transform(toStarboard);
                Add(frame, m.Id, m.Type, m.Group, "P",
                    nodes.Get(c.PointAtStart, frame.FindNode(m.StartNode)?.Role),
                    nodes.Get(c.PointAtEnd, frame.FindNode(m.EndNode)?.Role), c, m.Layer);
            }

            return frame;
        }

        private static RigMember Add(RigFrame frame, string id, string type, string group,
            string side, string start, string end, Curve centreline, string layer)
        {
            var member = new RigMember
            {
                Id = id,
                Type = type,
                Group = group,
                Side = side,
                StartNode = start,
                EndNode = end,
                Centreline = centreline,
                Layer = layer
            };
            frame.Members.Add(member);
            return member;
        }

        // One id per distinct position, so the port half references the same nodes as the
        // starboard half.
        private sealed class NodeTable
        {
            // Points within a millimetre share a node.
            private const double Tol = 1.0;

            private readonly RigFrame _f;

            public NodeTable(RigFrame f)
            {
                _f = f;
            }

            public string Get(Point3d p, string role)
            {
                foreach (var node in _f.Nodes)
                {
                    if (node.Point.DistanceTo(p) <= Tol)
                    {
                        return node.Id;
                    }
                }

                return _f.AddNode("n" + _f.Nodes.Count.ToString(CultureInfo.InvariantCulture), role ?? "", p).Id;
            }
        }
    }
}
