namespace RalvoNix.Structure
{
    /// <summary>
    /// Which welded-on section reinforces a transverse member's inner edge
    /// (index 0 flat bar, 1 T, 2 L).
    /// </summary>
    public enum FlangeConfig
    {
        Flatbar = 0,
        T = 1,
        L = 2
    }
}
