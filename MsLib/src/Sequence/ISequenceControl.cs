
/*
 * Supplies a sequence view with jagged arrays of protein lengths, protein ids, peptide ids and
 * razor flags, plus group indices and a cell width. It also returns track info looked up by
 * protein-group and protein index, and builds sequence track info from one protein id with peptide
 * id and flag arrays.
 */
namespace MsLib.Sequence
{
    public interface ISequenceControl
    {
        int[][] ProteinLengths { get; }
        int CellWidth { get; }

        string[][] ProteinIds { get; }
        int[] GroupIndices { get; }

        int[][] PeptideIds { get; }
        bool[][] Razor { get; }

        KnownModsTrackInfo GetKnownModsInfo(int protGroupInd, int protInd);
        MeasuredModsTrackInfo GetMeasuredModsInfo(int protGroupInd, int protInd);
        PfamDomainsTrackInfo GetPfamDomainsInfo(int protGroupInd, int protInd);
        UniprotFeatureTrackInfo GetUniprotFeatureInfo(int protGroupInd, int protInd, string title);
        SequenceTrackInfo GetSequenceInfo(string protId, int[] peptideId, bool[] bools);
    }
}
