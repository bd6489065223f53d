/*
 * Holds shared constants for the static partial class HullBdTrimBuilder: public text labels that
 * other code can refer to, and private integer and double limits that only the other parts of this
 * partial class can read.
 */
using Rhino.Geometry;
using Newtonsoft.Json;

namespace RalvoNix.HullFairing
{
    public static partial class HullBdTrimBuilder
    {
        /// <summary>
        /// A public const string is copied into any assembly that uses it when that assembly is
        /// compiled, so changing a value needs those assemblies rebuilt.
        /// </summary>
        public const string PartTransom  = "Transom";
        public const string PartTopsInn  = "Topside_Inn";
        public const string PartTopsOut  = "Topside_Out";
        public const string PartTopsLInn = "TopsideL_Inn";
        public const string PartTopsLOut = "TopsideL_Out";

        private const double MinSplitFaceAreaMm2 = 1000.0;

        public const string PartStemTop = "Stem_Top";
        public const string PartStemMid = "Stem_Mid";
        public const string PartStemBot = "Stem_Bot";

        public const string PartBottInn  = "Bottom_Inn";
        public const string PartBottOut  = "Bottom_Out";
        public const string PartChineInn = "Chine_Inn";
        public const string PartChineOut = "Chine_Out";
        public const string PartChineBow = "ChineBow";

        /// <summary>
        /// This is the only int among the private limits; the rest are doubles.
        /// </summary>
        private const int    DeckStations           = 12;
        private const double DeckFwdExtendFactor    = 1.3;
        private const double MinLiftMm              = 1.0;
        private const double MinBrdgFaceHeightMm    = 200.0;
        private const double BrdgFrontExtrudeMm     = 3000.0;
        private const double MaxWorkingTolMm        = 0.1;
        private const double BusChineMarginMm       = 50.0;
    }
}
