namespace RalvoNix.Structure
{
    /// <summary>One PanelConfigJSNs row: a zone, its stiffener choice and its material lookup criteria.</summary>
    public sealed class PanelConfigRow
    {
        /// <summary>The hull zone this row configures.</summary>
        public string Zone { get; set; }

        /// <summary>
        /// Lowercase prefixes matched against the flattened panel name.
        /// </summary>
        public string[] Prefixes { get; set; }

        /// <summary>
        /// Spacing&lt;mm&gt;: the stringer spacing in millimetres.
        /// </summary>
        public double SpacingMm { get; set; }

        /// <summary>
        /// The zone's modifier text.
        /// </summary>
        public string Modifier { get; set; }

        /// <summary>Thickness&lt;mm&gt;: the plate thickness in millimetres.</summary>
        public double ThicknessMm { get; set; }

        /// <summary>
        /// Stringer descriptor. Null = unstiffened.
        /// </summary>
        public StringerSpec Stringer { get; set; }

        /// <summary>Stringer cross-section area in square millimetres.</summary>
        public double StringerCsaMm2 { get; set; }
        /// <summary>Stringer name; see <see cref="StringerCsaMm2"/>.</summary>
        public string StringerName { get; set; }

        /// <summary>Stringer material density from MatJSN.</summary>
        public double StringerDensityKgM3 { get; set; }
        /// <summary>Stringer material override name from MatJSN.</summary>
        public string StringerMaterialName { get; set; }

        /// <summary>
        /// True when the row carries a stringer descriptor.
        /// </summary>
        public bool HasStringer { get { return Stringer != null; } }
    }
}
