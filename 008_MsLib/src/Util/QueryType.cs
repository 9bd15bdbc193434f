namespace MsLib.Util
{
    /// <summary>
    /// Members are numbered from zero in order, so reordering changes their integer values.
    /// </summary>
    public enum QueryType
    {
        Multiplet,
        Isotope,
        Peak,
        // Kinds of queries, scores and result files used by the search and FDR steps; appended
        // so that the values above keep their numbers.
        target,
        reverse,
        halfdecoy,
        Peptide,
        PSM,
        Protein,
        Hcd,
        Ead,
        Ms,
        Ms2,
        Msms,
        MsmsAll,
        MassCalibration,
        PeakIntegration,
        Cross,
        cross,
        normal,
        secpep,
        Query,
        Multi,
        Features,
        Deeps,
        MS,
        MSMS,
        MSMS_SCANS,
        MS3,
        MS4,
        STANDARD,
        Default
    }
}
