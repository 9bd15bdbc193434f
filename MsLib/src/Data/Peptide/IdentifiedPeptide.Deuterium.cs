namespace MsLib.Data.Peptide
{
    /// <summary>
    /// Deuterium content of the peptide estimated by the isotope calculations: from the M+1 minus
    /// M mass difference and from the M+1/M intensity ratio. NaN while no estimate was assigned.
    /// </summary>
    public partial class IdentifiedPeptide
    {
        public double DeuteriumFractionMass { get; private set; } = double.NaN;
        public double DeuteriumFractionRatio { get; private set; } = double.NaN;

        public void SetDeuteriumFraction(double fromMass, double fromRatio)
        {
            DeuteriumFractionMass = fromMass;
            DeuteriumFractionRatio = fromRatio;
        }

        public void GetDeuteriumFraction(out double fromMass, out double fromRatio)
        {
            fromMass = DeuteriumFractionMass;
            fromRatio = DeuteriumFractionRatio;
        }
    }
}
