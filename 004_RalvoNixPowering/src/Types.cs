/*
 * Field-only containers: hull reference geometry read by the deadrise measurement, and each step's
 * curves, panel surface and cutter brep.
 */
using Rhino.Geometry;

namespace RalvoNix.Powering.Steps {

    public sealed class HullDatums {
        public Brep Vessel;
        public Brep Bottom;
        public Surface BottomSrf;
        public Curve Chine, Centre, Transom;
        public double Lwl, X0;
    }

    public sealed class StepParts {
        public int Index;
        public double StationX;
        public Curve StepArc, TopArc, RiserBase, ChineLead, CentreLead;
        public Surface Panel;
        public Brep Cutter;
    }
}
