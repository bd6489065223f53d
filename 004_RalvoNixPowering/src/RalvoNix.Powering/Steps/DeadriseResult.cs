using Rhino.Geometry;

namespace RalvoNix.Powering.Steps
{
    /// <summary>
    /// Deadrise at a quarter of the length and at the transom, with the points
    /// and texts used to label them.
    /// </summary>
    public sealed class DeadriseResult
    {
        public int At25;
        public int AtTransom;
        public Point3d Label25;
        public Point3d LabelTransom;
        public string Text25;
        public string TextTransom;
    }
}
