using System;
using System.Globalization;
using System.Linq;

namespace RalvoNix.HullFairing
{
    public static class HullDeckBuilder
    {
        /// <summary>
        /// Short topology text for messages: face count, naked edges longer than
        /// <paramref name="tolerance"/> (shorter slivers are not counted), and solid or open.
        /// </summary>
        public static string DescribeTopology(Rhino.Geometry.Brep brep, double tolerance)
        {
            // Null and invalid breps return a marker word before Edges or IsSolid are read, so
            // callers always get a string back.
            if (brep == null) return "null";
            if (!brep.IsValid) return "invalid";
            // The comparison is strict, so an edge exactly at tolerance also counts as a sliver
            // and is left out.
            int naked = brep.Edges.Count(e => e.Valence == Rhino.Geometry.EdgeAdjacency.Naked && e.GetLength() > tolerance);
            return string.Format(CultureInfo.InvariantCulture, "{0} face(s), {1} naked edge(s), {2}",
                brep.Faces.Count, naked, brep.IsSolid ? "solid" : "open");
        }
    }
}
