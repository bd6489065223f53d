/*
 * Holds a rig frame as plain data: nodes with an id, role and point, and members that link node
 * ids and may carry a centreline curve. The frame also stores sizes and a mirror plane that
 * defaults to the world ZX plane. Lookups are linear scans that return the first match or null, so
 * duplicate ids are not rejected and only the first is found.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalvoNix.Rig
{
    public sealed class RigNode
    {
        public string Id { get; set; }
        public string Role { get; set; }
        public Point3d Point { get; set; }
    }

    public sealed class RigMember
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// Side defaults to S; FindMember called with a null side ignores it and returns the first
        /// member with that id on any side.
        /// </summary>
        public string Side { get; set; } = "S";
        public string StartNode { get; set; }
        public string EndNode { get; set; }
        public Curve Centreline { get; set; }
        /// <summary>
        /// Recomputed from the curve on every read; a member with no centreline reports zero
        /// length.
        /// </summary>
        public double LengthMm =>
          Centreline == null ? 0.0 : Centreline.GetLength();
        public string Layer { get; set; }

        public string ObjectName => Id;
    }

    public sealed class RigFrame
    {
        public const string Schema = "rig-frame/1";

        public List<RigNode> Nodes { get; } = new List<RigNode>();
        public List<RigMember> Members { get; } = new List<RigMember>();
        public int Spreaders { get; set; }
        public Plane Mirror { get; set; } = Plane.WorldZX;
        public double MastLengthMm { get; set; }
        public double MastWidthMm { get; set; }
        public double CraneLengthMm { get; set; }

        public RigNode AddNode(string id, string role, Point3d p)
        {
            RigNode node = new RigNode { Id = id, Role = role, Point = p };
            Nodes.Add(node);
            return node;
        }

        public RigNode FindNode(string id)
        {
            foreach (RigNode node in Nodes)
                if (node.Id == id) return node;
            return null;
        }

        public RigMember FindMember(string id, string side = null)
        {
            foreach (RigMember member in Members)
                if (member.Id == id &&
                    (side == null || member.Side == side))
                    return member;
            return null;
        }
    }
}
