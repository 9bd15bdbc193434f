/*
 * Reads standard proteins and their known amounts from ibaq.txt in the config folder and keeps
 * only those found in a protein group of the combined data. For each standard it sums an intensity
 * over all labels, once over all files and once per experiment. It then fits amount against
 * intensity and stores the coefficients in an IbaqResult that cdata.WriteIbaq persists. Quantify
 * does this with iBAQ values and QuantifyTop3 with Top3 values. GetData must run first, because
 * its three arrays share one index that the intensity arrays and the fit rely on.
 */
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Util;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using BaseLibS.Graph;
using System.Collections.Concurrent;
using BaseLibS.Num.Matrix;
using BaseLibS.Param;
using System.Linq;

namespace MaxQuantPLibS.Lfq
{
    /// <summary>
    /// This class uses protein groups for determining absolute concentrations using the IBAQ algorithm.
    /// Only proteins that are in the ibaq.txt file (see config path) are used.
    /// </summary>
    public static class AbsQuant
    {
        public const bool enhanced = false;

        /// <summary>
        /// As Quantify, with the Top3 values (the mean of the three most intense peptides) of the
        /// standard proteins fitted to their amounts. The Top3 columns read this fit from the
        /// IbaqResult; with iBAQ or AVALON on, the iBAQ step has written it (AVALON reads it for
        /// its iBAQ values), and it is kept.
        /// </summary>
        public static void QuantifyTop3(string mqparFile, string combinedFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            // With either flag set, the method returns before the combined folder is opened, so
            // nothing is computed or written.
            if (mqpar.ibaq || mqpar.avalon)
            {
                return;
            }
            var cdata = new CombinedData(combinedFolder);
            // protIds, props and protGroupIds come back filtered and aligned, so index i means the
            // same standard in all three and in top3.
            GetData(cdata, out var protIds, out var props, out var protGroupIds);
            var experiments = mqpar.AllExperimentValues;
            var top3 = new double[protIds.Length];
            // One zeroed intensity array per experiment, indexed like protIds, to be filled only
            // when the parameters have experiments.
            var top3Exps = experiments.Select(e => new double[protIds.Length]).ToArray();
            for (var i = 0; i < protIds.Length; i++)
            {
                var protGroup = cdata.GetProteinGroupAt(protGroupIds[i]);
                var peptideMap = protGroup.GetPeptideMap(cdata.GetPeptides());
                // The per-label values are added together, as for iBAQ.
                for (var which = 0; which < cdata.MaxMultiplicity; which++)
                {
                    // Passing null file indices asks for the value over all files, while the
                    // experiment call below passes that experiment's file indices.
                    top3[i] += protGroup.GetTop3(cdata, null, which, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                    // The HasExperiments test sits in the loop condition, so without experiments
                    // the per-experiment arrays stay zero and no experiment fit is made.
                    for (var j = 0; mqpar.HasExperiments && j < experiments.Length; j++)
                    {
                        top3Exps[j][i] += protGroup.GetTop3(cdata, mqpar.GetFileIndicesNoPtm(experiments[j]), which, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, true);
                    }
                }
            }
            // The overall fit gives a and b, and each experiment gets its own pair, keyed by
            // experiment name in dic.
            Fit(props, top3, out var a, out var b, mqpar.ibaqLogFit);
            var dic = new Dictionary<string, double[]>();
            for (var j = 0; mqpar.HasExperiments && j < experiments.Length; j++)
            {
                Fit(props, top3Exps[j], out var d, out var e, mqpar.ibaqLogFit);
                dic.Add(experiments[j], new double[] { d, e });
            }
            cdata.IbaqResult = new IbaqResult(a, b, dic);
            cdata.WriteIbaq();
        }

        /// <summary>
        /// Computes the iBAQ value of each standard protein, summed over labels 0 to
        /// MaxMultiplicity-1, overall and per experiment, then fits these values to the known
        /// amounts and writes the result.
        /// </summary>
        public static void Quantify(string mqparFile, string combinedFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            var protSet = mqpar.GetProteinSet();
            string[] protIds;
            double[] props;
            int[] protGroupIds;
            GetData(cdata, out protIds, out props, out protGroupIds);
            var ibaq = new double[protIds.Length];
            var experiments = mqpar.AllExperimentValues;
            var ibaqsExps = new double[experiments.Length][];
            for (var i = 0; i < ibaqsExps.Length; i++)
            {
                ibaqsExps[i] = new double[protIds.Length];
            }

            for (var i = 0; i < protIds.Length; i++)
            {
                var protGroup = cdata.GetProteinGroupAt(protGroupIds[i]);
                var peptideMap = protGroup.GetPeptideMap(cdata.GetPeptides());
                var protId = protIds[i];
                var protein = protSet.Get(protId);
                // A decoy is digested as an empty string rather than its stored sequence.
                var sequence = protein.Decoy ? "" : protein.AaSequence;
                // Theoretical peptide counts are computed for every enzyme set in
                // cdata.AllEnzymes, keyed by that set.
                var pepCounts = GetIbaqPeptideCount(sequence, cdata, mqpar, cdata.AllEnzymes);
                var enzyme = GetEnzyme(mqpar);
                // The cast to object makes this a reference null test that skips any overloaded ==
                // on EquatableArray; without one common enzyme set, -1 is passed as the count.
                var allEnzymeCount = (object)enzyme != null ? pepCounts[enzyme] : -1;
                var experimentEnzymeCount = new Dictionary<string, int>();
                foreach (var experiment in mqpar.AllExperimentValues)
                {
                    var fileIndices = mqpar.GetFileIndices(experiment);
                    // Each experiment takes its enzyme set from its own files, so experiments
                    // digested differently get different peptide counts.
                    enzyme = GetEnzyme(mqpar, fileIndices);
                    if ((object)enzyme != null)
                    {
                        experimentEnzymeCount.Add(experiment, pepCounts[enzyme]);
                    }
                    else
                    {
                        experimentEnzymeCount.Add(experiment, -1);
                    }
                }
                // Only multiplicities 1 to 3 are handled, and any other value leaves ibaq[i] at
                // zero; for example, with multiplicity 2 the value is GetIbaq for label 0 plus
                // GetIbaq for label 1.
                switch (cdata.MaxMultiplicity)
                {
                    case 1:
                        var ibaq1 = protGroup.GetIbaq(cdata, 0, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        ibaq[i] = ibaq1;
                        break;
                    case 2:
                        var ibaq21 = protGroup.GetIbaq(cdata, 0, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        var ibaq22 = protGroup.GetIbaq(cdata, 1, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        ibaq[i] = ibaq21 + ibaq22;
                        break;
                    case 3:
                        var ibaq31 = protGroup.GetIbaq(cdata, 0, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        var ibaq32 = protGroup.GetIbaq(cdata, 1, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        var ibaq33 = protGroup.GetIbaq(cdata, 2, allEnzymeCount, 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false);
                        ibaq[i] = ibaq31 + ibaq32 + ibaq33;
                        break;
                }
                if (mqpar.HasExperiments)
                {
                    for (var j = 0; j < experiments.Length; j++)
                    {
                        var experiment = experiments[j];
                        switch (cdata.MaxMultiplicity)
                        {
                            case 1:
                                // The per-experiment call takes the experiment's file indices and
                                // its own enzyme count, and its last argument is true, unlike the
                                // overall call.
                                var ibaqExperiment1 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 0, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                ibaqsExps[j][i] = ibaqExperiment1;
                                break;
                            case 2:
                                var ibaqExperiment21 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 0, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                var ibaqExperiment22 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 1, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                ibaqsExps[j][i] = ibaqExperiment21 + ibaqExperiment22;
                                break;
                            case 3:
                                var ibaqExperiment31 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 0, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                var ibaqExperiment32 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 1, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                var ibaqExperiment33 = protGroup.GetIbaq(cdata, mqpar.GetFileIndicesNoPtm(experiment), 2, experimentEnzymeCount[experiment], 1, 0, false, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, peptideMap, false, true);
                                ibaqsExps[j][i] = ibaqExperiment31 + ibaqExperiment32 + ibaqExperiment33;
                                break;
                        }
                    }
                }
            }
            double a, b;
            // props are the known amounts and ibaq the measured values, aligned by index with
            // protIds.
            Fit(props, ibaq, out a, out b, mqpar.ibaqLogFit);
            var dic = new Dictionary<string, double[]>();
            if (mqpar.HasExperiments)
            {
                for (var j = 0; j < experiments.Length; j++)
                {
                    double d, e;
                    Fit(props, ibaqsExps[j], out d, out e, mqpar.ibaqLogFit);
                    dic.Add(experiments[j], new double[] { d, e });
                }
            }
            // Dictionary.Add throws if two experiments share a name; the stored pairs are {a, b}
            // in the order that Fit returns them.
            cdata.IbaqResult = new IbaqResult(a, b, dic);
            cdata.WriteIbaq();
        }

        /// <summary>
        /// Drops each point where the amount or the intensity is NaN or infinite, then fits with
        /// intensity as x and amount as y. In log mode, zero or negative values drop out too, since
        /// their logarithm is infinite or NaN. For example, amounts 10 and 20 with intensities 100
        /// and 200 give a = 0.1 in linear mode.
        /// </summary>
        private static void Fit(IList<double> conc, IList<double> intensities, out double a, out double b, bool logFit)
        {
            if (logFit)
            {
                var concs = new List<double>();
                var ints = new List<double>();
                for (var i = 0; i < conc.Count; i++)
                {
                    var x = Math.Log(conc[i]);
                    var y = Math.Log(intensities[i]);
                    if (!double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y))
                    {
                        concs.Add(x);
                        ints.Add(y);
                    }
                }
                // The argument order is swapped here: ints become x and concs become y, so the fit
                // predicts log amount from log intensity.
                DoLogFit(ints.ToArray(), concs.ToArray(), out a, out b);
            }
            else
            {
                var concs = new List<double>();
                var ints = new List<double>();
                for (var i = 0; i < conc.Count; i++)
                {
                    var x = conc[i];
                    var y = intensities[i];
                    if (!double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y))
                    {
                        concs.Add(x);
                        ints.Add(y);
                    }
                }
                // In linear mode b is always 0, so the model is amount = a × intensity.
                DoLinFit(ints.ToArray(), concs.ToArray(), out a, out b);
            }
        }

        /// <summary>
        /// Fits y = a·x through the origin, because the basis lambda fills a single column with x.
        /// With no points it returns a = 1 and b = 0.
        /// </summary>
        private static void DoLinFit(double[] x, double[] y, out double a, out double b)
        {
            b = 0;
            if (x.Length < 1)
            {
                a = 1;
                return;
            }

            var par = new double[1];
            // par receives the coefficient for the one basis function, which is x itself.
            NumUtils.LinFit2(x, y, par, (x1, a1) => { a1[0] = x1; });
            a = par[0];
        }

        /// <summary>
        /// Fits y = a·x + b, with basis columns x and 1. With fewer than two points it returns a =
        /// 1 and b = 0. For example, log intensities of 100 and 10000 with log amounts of 1 and 100
        /// give a = 1 and b = ln 0.01, about -4.6.
        /// </summary>
        private static void DoLogFit(double[] x, double[] y, out double a, out double b)
        {
            if (x.Length < 2)
            {
                a = 1;
                b = 0;
                return;
            }

            var par = new double[2];
            NumUtils.LinFit2(x, y, par, (x1, a1) => { a1[0] = x1; a1[1] = 1; });
            a = par[0];
            b = par[1];
        }

        /// <summary>
        /// Returns the single enzyme set used by the given files in normal enzyme mode, or null
        /// when there are none or more than one distinct set.
        /// </summary>
        public static EquatableArray<string> GetEnzyme(MaxQuantParams mqpar, HashSet<int> fileIndices)
        {
            var all = GetAllEnzymes(mqpar, fileIndices);
            return all.Length == 1 ? all[0] : null;
        }

        /// <summary>
        /// Same as the file-set overload, but over every file in the parameters.
        /// </summary>
        public static EquatableArray<string> GetEnzyme(MaxQuantParams mqpar)
        {
            var all = GetAllEnzymes(mqpar);
            return all.Length == 1 ? all[0] : null;
        }

        /// <summary>
        /// Collects the distinct enzyme lists of the files' parameter groups, using EquatableArray
        /// equality, so repeated lists count once. For example, files with [Trypsin/P], [Trypsin/P]
        /// and [LysC] give two sets, so GetEnzyme returns null.
        /// </summary>
        private static EquatableArray<string>[] GetAllEnzymes(MaxQuantParams mqpar, IEnumerable<int> fileIndices)
        {
            var enzymes = new HashSet<EquatableArray<string>>();
            foreach (var gp in fileIndices.Select(mqpar.GetGroupParamsForFile))
            {
                // Files whose enzyme mode is not Normal add no enzyme set.
                if (gp.enzymeMode != EnzymeMode.Normal)
                {
                    continue;
                }
                enzymes.Add(new EquatableArray<string>(gp.enzymes));
            }
            return enzymes.ToArray();
        }

        /// <summary>
        /// Same as above, but loops over file indices 0 to FileCount-1.
        /// </summary>
        private static EquatableArray<string>[] GetAllEnzymes(MaxQuantParams mqpar)
        {
            var enzymes = new HashSet<EquatableArray<string>>();
            for (var i = 0; i < mqpar.FileCount; i++)
            {
                var gp = mqpar.GetGroupParamsForFile(i);
                if (gp.enzymeMode != EnzymeMode.Normal)
                {
                    continue;
                }
                enzymes.Add(new EquatableArray<string>(gp.enzymes));
            }
            return enzymes.ToArray();
        }

        /// <summary>
        /// Maps each given enzyme set to the number of peptides that DigestionUtil.CountPeptides
        /// finds in the sequence. A null sequence counts as 0 for every set.
        /// </summary>
        public static Dictionary<EquatableArray<string>, int> GetIbaqPeptideCount(string sequence, IProteinQuantData cdata, MaxQuantParams mqpar, EquatableArray<string>[] allEnzymes)
        {
            var counts = new Dictionary<EquatableArray<string>, int>();
            foreach (var enzyme in allEnzymes)
            {
                // The count uses the independentEnzymes flag and minPepLen from the parameters,
                // plus the fixed argument 30.
                var count = sequence != null ? DigestionUtil.CountPeptides(sequence, Tables.ToEnzymes(enzyme.Array), mqpar.independentEnzymes, mqpar.minPepLen, 30) : 0;
                counts.Add(enzyme, count);
            }
            return counts;
        }

        /// <summary>
        /// Loads the standard table and links each entry to a protein-group index, then drops
        /// entries that no group contains.
        /// </summary>
        private static void GetData(CombinedData cdata, out string[] protIds, out double[] conc, out int[] protGroupIds)
        {
            var f = Path.Combine(FileUtils.GetConfigPath(), "ibaq.txt");
            protIds = TabSep.GetColumn("Protein ID", f, '\t');
            conc = TabSep.GetDoubleColumn("Amount", f, '\t');
            // Both columns are reordered by protein ID so that Array.BinarySearch below can look
            // up IDs, and amounts stay paired with their IDs.
            var order = ArrayUtils.Order(protIds);
            protIds = ArrayUtils.SubArray(protIds, order);
            conc = ArrayUtils.SubArray(conc, order);
            protGroupIds = new int[protIds.Length];
            for (var i = 0; i < protGroupIds.Length; i++)
            {
                protGroupIds[i] = -1;
            }
            // For each group, only the first of its protein IDs found in the table is linked. If a
            // later group holds the same standard, it overwrites the earlier index, so the last
            // such group wins.
            for (var i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                foreach (var protId in pg.ProteinIds)
                {
                    // If the table lists an ID twice, the search returns one of the copies, and
                    // the other copy keeps -1 and is dropped below.
                    var j = Array.BinarySearch(protIds, protId);
                    if (j < 0)
                    {
                        continue;
                    }
                    protGroupIds[j] = i;
                    break;
                }
            }
            // Keeps only the linked entries, so in the returned arrays every protGroupIds value is
            // at least 0.
            var l = new List<int>();
            for (var i = 0; i < protIds.Length; i++)
            {
                if (protGroupIds[i] < 0)
                {
                    continue;
                }
                l.Add(i);
            }
            var sel = l.ToArray();
            protIds = ArrayUtils.SubArray(protIds, sel);
            conc = ArrayUtils.SubArray(conc, sel);
            protGroupIds = ArrayUtils.SubArray(protGroupIds, sel);
        }
    }
}
