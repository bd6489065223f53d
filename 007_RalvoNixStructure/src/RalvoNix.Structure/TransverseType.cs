namespace RalvoNix.Structure
{
    /// <summary>Which kind of hull transverse member.</summary>
    public enum TransverseType
    {
        WT = 0,
        BH = 1,          // bulkhead
        FR = 2,          // frame
        FL = 3           // floor
    }
}
