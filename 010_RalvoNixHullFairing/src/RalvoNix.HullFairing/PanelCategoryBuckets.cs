/*
 * Six pairs of lists, one of Breps and one of names for each panel category, are exposed as public
 * fields. The pairing holds only if callers add to both lists of a pair in step.
 */
using Rhino.Geometry;

namespace RalvoNix.HullFairing
{
    /// <summary>
    /// Keeps parallel Brep / name lists per panel category.
    /// </summary>
    public sealed class PanelCategoryBuckets
    {
        /// <summary>
        /// Readonly fixes each list object, not its contents: callers may still add, remove or
        /// clear entries.
        /// </summary>
        public readonly System.Collections.Generic.List<Brep> DeckPn = new();
        /// <summary>
        /// Entry i names DeckPn[i] when both lists are filled in step.
        /// </summary>
        public readonly System.Collections.Generic.List<string> DeckPnNames = new();

        public readonly System.Collections.Generic.List<Brep> TopsPn = new();
        public readonly System.Collections.Generic.List<string> TopsPnNames = new();

        public readonly System.Collections.Generic.List<Brep> BottPn = new();
        public readonly System.Collections.Generic.List<string> BottPnNames = new();

        public readonly System.Collections.Generic.List<Brep> TranPn = new();
        public readonly System.Collections.Generic.List<string> TranPnNames = new();

        public readonly System.Collections.Generic.List<Brep> StemPn = new();
        public readonly System.Collections.Generic.List<string> StemPnNames = new();

        public readonly System.Collections.Generic.List<Brep> ChnePn = new();
        public readonly System.Collections.Generic.List<string> ChnePnNames = new();
    }
}
