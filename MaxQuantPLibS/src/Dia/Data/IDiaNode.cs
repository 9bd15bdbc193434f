namespace MaxQuantPLibS.Dia.Data {
    /// <summary>
    /// A node of the DIA fragment graph: an elution profile (dense intensities over consecutive
    /// scan indices from MinInd) with the fragment peaks and, where present, the precursor peak
    /// it stands for.
    /// </summary>
    public interface IDiaNode {
        int MinInd { get; }
        double[] Profile { get; }
        (double mz, double intensity)[] FragmentPeaks { get; }
        (double mz, double intensity) PrecursorPeak { get; }
    }
}
