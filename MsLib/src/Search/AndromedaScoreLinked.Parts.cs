/*
 * Builds the text of one cross-link candidate's per-peptide columns. Each peptide's mass is first
 * shifted by its link-pattern delta and its modification delta. The shifted masses give the
 * terminal fragment offsets for both peptides. A local function then makes each peptide's fragment
 * masses, counts their matches against the spectrum and scores them. The two parts and the
 * link-pattern data are joined with tabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BaseLibS.Mol;
using MsLib.Fragment;

namespace MsLib.Search
{
    public static partial class AndromedaScoreLinked
    {
        /// <summary>
        /// The per-peptide part of a scored cross-link candidate, as the result file carries it:
        /// matched fragment ions of peptide 1 (peaks within the top-x depth) and the score its
        /// fragments alone give, the same for peptide 2, then the five fields of the link pattern.
        /// The fragments are those of the best pattern and modification states, without losses.
        /// </summary>
        internal static string GetLinkInfo(LinkPatternResult pattern, string sequence1, string sequence2, PeptideModificationInfo fixedMods1,
            PeptideModificationInfo fixedMods2, PeptideModificationState mods1, PeptideModificationState mods2, double m1, double m2,
            CrossLinker crossLinker, FragmentationType fragType, int charge, bool higherCharges, bool includeWater, bool includeAmmonia,
            bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods, double[] specMasses, int[] specTopx, double tolerance, bool isPpm, int topx,
            bool[] bins, double f, double mass, int ncleave, bool consecutiveCleave, bool useCorrection,
            Func<double, int, int, bool, double> correction, double topxWindow)
        {
            // The second peptide's state may be null, and then it adds no modification delta to
            // m2.
            m1 += pattern.GetDeltaMass1(crossLinker) + mods1.GetDeltaMass();
            m2 += pattern.GetDeltaMass2(crossLinker) + (mods2?.GetDeltaMass() ?? 0);
            // The four arrays give the extra N- and C-terminal masses that each peptide's
            // fragments carry from the link pattern; Part passes them on to the fragment
            // generator.
            DetermineFragMasses(pattern, m1, m2, out double[] ntermMass1, out double[] ctermMass1, out double[] ntermMass2, out double[] ctermMass2);
            // Captures the spectrum, tolerance, charge and ion settings of the enclosing method,
            // so the two calls differ only in their peptide-specific arguments, and returns
            // "matches<TAB>score".
            string Part(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
                PeptideModificationState mods)
            {
                // An absent second peptide (null sequence or state) still yields two columns, so
                // the line keeps the same number of fields.
                if (sequence == null || mods == null)
                {
                    return "0\t0";
                }
                // The flags after the two discarded outputs switch off the neutral-loss variants,
                // so only the plain fragments of this pattern and state are counted.
                int count = fragType.GetQueryMassesNoAnnot(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, mods, charge,
                    out double[] masses, out short[] dependent, false, out short[] _, out short[] _, false, false, higherCharges, includeWater,
                    includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
                // k[t] ends up as the number of matched peaks within the top t+1 of their window,
                // so k[topx - 1] is the full-depth count.
                float[] k = new float[topx];
                // Fresh matched and used buffers on each call mean peptide 2 can match the same
                // spectrum peaks that peptide 1 already took. The bin indices are made with the
                // factor f that the spectrum bins were built with.
                AndromedaScore.CountMatchesQSearchEngineM(count, masses, dependent, specMasses.Length, specMasses, specTopx, tolerance, isPpm,
                    out int n, topx, k, new bool[count], new bool[specMasses.Length], bins, bins.Length,
                    MassListValue.CalcBinInds(masses, count, isPpm, f));
                double score = AndromedaScore.ScoreFuncM(n, k, topx, mass, mods.CountNonlabel, ncleave, consecutiveCleave, useCorrection,
                    correction, topxWindow);
                // For example, with topx 12 the matches column is k[11]; the score is written with
                // the invariant culture, so the decimal separator does not depend on the machine's
                // locale.
                return (int)Math.Round(k[topx - 1]) + "\t" + score.ToString(CultureInfo.InvariantCulture);
            }
            // sequence1 is read for its length directly, while a missing sequence2 counts as
            // length 0.
            return Part(sequence1, pattern.ntermFragInds1, pattern.ctermFragInds1, ntermMass1, ctermMass1, fixedMods1, mods1) + "\t" +
                   Part(sequence2, pattern.ntermFragInds2, pattern.ctermFragInds2, ntermMass2, ctermMass2, fixedMods2, mods2) + "\t" +
                   new LinkPatternData(pattern, sequence1.Length, sequence2?.Length ?? 0);
        }
    }
}
