namespace RalvoNix.Structure
{
    /// <summary>How a weight is derived: from a thickness or from an areal weight.</summary>
    public enum WeightMethod
    {
        /// <summary>
        /// Explicit values keep each member's number fixed if members are reordered.
        /// </summary>
        Thickness = 0,
        Areal = 1
    }
}
