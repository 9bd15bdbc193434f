/*
 * Estimates a deuterium shift for each identified peptide of one raw file in a standard,
 * single-label group, and stores the results on the file's positional layer. CalcDeuteriumContent
 * keeps each multiplet that has MS/MS scans and an unmodified best peptide. For each one it
 * measures the mass gap and intensity ratio between pattern positions 0 and 1. Calc compares these
 * against tables of the altered theoretical distribution over a grid of shifts, and CalcDeut
 * inverts each table by interpolation. The three result lists stay parallel and are written sorted
 * by MS/MS index.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantLibS.Data;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Search;
using MsLib.Util;
using RunTypes = MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Features
{
    public static class IsotopeCalculations
    {
        public static void CalcDeuteriumContent(int fileIndex, string mqparFile)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            // Other run types or multiplicities return without writing any result.
            if (!param.lcmsRunType.Equals(RunTypes.LcmsRunTypes.standard) || param.multiplicity != 1)
            {
                return;
            }
            var rawFile = mqpar.FilePaths[fileIndex];
            var run = new Run(rawFile);
            var posLayer = run.GetPosLayer();
            var peakList = posLayer.PeakListLayer;
            var msmsIndices = new List<int>();
            var deutMass = new List<double>();
            var deutRatio = new List<double>();
            for (var i = 0; i < peakList.MultipletCount; i++)
            {
                var multiplet = peakList.GetMultiplet(i);
                var scanIndices = peakList.GetMsmsIdsForMultiplet(i);
                if (scanIndices.Length == 0)
                {
                    continue;
                }
                var pep = posLayer.GetBestPeptide(scanIndices, out var bestInd);
                if (pep == null)
                {
                    continue;
                }
                if (pep.GetTrueModifications().Count > 0)
                {
                    continue;
                }
                var isoCluster = peakList.GetIsotopeCluster(multiplet.IsotopeClusterIndices[0]);
                var patternStart = isoCluster.IsotopePatternStart;
                // These are the member indices of pattern positions 0 and 1. With
                // IsotopePatternStart -2, ind1 is 2 and ind2 is 3. A positive start makes ind1
                // negative, and a cluster too short to hold position 1 fails the next check; both
                // cases skip the multiplet.
                var ind1 = 0 - patternStart;
                var ind2 = 1 - patternStart;
                if (ind1 < 0)
                {
                    continue;
                }
                if (ind2 >= isoCluster.Members.Length)
                {
                    continue;
                }
                var charge = isoCluster.Charge;
                var member1 = isoCluster.Members[ind1];
                var member2 = isoCluster.Members[ind2];
                var intensity1 = peakList.Intensities[member1];
                var intensity2 = peakList.Intensities[member2];
                var mz1 = peakList.GetMz(member1, intensity1);
                var mz2 = peakList.GetMz(member2, intensity2);
                // The proton term cancels in massDiff, so massDiff equals (mz2 - mz1) * charge.
                var mass1 = mz1 * charge - Molecule.massProton;
                var mass2 = mz2 * charge - Molecule.massProton;
                var massDiff = mass2 - mass1;
                var isotopeRatio = intensity2 / intensity1;
                var mol = MolUtil.GetPeptideMolecule(pep.Peptide1.Sequence);
                Calc(mol, massDiff, isotopeRatio, out var localDeutMass, out var localDeutRatio);
                msmsIndices.Add(bestInd);
                deutMass.Add(localDeutMass);
                deutRatio.Add(localDeutRatio);
            }
            // Order gives the permutation that sorts the MS/MS indices ascending; applying it to
            // all three lists keeps each triple aligned.
            var order = ArrayUtils.Order(msmsIndices);
            posLayer.IsotopeCalculationResult.Set(ArrayUtils.SubArray(msmsIndices, order), ArrayUtils.SubArray(deutMass, order), ArrayUtils.SubArray(deutRatio, order));
            posLayer.IsotopeCalculationResult.Write();
        }

        /// <summary>
        /// Tabulates 51 shifts, from shiftStart up to shiftStart + 50 * shiftStep (about 0.0102),
        /// against the mass gap and the intensity ratio between the first two entries of the
        /// altered distribution. CalcDeut maps each measured value back onto the shift axis. Adding
        /// -shiftStart reports the shift relative to the grid's first point, so a match at index 0
        /// yields 0.
        /// </summary>
        private static void Calc(Molecule mol, double mdiff, double isotopeRatio, out double deutMass,
            out double deutRatio)
        {
            var n = 51;
            var shiftRange = 0.1;
            var shiftStart = -0.000115;
            var shiftStep = 0.00020630000000000003;
            var massShift = new double[n];
            var massAvg = new double[n];
            var massInt = new double[n];
            for (var i = 0; i < n; i++)
            {
                var localShift = shiftStart + i * shiftStep;
                var patterns = mol.GetIsotopeDistributionAlteredDeuterium(localShift, shiftRange);
                var avgPattern = patterns[0];
                var intPattern = patterns[1];
                massShift[i] = localShift;
                massAvg[i] = avgPattern[1] - avgPattern[0];
                massInt[i] = intPattern[1]/intPattern[0];
            }
            deutMass = -shiftStart + CalcDeut(massShift, massAvg, mdiff);
            deutRatio = -shiftStart + CalcDeut(massShift, massInt, isotopeRatio);
        }

        /// <summary>
        /// The table must be monotonic. A decreasing table, or one with equal ends, is negated in
        /// place together with the target so that CalcDeutIncreasing can binary search it. This
        /// mutates the caller's array, which Calc does not read again.
        /// </summary>
        private static double CalcDeut(double[] x, double[] y, double y1)
        {
            if (y[0] < y[y.Length - 1])
            {
                return CalcDeutIncreasing(x, y, y1);
            }
            Minus(y);
            return CalcDeutIncreasing(x, y, -y1);
        }

        private static void Minus(double[] a)
        {
            for (var i = 0; i < a.Length; i++)
            {
                a[i] = -a[i];
            }
        }

        /// <summary>
        /// Targets outside the table clamp to the end shifts, and an exact hit is returned
        /// directly. Anything else is interpolated linearly between the neighbours around the
        /// insertion point.
        /// </summary>
        private static double CalcDeutIncreasing(double[] x, double[] y, double yw)
        {
            if (yw <= y[0])
            {
                return x[0];
            }
            if (yw >= y[y.Length - 1])
            {
                return x[y.Length - 1];
            }
            var ind = Array.BinarySearch(y, yw);
            if (ind >= 0)
            {
                return x[ind];
            }
            // BinarySearch returned the complement of the first larger element's index. Example: y
            // = [1, 2, 4], x = [0, 10, 20] and yw = 3 give -3, so ind = 2, coef = 10 / 2 = 5 and
            // the result is 10 + 1 * 5 = 15.
            ind = - 1 - ind;
            var x1 = x[ind - 1];
            var x2 = x[ind];
            var y1 = y[ind - 1];
            var y2 = y[ind];
            var coef = (x2 - x1)/(y2 - y1);
            return x1 + (yw - y1)*coef;
        }
    }
}
