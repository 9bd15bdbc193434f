namespace MsLib.Util
{
    /// <summary>
    /// The three kinds of MS/MS query and of the identification files made from them: spectra
    /// whose precursor is a multiplet (header "_multi_"), an isotope cluster ("_iso_") or a single
    /// peak ("_peak_"). Their numbers 0, 1, 2 are what files store. The callers name the three
    /// kinds in several ways (by the search step, the score or the result file concerned); each
    /// of these names is the same value, in this order, so that a query read from a result file
    /// lands in the identifications its type selects.
    /// </summary>
    public enum QueryType
    {
        Multi = 0,
        Isotope = 1,
        Peak = 2,

        Multiplet = Multi,
        Ms2 = Multi,
        MassCalibration = Isotope,
        PeakIntegration = Peak,
        Ms = Multi,
        Msms = Isotope,
        MsmsAll = Peak,
        normal = Multi,
        cross = Isotope,
        secpep = Peak,
        Features = Multi,
        Query = Isotope,
        Deeps = Peak,
        PSM = Multi,
        Peptide = Isotope,
        Protein = Peak,
        target = Multi,
        reverse = Isotope,
        halfdecoy = Peak,
        Hcd = Multi,
        Ead = Isotope,
        Cross = Peak,
        STANDARD = Multi,
        MS3 = Isotope,
        MS4 = Peak,
        MSMS = Multi,
        MSMS_SCANS = Isotope,
        MS = Peak,
        Default = Multi
    }
}
