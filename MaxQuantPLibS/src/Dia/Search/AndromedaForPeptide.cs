/*
 * Keeps one candidate peptide's precomputed theoretical spectra, one per modification state, as
 * built by Andromeda.ConfigureForPeptide. Scoring is forwarded to that Andromeda instance, so the
 * precomputation is reused for every spectrum. ScoreAll pairs spectra with per-spectrum top-x
 * ranks and bins from Andromeda.CalculateSpecTopXAndBins. TheoreticalPeakMasses recovers the
 * masses of a state that scoring returned.
 */
using System;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MsLib.Data.Peptide;
using MsLib.Search;

namespace MaxQuantPLibS.Dia.Search
{
    public class AndromedaForPeptide
    {
        /// <summary>
        /// Each entry holds the count of valid query masses, the mass array it applies to, the
        /// intensities, the nl array, the bin indices and the modification state they describe.
        /// </summary>
        private readonly (int queryMasses, double[] masses, short[] intensities1, short[] nl, int[] bins, PeptideModificationState ms)[] _theoreticalMasses;
        private readonly (bool hasNL, bool hasSecondNL) _neutralLoss;
        private readonly System.Collections.Generic.Dictionary<ushort, Modification2> _specialMods;
        private readonly PeptideModificationInfo _fixedModificationInfo;

        public long PeptideIndex { get; }
        public (Modification2[] variableModifications, int[] specialModifications) VariableMods1 { get; }
        public DatabasePeptide DatabasePeptide { get; }
        public Andromeda Andromeda { get; }

        public AndromedaForPeptide(Andromeda andromeda, long peptideIndex, (Modification2[] variableModifications, int[] specialModifications) variableMods1, DatabasePeptide databasePeptide, (int queryMasses, double[] masses, short[] intensities1, short[] nl, int[] bins, PeptideModificationState ms)[] theoreticalMasses, (bool hasNL, bool hasSecondNL) neutralLoss, System.Collections.Generic.Dictionary<ushort, Modification2> specialMods, PeptideModificationInfo fixedModificationInfo)
        {
            Andromeda = andromeda;
            PeptideIndex = peptideIndex;
            VariableMods1 = variableMods1;
            DatabasePeptide = databasePeptide;
            _theoreticalMasses = theoreticalMasses;
            _neutralLoss = neutralLoss;
            _specialMods = specialMods;
            _fixedModificationInfo = fixedModificationInfo;
        }

        /// <summary>
        /// The peptide's precomputed theoretical spectra are reused; only the spectrum-dependent
        /// inputs change per call.
        /// </summary>
        public (double score, PeptideModificationState bestPeptideModificationState) Score(double[] masses,
            double[] intensities, (int cycle, double precursor) precursor,
            int[] specTopx,
            (bool[] binInds, double tolerance) bins)
        {
            return Andromeda.Score(masses, intensities, precursor, DatabasePeptide, PeptideIndex, VariableMods1, specTopx,
                bins, _theoreticalMasses, _neutralLoss,
                _specialMods, _fixedModificationInfo);
        }

        /// <summary>
        /// Returns results in the same order as spectra.
        /// </summary>
        public (double score, PeptideModificationState bestPeptideModificationState)[] ScoreAll(
            (double[] masses, double[] intensities)[] spectra,
            (int[] specTopx, (bool[] binInds, double tolerance) bins)[] specTopXandBins)
        {
            // Checked before any scoring, because spectra and specTopXandBins are paired by index.
            if (spectra.Length != specTopXandBins.Length)
            {
                throw new ArgumentException(string.Format("{0} and {1} have to be of same length!", nameof(spectra), nameof(specTopXandBins)));
            }
            var result = new (double score, PeptideModificationState bestPeptideModificationState)[spectra.Length];
            for (int i = 0; i < spectra.Length; i++)
            {
                var (masses, intensities) = spectra[i];
                var (specTopx, bins) = specTopXandBins[i];
                // Every spectrum is scored with precursor (0, 0.0).
                var score = Score(masses, intensities, (0, 0.0), specTopx, bins);
                result[i] = score;
            }
            return result;
        }

        public double[] TheoreticalPeakMasses(PeptideModificationState modificationState)
        {
            // SingleOrDefault relies on PeptideModificationState.Equals. A state matching more
            // than one entry throws InvalidOperationException. No match yields the default tuple,
            // whose null masses triggers the ArgumentException.
            var peaks = _theoreticalMasses.SingleOrDefault(peak => peak.ms.Equals(modificationState));
            if (peaks.masses == null)
            {
                throw new ArgumentException($"Peptide does not have modification state {modificationState}.");
            }
            // Keeps only the first queryMasses entries, the valid count that GetQueryMassesNoAnnot
            // reported.
            var validQueryMasses = ArrayUtils.SubArray(peaks.masses, peaks.queryMasses);
            return validQueryMasses;
        }
    }
}
