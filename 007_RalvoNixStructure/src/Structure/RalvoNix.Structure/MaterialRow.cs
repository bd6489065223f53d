namespace RalvoNix.Structure
{
    /// <summary>One MatJSN row: a hull zone and the material allocated to it.</summary>
    public sealed class MaterialRow
    {
        public string Zone { get; set; }
        public string MaterialClass { get; set; }
        public WeightMethod Method { get; set; }
        public string Name { get; set; }
        public double ThicknessMm { get; set; }
        public double ArealKgM2 { get; set; }
        public double DensityKgM3 { get; set; }

        /// <summary>Flattened panel-name prefixes that select this zone.</summary>
        public string[] Prefixes { get; set; }

        /// <summary>False when the zone did not resolve; <see cref="Note"/> says why.</summary>
        public bool Resolved { get; set; }
        public string Note { get; set; }

        public string StringerClass { get; set; }
        public string StringerSpec { get; set; }
        public double StringerSpacingMm { get; set; }
        public string StringerModifier { get; set; }
        public string StringerMaterialName { get; set; }
        public double StringerDensityKgM3 { get; set; }

        public bool HasStringer { get { return !string.IsNullOrWhiteSpace(StringerSpec); } }

        /// <summary>
        /// Weight of <paramref name="areaM2"/> of this material: areal density times area,
        /// or area times thickness times density. 0 for an unresolved zone or no area.
        /// </summary>
        public double WeightKg(double areaM2)
        {
            if (!Resolved || areaM2 <= 0.0) return 0.0;
            if (Method == WeightMethod.Areal) return areaM2 * ArealKgM2;
            return areaM2 * (ThicknessMm / 1000.0) * DensityKgM3;
        }

        public double LedgerDensityKgM3 { get { return DensityKgM3; } }

        /// <summary>The ledger's Length field: the plate thickness in metres.</summary>
        public double LedgerLengthM { get { return ThicknessMm / 1000.0; } }

        public bool IsFrpCoredOrNonMetal { get { return IsFrpCoredOrNonMetalClass(MaterialClass); } }

        /// <summary>True for sandwich, solid_laminate, laminate and wood classes.</summary>
        public static bool IsFrpCoredOrNonMetalClass(string materialClass)
        {
            if (string.IsNullOrWhiteSpace(materialClass)) return false;
            string c = materialClass.Trim().ToLowerInvariant();
            return c == "sandwich" || c == "solid_laminate" || c == "laminate" || c == "wood";
        }
    }
}
