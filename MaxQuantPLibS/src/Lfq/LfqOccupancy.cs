/*
 * Computes the modified fraction of each site of each modification in every label-free experiment,
 * and stores it with an error in the LFQ result. LfqOccupancies picks the modifications to use.
 * Occupy then gathers per-experiment intensities for the site's protein group, its modified
 * peptides and its unmodified peptides. CalcOccupancy compares each experiment with every other to
 * estimate the modified-to-unmodified ratio. CalcOcc turns each comparison into a log ratio with
 * an error, CalcOccs averages them, and TransformToOcc turns the ratio into a fraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MaxQuantPLibS.Lfq
{
    public static class LfqOccupancy
    {
        internal static void LfqOccupancies(LabelFreeQuantResult lfqResult, string mqparFile, CombinedData combinedData, int lfqInd)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var lfqFileInds = mqpar.GetLfqFileInds(lfqInd);
            var lfqExps = mqpar.GetExperimentValues(lfqFileInds);
            var mods = combinedData.GetInternalModifications();
            var usedMods = new HashSet<string>();
            // When restriction is on, modifications named in restrictMods are left out; otherwise
            // every internal modification is used.
            if (mqpar.restrictProteinQuantification)
            {
                var allowedMods = new HashSet<string>(mqpar.restrictMods);
                foreach (var mod in mods)
                {
                    if (!allowedMods.Contains(mod))
                    {
                        usedMods.Add(mod);
                    }
                }
            }
            else
            {
                foreach (var mod in mods)
                {
                    usedMods.Add(mod);
                }
            }
            for (var m = 0; m < mods.Length; m++)
            {
                if (usedMods.Contains(mods[m]))
                {
                    Occupy(m, combinedData, lfqExps, mqpar, lfqResult);
                }
                else
                {
                    // Unused modifications still get a call, with empty occupancy and error arrays
                    // at position 0 of a count of 1.
                    lfqResult.SetOccupancies(new double[]{}, new double[]{}, m, 0, 1);
                }
            }
        }

        private static void Occupy(int modInd, CombinedData cdata, IList<string> exps, MaxQuantParams mqpar,
            LabelFreeQuantResult lfqResult)
        {
            var siteCount = cdata.GetSiteCount(modInd);
            for (var i = 0; i < siteCount; i++)
            {
                var site = cdata.GetSiteAt(i, modInd);
                var bestPgIds = site.ProtGroupIds.ToArray();
                var bestPgInd = SelectProteinGroup(bestPgIds, lfqResult);
                var peptideMap = LfqCalc.GetPeptideMap(site, cdata);
                // Sites without best localization evidence or without a protein group get no
                // SetOccupancies call at all.
                if (site.BestLocEvidenceIndex < 0 || bestPgInd < 0)
                {
                    continue;
                }
                // Row 0 of the chosen group supplies one protein intensity per experiment, read
                // with the same index j as the site intensities.
                var intensitiesProtein = lfqResult.GetRow(bestPgInd, 0);
                var intensitiesMod = new double[exps.Count];
                var intensitiesUnmod = new double[exps.Count];
                for (var j = 0; j < exps.Count; j++)
                {
                    var exp = exps[j];
                    intensitiesMod[j] = site.GetIntensityMultiple(mqpar.GetFileIndices(exp), 0, peptideMap, null, mqpar.nModColumns).Sum();
                    intensitiesUnmod[j] = site.GetIntensityUnmod(mqpar.GetFileIndices(exp), 0, peptideMap);
                }
                var occs = new double[exps.Count];
                var errs = new double[exps.Count];
                for (var j = 0; j < occs.Length; j++)
                {
                    // All three intensities must be positive, because CalcOccupancy divides by
                    // them and takes logarithms.
                    if (intensitiesProtein[j] > 0 && intensitiesMod[j] > 0 && intensitiesUnmod[j] > 0)
                    {
                        occs[j] = CalcOccupancy(j, intensitiesProtein, intensitiesMod, intensitiesUnmod, out errs[j]);
                    }
                    else
                    {
                        occs[j] = double.NaN;
                        errs[j] = double.NaN;
                    }
                }
                lfqResult.SetOccupancies(occs, errs, modInd, i, siteCount);
            }
        }

        /// <summary>
        /// With several groups, picks the one whose row 0 intensities, summed over experiments, are
        /// largest. A result of -1 means there is no group.
        /// </summary>
        private static int SelectProteinGroup(IList<int> pgIds, LabelFreeQuantResult lfqResult)
        {
            if (pgIds.Count == 0)
            {
                return -1;
            }
            if (pgIds.Count == 1)
            {
                return pgIds[0];
            }
            var intSum = new double[pgIds.Count];
            for (var j = 0; j < intSum.Length; j++)
            {
                intSum[j] = lfqResult.GetRow(pgIds[j], 0).Sum();
            }
            return pgIds[intSum.MaxInd()];
        }

        /// <summary>
        /// For experiment i, forms log ratios of every other usable experiment j against i. For
        /// example, a protein intensity of 200 in j and 100 in i gives log 2. Returns NaN for both
        /// value and error when no other experiment has all three intensities positive.
        /// </summary>
        private static double CalcOccupancy(int i, IList<double> intensityProt, IList<double> intensityMod,
            IList<double> intensityUnmod, out double error)
        {
            var lrProt = new List<double>();
            var lrUnmod = new List<double>();
            var lrMod = new List<double>();
            for (var j = 0; j < intensityProt.Count; j++)
            {
                if (i == j)
                {
                    continue;
                }
                if (intensityProt[j] > 0 && intensityMod[j] > 0 && intensityUnmod[j] > 0)
                {
                    lrProt.Add(Math.Log(intensityProt[j] / intensityProt[i]));
                    lrMod.Add(Math.Log(intensityMod[j] / intensityMod[i]));
                    lrUnmod.Add(Math.Log(intensityUnmod[j] / intensityUnmod[i]));
                }
            }
            if (lrProt.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return TransformToOcc(CalcOcc(lrProt.ToArray(), lrMod.ToArray(), lrUnmod.ToArray(), out error));
        }

        /// <summary>
        /// Converts a modified-to-unmodified ratio x into the modified fraction x/(1+x); for
        /// example x = 0.5 gives 1/3, and NaN stays NaN.
        /// </summary>
        private static double TransformToOcc(double x)
        {
            return 1/(1 + 1/x);
        }

        /// <summary>
        /// If protein intensity equals modified plus unmodified, each comparison yields fac, the
        /// ratio M/U in experiment i. For example, unmodified and modified ratios relative to the
        /// protein of 0.5 and 2 give fac = (1-0.5)/(2-1) = 0.5.
        /// </summary>
        private static double CalcOcc(IList<double> lrProt, IList<double> lrMod, IList<double> lrUnmod, out double error)
        {
            var occs = new List<double>();
            var errs = new List<double>();
            for (var k = 0; k < lrProt.Count; k++)
            {
                var lrunmodex = lrUnmod[k] - lrProt[k];
                var lrmodex = lrMod[k] - lrProt[k];
                var fac = (1 - Math.Exp(lrunmodex))/(Math.Exp(lrmodex) - 1);
                // A non-positive ratio has no logarithm and is no valid amount, so that comparison
                // is dropped.
                if (fac <= 0)
                {
                    continue;
                }
                var err = Math.Sqrt(1/(1 - Math.Exp(lrunmodex))/(1 - Math.Exp(lrunmodex)) +
                                    1/
                                    (1 - Math.Exp(lrmodex))/
                                    (1 - Math.Exp(lrmodex)));
                // A relative modified ratio of exactly 1 divides by zero in both fac and err, and
                // the resulting infinite error drops the comparison here.
                if (double.IsNaN(err) || double.IsInfinity(err))
                {
                    continue;
                }
                // Ratios are kept as logs, so CalcOccs averages them geometrically.
                occs.Add(Math.Log(fac));
                errs.Add(err);
            }
            if (occs.Count == 0)
            {
                error = double.NaN;
                return double.NaN;
            }
            return CalcOccs(occs.ToArray(), errs.ToArray(), out error);
        }

        /// <summary>
        /// Averages the log ratios weighted by 1/err and returns the exp of the mean. For example,
        /// logs 0 and ln 4 with errors 1 and 1 give 2, with an error of sqrt(2)/2. A single
        /// comparison passes through with its own error.
        /// </summary>
        private static double CalcOccs(IList<double> occs, IList<double> errs, out double error)
        {
            if (occs.Count == 1)
            {
                error = errs[0];
                return Math.Exp(occs[0]);
            }
            double sum = 0, errSum = 0;
            for (var i = 0; i < occs.Count; i++)
            {
                sum += occs[i]/errs[i];
                errSum += 1/errs[i];
            }
            error = Math.Sqrt(occs.Count)/errSum;
            return Math.Exp(sum/errSum);
        }
    }
}
