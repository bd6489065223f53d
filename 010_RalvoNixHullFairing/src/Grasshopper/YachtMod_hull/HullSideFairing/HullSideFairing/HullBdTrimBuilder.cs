/*
 * Declares plain data holders for a static partial builder: a result collecting output curves,
 * message and warning strings, named Brep panels, separate Brep parts and two flags, plus a panel
 * record and a private set of paired curves with a chine list.
 */
using System.Drawing.Imaging;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;


namespace RalvoNix.HullFairing
{
    public static partial class HullBdTrimBuilder
    {
        public sealed partial class Result
        {
            public List<Curve> CrvsOut = new List<Curve>();
            public List<string> Messages = new List<string>();
            public List<NamedPanel> Panels = new List<NamedPanel>();
            public List<string> Warnings = new List<string>();
            /// <summary>
            /// These Brep fields start null and are not initialized here.
            /// </summary>
            public Brep Deck, TopsSL, StemT, StemM, BDundr, BDfrnt, BDtran, Vessel;
            // TopsS: one Brep, or a list of Breps when the pocket removal leaves separate pieces.
            public object TopsS;
            /// <summary>
            /// Both flags default to false until set.
            /// </summary>
            public bool IsSolid, JoinOk;
        }

        public sealed class NamedPanel
        {
            public string Name;
            public string Part;
            public string Category;
            public Brep Brep;
        }

        private sealed class SheerRails
        {
            public Curve SheerS;
            public Curve SheerP;
            public Curve InterCrvS;
            public Curve InterCrvP;
            /// <summary>
            /// Starts empty, so chines can be added without a null check.
            /// </summary>
            public List<Curve> Chines = new List<Curve>();
        }
    }
}
