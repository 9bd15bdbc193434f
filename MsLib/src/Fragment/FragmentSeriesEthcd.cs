/*
 * Builds EThcD query masses for one peptide. It first prepares the shared annotation tables, then
 * gets the C-terminal and N-terminal cumulative mass arrays from FragmentSeries, and finally
 * copies the collected mass, annotation and neighbor lists into the returned arrays.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Mol;
using MsLib.Search;
using MsLib.Annot;

namespace MsLib.Fragment
{
    public static class FragmentSeriesEthcd
    {
        /// <summary>
        /// The ntermInds/ctermInds, mass arrays, modification inputs and specialMods pass straight
        /// into the FragmentSeries terminal-mass helpers; charge, includeNeutralLoss, higherCharges
        /// and type are not read in this body.
        /// </summary>
        internal static double[] GetEthcdQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass,
            PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] description,
            bool calcNeighbors, out short[] left, out short[] right,
            bool includeNeutralLoss, bool higherCharges, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod, EthcdSeriesType type,
            Dictionary<ushort, Modification2> specialMods)
        {
            FragmentSeries.CreateAnnot();
            double[] massN = null;
            double[] massC = null;
            int height_c, height_n, height_n_minus_2;

            // C-terminal masses are computed before N-terminal ones, and each helper reports a
            // height value through its out parameter; the N-terminal helper also reports a second
            // one, height_n_minus_2.
            massC = FragmentSeries.GetCtermMasses(sequence, ctermInds, ctermMass, out height_c, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);
            massN = FragmentSeries.GetNtermMasses(sequence, ntermInds, ntermMass, out height_n, out height_n_minus_2, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods);

            List<double> ms = new List<double>();

            List<PeakAnnotation> descr = new List<PeakAnnotation>();

            List<short> leftABC = null;
            List<short> rightABC = null;
            // The neighbor lists exist only when calcNeighbors is set, so left and right come back
            // as null rather than empty arrays otherwise, and callers must test for null.
            if (calcNeighbors)
            {
                leftABC = new List<short>();
                rightABC = new List<short>();
            }

            description = descr.ToArray();
            left = calcNeighbors ? (short[])leftABC.ToArray() : null;
            right = calcNeighbors ? (short[])rightABC.ToArray() : null;

            return ms.ToArray();
        }
    }
}
