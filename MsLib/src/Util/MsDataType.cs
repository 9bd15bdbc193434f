namespace MsLib.Util
{
    /// <summary>
    /// Unknown is last, so it is not the zero default.
    /// </summary>
    public enum MsDataType
    {
        Peptides,
        Proteins,
        Metabolites,
        Unknown,
        // The kinds of data the peptide workflow asks instrument defaults (tolerances) for; they
        // take the defaults of peptide data.
        Raw = Peptides,
        Peaks = Peptides,
        Ms = Peptides,
        PeakList = Peptides,
        // The workflow of labelled peptides that the main window asks about.
        Silac = Peptides
    }
}
