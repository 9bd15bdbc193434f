/*
 * Calibrates the masses of a quantification-only LC-MS run and writes the result back to its peak
 * list. It derives two corrections. The first is a mass-dependent offset curve, fitted so that
 * multiplets paired across two charge states agree in neutral mass. The second is a per-scan
 * retention-time correction, obtained by solving a linear system built by the peak list. The fit
 * is a Levenberg–Marquardt loop: FitNonlin repeatedly calls Mrqmin, which calls Mrqcof for
 * residuals and derivatives, and the loop state is carried between calls through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MaxQuantLibS.Data;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Data.RunTypes;

using BaseLibS.Ms;
using BaseLibS.Mol;
using BaseLibS.Num;

using MsLib.Util;
using IntensityDetermination = BaseLibS.Ms.IntensityDetermination;

using MaxQuantPLibS.Basic;
using MsLib.Raw;

namespace MaxQuantPLibS.Matching
{
    public class QuantificationOnly
    {
        /// <summary>
        /// Reads the parameter file and returns early unless the file's group is a
        /// quantification-only run. It then computes the mass-dependent correction before the
        /// time-dependent one, samples the mass correction in ppm on a 1-Th grid, and turns those
        /// samples into a spline. Finally it applies the time correction, then the spline, writes
        /// the calibration and disposes the run layer.
        /// </summary>
        public static void QuantOnly(string mqparFile, int fileIndex)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);

            // Files of any other run type are left without any calibration change.
            if (!gp.lcmsRunType.Equals(LcmsRunTypes.quantificationOnly)) return;

            string file = mqpar.FilePaths[fileIndex];
            Run run = new Run(file);
            RunLayer rl = run.GetPosLayer();
            PeakListLayer pl = rl.PeakListLayer;

            // Find out the correction function
            LinearInterpolator dm = GetMassDependentCorrection(pl);
            // The returned array holds one entry per MS1 scan, in the order of the raw file's MS1
            // retention times.
            double[] dmT = GetTimeDependentCorrection(rl.RawFileLayer, pl);
            RawFileLayer raw = rl.RawFileLayer;
            double[] mzGrid = GetMzGrid(raw);
            double[] dmppm = new double[mzGrid.Length];
            for (int i = 0; i < mzGrid.Length; i++)
            {
                // Converts the absolute m/z offset to ppm; for example, an offset of 0.001 at m/z
                // 500 gives 0.001 / 500 * 1e6 = 2 ppm.
                dmppm[i] = dm.Get(mzGrid[i]) / mzGrid[i] * 1e6;
            }

            GroupParams parm = mqpar.GetGroupParamsForFile(fileIndex);

            CubicSpline mzSpline = PeakListLayer.GetSpline(mzGrid, dmppm);

            double[] measured = GetMeasuredMasses(800.0, pl, dmT, mzSpline);
            double[] theoretical = GetTheoreticalMasses(800.0);

            // Apply the calibration
            SetTimeDepCalibration(dmT, raw, pl, true, IntensityDetermination.maximum);
            // The spline of ppm offsets over the m/z grid is applied after the time correction,
            // and the calibration is then written once more.
            pl.Recalibrate2(1, mzSpline);
            pl.WriteCalibration();
            rl.Dispose();
        }

        private static double[] GetMeasuredMasses(double maxMass, PeakListLayer peakList, double[] dmT, CubicSpline mzSpline)
        {
            return new double[0];
        }

        /// <summary>
        /// Enumerates amino-acid compositions as partitions of a residue count and sums their
        /// monoisotopic residue masses plus one water. Glycine is the lightest standard residue, so
        /// maxNum bounds how many residues fit below maxMass; for 800 that is ceil((800 - 18.01) /
        /// 57.02) = ceil(13.71) = 14.
        /// </summary>
        private static double[] GetTheoreticalMasses(double maxMass)
        {
            double aaMassG = ((Molecule)AminoAcids.FromLetter('G')).MonoIsotopicMass;
            int maxNum = (int)Math.Ceiling((maxMass - Molecule.massWater) / aaMassG);
            // Theoretical masses
            string standard = AminoAcids.StandardSingleLetterAas;
            double[] aaMasses = new double[standard.Length];

            for (int i = 0; i < standard.Length; i++)
            {
                aaMasses[i] = ((Molecule)AminoAcids.FromLetter(standard[i])).MonoIsotopicMass;
            }
            List<double> masses = new List<double>();
            // Each partition has one more slot than the residue alphabet, and the sum below reads
            // only the first standard.Length slots, so the last slot never contributes mass.
            NumUtils.GetPartitions(maxNum, standard.Length + 1, null, delegate(int[] part)
            {
                double mass = Molecule.massWater;
                for (int aa = 0; aa < aaMasses.Length; aa++)
                {
                    mass += part[aa] * aaMasses[aa];
                }
                // Compositions heavier than maxMass are discarded, because the count bound from
                // glycine lets heavier residue mixes exceed the limit.
                if (mass <= maxMass)
                {
                    masses.Add(mass);
                }
            }
                );
            // Compositions that share the same mass collapse to a single value.
            return ArrayUtils.UniqueValues(masses);
        }

        /// <summary>
        /// Builds m/z points spaced 1.0 apart from Ms1MassMin up to and including Ms1MassMax; for
        /// example, a range of 300 to 302.5 yields 300, 301 and 302.
        /// </summary>
        private static double[] GetMzGrid(RawFileLayer rawFile)
        {
            List<double> mzs = new List<double>();
            for (double mz = rawFile.Ms1MassMin; mz <= rawFile.Ms1MassMax; mz += 1.0)
            {
                mzs.Add(mz);
            }
            return mzs.ToArray();
        }

        /// <summary>
        /// Stores the per-scan correction on the peak list, corrects its masses with it and writes
        /// the calibration.
        /// </summary>
        private static void SetTimeDepCalibration(double[] correction, RawFileLayer rawFile, GenericPeakListLayer peakList, bool isPpm,
            IntensityDetermination intensityDetermination)
        {
            peakList.SetTimeDependentMassCorrection(correction, isPpm);
            peakList.CorrectMasses(correction, isPpm, intensityDetermination);
            peakList.WriteCalibration();        
        }

        /// <summary>
        /// The peak list fills a square scan-by-scan matrix, an intercept vector and a validity
        /// flag for each MS1 scan. Only valid scans enter the solved system. The solution is
        /// centred on zero mean, interpolated over the valid scans' retention times, sampled at
        /// every scan's retention time and negated.
        /// </summary>
        private static double[] GetTimeDependentCorrection(RawFileLayer rawFile, PeakListLayer peakList)
        {
            double[,] slopes = new double[rawFile.Ms1Count, rawFile.Ms1Count];
            double[] intercepts = new double[rawFile.Ms1Count];
            bool[] valids = new bool[rawFile.Ms1Count];
            peakList.CalcCalibrationMatrix(slopes, intercepts, valids);
            var valId = new List<int>();
            for (int i = 0; i < valids.Length; i++)
            {
                if (valids[i])
                valId.Add(i);
            }
            // Slopes and intercepts are reduced with the same index list, so the system stays
            // square and keeps its row order.
            slopes = SubMatrix(slopes, valId);
            intercepts = intercepts.SubArray(valId);
            var corrections = Utils.Num.NumUtil.SolveLinearEquation(slopes, intercepts);
            // Subtracting the mean keeps only relative shifts; for example, solutions 1, 2 and 3
            // become -1, 0 and 1.
            var shiftTime = corrections.Mean();
            for (int i = 0; i < corrections.Length; i++)
            {
                corrections[i] -= shiftTime;
            }
            var interpol = new LinearInterpolator(rawFile.Ms1Rt.SubArray(valId), corrections);
            interpol.FlattenEnds();
            var interRts = new double[rawFile.Ms1Count];
            for (int i = 0; i < interRts.Length; i++)
            {
                // Every scan, including invalid ones, gets a value from the interpolator, and the
                // value's sign is flipped.
                interRts[i] = -interpol.Get(rawFile.Ms1Rt[i]);
            }
            return interRts;
        }

        /// <summary>
        /// Keeps the rows and columns listed in valids, in that order; for example, valids {0, 2}
        /// on a 3x3 matrix keeps the entries [0,0], [0,2], [2,0] and [2,2].
        /// </summary>
        private static double[,] SubMatrix(double[,] a, IList<int> valids)
        {
            double[,] result = new double[valids.Count, valids.Count];

            for (int i = 0; i < valids.Count; i++)
            {
                for (int j = 0; j < valids.Count; j++)
                {
                    result[i, j] = a[valids[i], valids[j]];
                }
            }
            return result;
        }

        /// <summary>
        /// Each charge pair names two multiplets of one species seen at different charges. For
        /// each, the neutral mass is converted back to an uncalibrated m/z. Offsets at the grid
        /// nodes are then fitted so that the two members of each pair yield the same neutral mass.
        /// </summary>
        private static LinearInterpolator GetMassDependentCorrection(PeakListLayer peakList)
        {
            peakList.ReadIsotopeClusters();
            // Get charge pair list
            IsotopeCluster[] icl = peakList.IsotopeClusters;
            int[][] charges = peakList.ChargePairs;
            int nMplets = charges.Length;

            int[] charge1 = new int[nMplets];
            int[] charge2 = new int[nMplets];
            double[] mz1 = new double[nMplets];
            double[] mz2 = new double[nMplets];
            for (int index = 0; index < nMplets; index++)
            {
                int[] chargePair = charges[index];
                int i1 = chargePair[0];
                int i2 = chargePair[1];
                Multiplet mplet1 = peakList.GetMultiplet(i1);
                Multiplet mplet2 = peakList.GetMultiplet(i2);
                // The charge is taken from the multiplet's first isotope cluster.
                charge1[index] = icl[mplet1.IsotopeClusterIndices[0]].Charge;
                double massUncalMult1 = GetUncalibratedMultipletMass(peakList, mplet1);
                // For example, a neutral mass of 1000 at charge 2 gives 1000 / 2 + 1.00728 =
                // 501.00728.
                mz1[index] = massUncalMult1 / charge1[index] + Molecule.massProton;
                charge2[index] = icl[mplet2.IsotopeClusterIndices[0]].Charge;
                double massUncalMult2 = GetUncalibratedMultipletMass(peakList, mplet2);
                mz2[index] = massUncalMult2 / charge2[index] + Molecule.massProton;
            }

            double[] allMz = ArrayUtils.Concat(mz1, mz2);
            double[] mzGrid = Recalibration.GetVals(allMz, 40, 20.0);

            // One coefficient fewer than the number of grid nodes is fitted.
            double[] coefficient = new double[mzGrid.Length - 1];
            double chisq;
            // Null bounds make Mrqmin use the full double range.
            FitNonlin(mz1, mz2, charge1, charge2, mzGrid, nMplets, coefficient, null, null, out chisq);

            double[] additional = new double[coefficient.Length + 1];
            // The appended last element stays at its default zero, so the offset at the final grid
            // node is fixed at zero rather than fitted.
            Array.Copy(coefficient, additional, coefficient.Length);

            return new LinearInterpolator(mzGrid, additional);
        }

        private static double GetUncalibratedMultipletMass(PeakListLayer pl, Multiplet multiplet)
        {
            return GetUncalibratedMultipletMass(pl, multiplet.IsotopeClusterIndices, multiplet.IsotopePatternStarts,
                multiplet.MassDiffs);
        }

        /// <summary>
        /// Returns the intensity-weighted mean of the cluster masses, after subtracting each
        /// cluster's mass shift. Negative cluster indices are skipped; if every index is skipped,
        /// the result is 0/0, which is NaN.
        /// </summary>
        private static double GetUncalibratedMultipletMass(PeakListLayer pl, IList<int> isoClusterIndices, IList<int> isotopePatternStart,
            IList<double> massShifts)
        {
            double uncalibrated = 0;
            double valid = 0;
            for (int j = 0; j < isoClusterIndices.Count; j++)
            {
                if (isoClusterIndices[j] < 0) continue;

                double intensity;
                double un;
                GetUncalibratedMass(pl, isoClusterIndices[j], isotopePatternStart[j], out intensity, out un);
                uncalibrated += (un - massShifts[j]) * intensity;
                valid += intensity;
            }
            uncalibrated /= valid;
            return uncalibrated;

        }

        /// <summary>
        /// Each peak's neutral monoisotopic mass is (centerMz - proton) * charge, reduced by the
        /// average isotope spacing for its position j + isotopePatternStart and weighted by
        /// intensity. For example, m/z 500.5 at charge 2 gives (500.5 - 1.00728) * 2 = 998.985
        /// before that subtraction. Peaks with a negative position are skipped.
        /// </summary>
        private static void GetUncalibratedMass(PeakListLayer pl, int isotopeClusterIndex, int isotopePatternStart, out double intensity,
            out double uncalibrated)
        {
            IsotopeCluster ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            uncalibrated = 0;
            intensity = 0;
            int charge = ic.Charge;

            double fullyUsedIntensity = 0;
            for (int j = 0; j < ic.Count; j++)
            {
                if (j + isotopePatternStart < 0) continue;
                int index = ic.Members[j];
                double centerMz = pl.CenterMz[index];
                double monoMass = (centerMz - Molecule.massProton)*charge;
                double avgDif = MolUtil.GetAverageDifferenceToMonoisotope(monoMass, j + isotopePatternStart);
                double intens = pl.Intensities[index];
                if (intens > fullyUsedIntensity) fullyUsedIntensity = intens;
                uncalibrated += intens*(monoMass - avgDif);
                intensity += intens;
            }

            // Runs only if the first pass collected no intensity, for example when every position
            // was negative. It reuses all peaks and scales the one-step isotope spacing by the
            // position.
            if (intensity == 0)
            {
                for (int j = 0; j < ic.Count; j++)
                {
                    int index = ic.Members[j];
                    double centerMz = pl.CenterMz[index];
                    double monoMass = (centerMz - Molecule.massProton)*charge;
                    double avgDif = MolUtil.GetAverageDifferenceToMonoisotope(monoMass, 1);
                    double intens = pl.Intensities[index];
                    if (intens > fullyUsedIntensity) fullyUsedIntensity = intens;
                    // A peak at position 2 is shifted by twice the single-step spacing; a negative
                    // position shifts its mass upward.
                    uncalibrated += intens*(monoMass - (j + isotopePatternStart)*avgDif);
                    intensity += intens;
                }
            }
            // If the cluster's total intensity is still zero, the result is NaN.
            uncalibrated /= intensity;
        }


        /// <summary>
        /// The first call, with a negative lambda, initialises the work arrays and the starting
        /// chi-square. Steps repeat while lambda stays between 1e-60 and 1e60, for at most 500
        /// iterations. A last call with lambda zero produces the covariance and leaves chisq at the
        /// best accepted value. The parameters in a are updated in place.
        /// </summary>
        private static void FitNonlin(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2,
            double[] mzGrid, int ndata, double[] a, double[] amin, double[] amax, out double chisq)
        {
            int ma = a.Length;
            double[,] covar = new double[ma,ma];
            double[,] alpha = new double[ma,ma];
            double alamda = -1;
            double ochisq = 0.0;
            double[,] oneda = null;
            int mfit = 0;
            double[] atry = null;
            double[] beta = null;
            double[] da = null;
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alamda, ref ochisq, ref oneda, ref mfit,
                ref atry, ref beta, ref da);
            int itst = 0;
            while (alamda > 1e-60 && alamda < 1e60 && itst < 500)
            {
                Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alamda, ref ochisq, ref oneda, ref mfit,
                    ref atry, ref beta, ref da);
                itst++;
            }
            alamda = 0;
            Mrqmin(mz1, mz2, charge1, charge2, mzGrid, ndata, a, amin, amax, covar, alpha, out chisq, ref alamda, ref ochisq, ref oneda, ref mfit,
                ref atry, ref beta, ref da);
        }

        /// <summary>
        /// Performs one damped step. The diagonal of the curvature matrix is scaled by (1 + lambda)
        /// and the system is solved for the step. The trial parameters are evaluated: a lower
        /// chi-square accepts them and divides lambda by 10, while a higher one rejects them and
        /// multiplies lambda by 10.
        /// </summary>
        private static void Mrqmin(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2,
            double[] mzGrid, int ndata, double[] a, double[] amin, double[] amax, double[,] covar, double[,] alpha, out double chisq,
            ref double alamda, ref double ochisq, ref double[,] oneda, ref int mfit, ref double[] atry, ref double[] beta,
            ref double[] da)
        {
            if (amin == null)
            {
                amin = new double[a.Length];
                for (int i = 0; i < amin.Length; i++)
                    amin[i] = Double.MinValue;
            }
            if (amax == null)
            {
                amax = new double[a.Length];
                for (int i = 0; i < amax.Length; i++)
                    amax[i] = Double.MaxValue;
            }
            int ma = a.Length;
            int i1;
            if (alamda < 0)
            {
                atry = new double[ma];
                beta = new double[ma];
                da = new double[ma];
                mfit = ma;
                oneda = new double[mfit, 1];
                alamda = 0.001;  // This value plus (see below) the parameters a lead to very choppy curves
                Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, a, alpha, beta, out chisq);
                ochisq = chisq;
                for (i1 = 0; i1 < ma; i1++)
                    atry[i1] = a[i1];
            }
            for (int j = 0; j < mfit; j++)
            {
                for (int k = 0; k < mfit; k++)
                    covar[j, k] = alpha[j, k];
                covar[j, j] = alpha[j, j]*(1.0 + alamda);
                oneda[j, 0] = beta[j];
            }
            // Solves the damped system, leaving the step in oneda, which is copied into da.
            NumUtils.Gaussj(covar, mfit, oneda, 1);
            for (int j = 0; j < mfit; j++)
                da[j] = oneda[j, 0];
            // A lambda of zero means the fit is finished, so only the covariance is produced and
            // no step is tried.
            if (alamda == 0.0)
            {
                NumUtils.Covsrt(covar);
                chisq = ochisq;
            }
            else
            {
                for (int j = 0; j < ma; j++)
                {
                    double temp = a[j] + da[j];
                    // A component that would leave its bounds keeps its previous trial value
                    // instead of moving.
                    if (temp >= amin[j] && temp <= amax[j])
                    {
                        atry[j] = temp;
                    }
                    // else atry already has the right value
                }
                // covar and da receive the trial curvature and gradient. This is why an accepted
                // step copies them into alpha and beta below, while a rejected step leaves the
                // previous ones intact.
                Mrqcof(mz1, mz2, charge1, charge2, mzGrid, ndata, atry, covar, da, out chisq);
                if (chisq < ochisq)
                {
                    alamda *= 0.1;
                    ochisq = chisq;
                    for (int j = 0; j < ma; j++)
                    {
                        for (int k = 0; k < ma; k++)
                            alpha[j, k] = covar[j, k];
                        beta[j] = da[j];
                        a[j] = atry[j];
                    }
                }
                else
                {
                    alamda *= 10.0;
                    chisq = ochisq;
                }
            }
        }

        /// <summary>
        /// For each pair, the residual is (mz1 + offset1 - proton) * z1 - (mz2 + offset2 - proton)
        /// * z2, with the offsets taken from the interpolated curve. Its derivatives come from the
        /// interpolator's per-node weights. The lower triangle of alpha accumulates the products of
        /// derivatives, beta accumulates minus residual times derivative, and chisq is the sum of
        /// squared residuals. For example, m/z 501.00728 at charge 2 and m/z 334.34061 at charge 3
        /// both give 1000, so with zero offsets their residual is zero.
        /// </summary>
        private static void Mrqcof(IList<double> mz1, IList<double> mz2, IList<int> charge1, IList<int> charge2,
            double[] mzGrid, int ndata, double[] a, double[,] alpha, IList<double> beta, out double chisq)
        {
            int ma = a.Length;
            for (int j = 0; j < ma; j++)
            {
                for (int k = 0; k <= j; k++) alpha[j, k] = 0.0;
                beta[j] = 0.0;
            }
            chisq = 0.0;
            double[] dym = new double[ndata];
            double[][] dyda = new double[ndata][];
            for (int ij = 0; ij < ndata; ij++)
            {
                // A zero is appended for the final node, as in GetMassDependentCorrection, so the
                // fixed last offset also holds during fitting.
                double[] aa = new double[a.Length + 1];
                Array.Copy(a, aa, a.Length);
                var ls = new LinearInterpolator(mzGrid, aa);
                double[] m1;
                double[] m2;
                dym[ij] = (mz1[ij] + ls.Get(mz1[ij], out m1) - Molecule.massProton)*charge1[ij] -
                    (mz2[ij] + ls.Get(mz2[ij], out m2) - Molecule.massProton)*charge2[ij];
                dyda[ij] = new double[a.Length];
                for (int ia = 0; ia < a.Length; ia++)
                {
                    dyda[ij][ia] = m1[ia]*charge1[ij] - m2[ia]*charge2[ij];
                }
                for (int l = 0; l < ma; l++)
                {
                    double wt = dyda[ij][l];
                    for (int m = 0; m <= l; m++)
                        alpha[l, m] += wt*dyda[ij][m];
                    beta[l] -= dym[ij]*wt;
                }
                chisq += dym[ij]*dym[ij];
            }
            // Only the lower triangle was accumulated, so it is mirrored to make alpha symmetric.
            for (int l = 1; l < ma; l++)
                for (int m = 0; m < l; m++)
                    alpha[m, l] = alpha[l, m];
        }
    }
}
