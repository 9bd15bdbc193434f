/*
 * Computes label-free protein and peptide intensities in three stages that are run as separate
 * calls. CalcNormCoeffs fits one log-scale normalization coefficient per raw file of an LFQ group,
 * with the first file as the fixed reference. It does this with a Levenberg–Marquardt fit that
 * minimizes squared log-ratios of shared peptide intensities between experiment pairs, and writes
 * the coefficients to disk. Quantify reads those coefficients, quantifies its job's slice of
 * protein groups and writes one temporary result per job. Collect merges the temporary results,
 * adds peptide intensities and stores the result in that group's slot of the label-free result
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantLibS.Base;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MaxQuantPLibS.Lfq
{
    /// <summary>
    /// All state lives in parameters and on-disk files. Normalization coefficients must be written
    /// before Quantify runs, and every job's temporary file must exist before Collect runs.
    /// </summary>
    public static class LfqCalc
    {
        /// <summary>
        /// Fixed to true and passed through QuantifyImpl, so protein quantification takes, per
        /// species and experiment, the largest normalized intensity over the experiment's raw files
        /// rather than their sum.
        /// </summary>
        private const bool prefracMaxIntensityConst = true;
        /// <summary>
        /// Fixed to true, so GetProteinInfo keeps only the most intense evidence per peptide,
        /// charge and raw file position.
        /// </summary>
        private const bool filterEvidenceByFile = true;


        /// <summary>
        /// Returns the site's own peptide map extended by every peptide of each protein group the
        /// site belongs to, keyed by peptide index. Entries already present from the site map are
        /// kept, not replaced.
        /// </summary>
        public static Dictionary<int, IdentifiedPeptide> GetPeptideMap(Site site, CombinedData combinedData)
        {
            var d = site.GetPeptideMapSmall(combinedData.GetPeptides());
            foreach (var id in site.ProtGroupIds)
            {
                var protGroup = combinedData.GetProteinGroupAt(id);
                foreach (var ip in protGroup.PeptideIds)
                {
                    if (!d.ContainsKey(ip))
                    {
                        var peptide = combinedData.GetPeptideAt(ip);
                        d.Add(ip, peptide);
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Merges the per-job temporary results for LFQ group lfqInd into one result,
        /// post-processes it for labeled data, stores it and deletes the temporary files. nfiles is
        /// the job count. It is capped at the protein group count because Quantify writes no file
        /// for surplus jobs; for example, 8 jobs over 5 groups leave files 0 to 4.
        /// </summary>
        public static void Collect(string mqparFile, string combinedFolder, int nfiles, int lfqInd, bool isCustomQuant)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var fileInds = mqpar.GetLfqFileInds(lfqInd);
            // Multiplicity comes from the parameter group of the first LFQ file and is applied to
            // the whole group.
            var gparams = mqpar.GetGroupParamsForFile(fileInds[0]);
            var multiplicity = gparams.Multiplicity;
            var combinedData = new CombinedData(combinedFolder);
            IProteinQuantData data = isCustomQuant ? (IProteinQuantData) new CustomProteinQuantData(combinedData) : combinedData;
            var nprots = data.ProteinGroupCount;
            nfiles = Math.Min(nfiles, nprots);
            // The coefficients must already exist; they are read from the same prefix QuantifyLfq
            // uses and go both into the result and into the peptide intensities.
            var br = FileUtils.GetBinaryReader(data.LfqNormPrefix + lfqInd);
            var norm = FileUtils.ReadDoubleArray(br);
            var exps = mqpar.GetExperimentValues(fileInds);
            // Sorted the same way as in QuantifyLfq, so the experiment columns of the job files
            // and of the merged result line up.
            Array.Sort(exps);
            var npepts = combinedData.PeptideCount;
            // Sized for all protein groups and peptides; protein rows are filled only from the job
            // files below.
            var result = new LabelFreeQuantResult(exps, nprots, npepts, multiplicity, norm);
            for (var i = 0; i < nfiles; i++)
            {
                var tmpFile = data.TmpLfqPrefix + i;
                var br1 = FileUtils.GetBinaryReader(tmpFile);
                var res = new LabelFreeQuantResult(br1);
                // Each job file holds a full-size matrix in which only its own protein range was
                // set. Cells with zero-length arrays are skipped, so the jobs' ranges overlay
                // without overwriting each other.
                for (var j = 0; j < res.ProteinGroupIntensities.GetLength(0); j++)
                {
                    for (var k = 0; k < res.ProteinGroupIntensities.GetLength(1); k++)
                    {
                        if (res.ProteinGroupIntensities[j, k].Length == 0)
                        {
                            continue;
                        }
                        result.ProteinGroupIntensities[j, k] = res.ProteinGroupIntensities[j, k];
                    }
                }
                br1.Close();
            }
            // Deletion comes after all files are read, so a failure while reading leaves every
            // temporary file in place.
            for (var i = 0; i < nfiles; i++)
            {
                var tmpFile = data.TmpLfqPrefix + i;
                File.Delete(tmpFile);
            }
            // Data with more than one label channel gets median adjustment, and doublet ratios are
            // filled in only for exactly two labels.
            if (multiplicity != 1)
            {
                result.AdjustMedians();
            }
            if (multiplicity == 2)
            {
                result.FillInDoubletRatios(data, exps, mqpar, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres);
            }

            // Occupancies are computed from combinedData, so custom quantification data skips
            // them.
            if (!isCustomQuant)
            {
                LfqOccupancy.LfqOccupancies(result, mqparFile, combinedData, lfqInd);
            }

            // Group 0 creates the array and puts its result into every slot as a placeholder. Each
            // later group loads the stored array and replaces only its own slot, so group 0 must
            // be collected before the others.
            if (lfqInd == 0)
            {
                data.LabelFreeResult = new LabelFreeQuantResult[mqpar.LfqGroupCount];
                for (var i = 0; i < mqpar.LfqGroupCount; i++)
                {
                    data.LabelFreeResult[i] = result;
                }
            }
            else
            {
                data.ReadLabelFree();
                data.LabelFreeResult[lfqInd] = result;
            }
            // Peptide intensities are filled into the same result object before the array is
            // written, so they are stored with it.
            CalcPeptideLfq(result, combinedData, mqpar, multiplicity, exps, fileInds, norm);
            data.WriteLabelFree();
        }

        /// <summary>
        /// Fills PeptideIntensities[peptide, label] with one value per experiment: the normalized
        /// sum of the peptide's evidence intensities in that experiment's raw files for that label,
        /// computed by the public GetIntensity overload.
        /// </summary>
        private static void CalcPeptideLfq(LabelFreeQuantResult result, CombinedData combinedData, MaxQuantParams mqpar, int multiplicity, string[] exps,
        int[] fileInds, double[] norm)
        {
            for (var i = 0; i < combinedData.PeptideCount; i++)
            {
                var peptide = combinedData.GetPeptideAt(i);
                for (var sil = 0; sil < multiplicity; sil++)
                {
                    var intens = new double[exps.Length];
                    for (var j = 0; j < intens.Length; j++)
                    {
                        // sil is passed as the label index which; each evidence's coefficient is
                        // looked up by its file's position in fileInds.
                        intens[j] = GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exps[j]), sil, mqpar.restrictProteinQuantification, fileInds, norm);
                    }
                    result.PeptideIntensities[i, sil] = intens;
                }
            }
        }

        /// <summary>
        /// Quantifies the slice of protein groups assigned to job jobIndex of njobs and writes it
        /// to a temporary file named by the job index. With no more groups than jobs, each job
        /// takes one group and surplus jobs return. Otherwise the range is split evenly by
        /// rounding; for example, 10 groups over 3 jobs give 0–2, 3–6 and 7–9.
        /// </summary>
        public static void Quantify(string mqparFile, string combinedFolder, int jobIndex, int njobs, int lfqInd, bool isCustomQuant)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var fileInds = mqpar.GetLfqFileInds(lfqInd);
            var combinedData = new CombinedData(combinedFolder);
            IProteinQuantData data = isCustomQuant ? (IProteinQuantData) new CustomProteinQuantData(combinedData) : combinedData;
            var nprots = data.ProteinGroupCount;
            if (nprots <= njobs)
            {
                var iprot = jobIndex;
                if (iprot >= nprots)
                {
                    return;
                }
                // The single group is passed as both the inclusive start and the inclusive end.
                QuantifyImpl(jobIndex, mqparFile, data, iprot, iprot, lfqInd, fileInds, true);
            }
            else
            {
                // Each job's end is the next job's start minus one, so together the ranges cover
                // every group exactly once.
                var start = (int)Math.Round((double)jobIndex / njobs * nprots);
                var end = (int)Math.Round((jobIndex + 1d) / njobs * nprots) - 1;
                QuantifyImpl(jobIndex, mqparFile, data, start, end, lfqInd, fileInds, true);
            }
        }

        /// <summary>
        /// Takes the label multiplicity and the minimum ratio count from the parameter group of the
        /// first LFQ file; all files of the LFQ group are quantified with these values.
        /// </summary>
        private static void QuantifyImpl(int jobIndex, string mqparFile, IProteinQuantData combinedData, int istart, int iend, int lfqInd, int[] fileInds, bool x)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var gparams = mqpar.GetGroupParamsForFile(fileInds[0]);
            var multiplicity = gparams.Multiplicity;
            QuantifyLfq(jobIndex, combinedData, mqpar, lfqInd, fileInds, multiplicity, istart, iend, prefracMaxIntensityConst, gparams.lfqMinRatioCount, x);
        }

        /// <summary>
        /// Computes protein intensities for groups istart to iend inclusive, for every label, and
        /// writes the result to TmpLfqPrefix plus jobIndex, where Collect reads it back.
        /// </summary>
        private static void QuantifyLfq(int jobIndex, IProteinQuantData combinedData, MaxQuantParams mqpar, int lfqInd, int[] fileInds, int multiplicity,
            int istart, int iend, bool prefracMaxIntensity, int minRatioCount, bool x)
        {
            var br = FileUtils.GetBinaryReader(combinedData.LfqNormPrefix + lfqInd);
            var norm = FileUtils.ReadDoubleArray(br);
            br.Close();
            // Built with 0. Its Interpolate value is exponentiated in CalcNormalizedIntensity to
            // scale each intensity before normalization.
            var cs = new IntensityCorrectionFunc(0d);
            var npg = combinedData.ProteinGroupCount;

            // Experiments are sorted so the column order matches Collect, and each experiment is
            // mapped to the set of raw file indices it contains.
            var experiments = mqpar.GetExperimentValues(fileInds);
            Array.Sort(experiments);
            var rawFileIndices = new HashSet<int>[experiments.Length];
            for (var i = 0; i < experiments.Length; i++)
            {
                rawFileIndices[i] = mqpar.GetFileIndices(experiments[i]);
            }
            // Built with zero peptides because peptide intensities are added only in Collect;
            // InitNaN runs before any protein row is set.
            var result = new LabelFreeQuantResult(experiments, npg, 0, multiplicity, norm);
            result.InitNaN();

            for (var sil = 0; sil < multiplicity; sil++)
            {
                for (var ipg = istart; ipg <= iend; ipg++)
                {
                    Calc(ipg, combinedData, rawFileIndices, sil, experiments, norm, mqpar, minRatioCount, result, prefracMaxIntensity, fileInds,
                        multiplicity, cs, x);
                }
            }
            WriteLabelFree(result, combinedData.TmpLfqPrefix + jobIndex);
        }

        /// <summary>
        /// Writes the result in binary form; folder is used directly as the file path of the
        /// writer.
        /// </summary>
        public static void WriteLabelFree(LabelFreeQuantResult result, string folder)
        {
            var folderName = folder;
            var bw = FileUtils.GetBinaryWriter(folderName);
            result.Write(bw);
            bw.Close();
        }

        /// <summary>
        /// Combines the intensities of one peptide species across the raw files of one experiment.
        /// Each intensity is scaled by exp(cs.Interpolate(log intensity)) and by exp of its file's
        /// coefficient; file position 0 and negative positions use a factor of 1. With
        /// prefracMaxIntensity the largest scaled value wins, otherwise the values are summed. For
        /// example, 100 at position 0 and 50 at position 2 with norm[1] = ln 2 give 100 under max
        /// and 200 under sum, before correction.
        /// </summary>
        private static double CalcNormalizedIntensity(IList<double> intensities, IList<int> fileIndices, IList<double> norm,
            bool prefracMaxIntensity, IntensityCorrectionFunc cs)
        {
            var result = 0.0;
            for (var i = 0; i < intensities.Count; i++)
            {
                var ci = intensities[i] * Math.Exp(cs.Interpolate(Math.Log(intensities[i])));
                var ifile = fileIndices[i];
                var r = 0.0;
                // norm holds one coefficient per file position after the first, hence the shift by
                // one.
                if (ifile > 0)
                {
                    r = norm[ifile - 1];
                }
                var ni = Math.Exp(r) * ci;
                // The maximum starts at 0, so when every scaled value is nonpositive the result is
                // 0.
                if (prefracMaxIntensity)
                {
                    if (ni > result)
                    {
                        result = ni;
                    }
                }
                else
                {
                    result += ni;
                }
            }
            return result;
        }

        /// <summary>
        /// Fits the normalization coefficients for LFQ group lfqInd and writes them to lfqNorm_
        /// plus the group index in the combined folder. Normalization always uses the
        /// maximum-over-fractions intensity.
        /// </summary>
        public static void CalcNormCoeffs(string mqparFile, string combinedFolder, int nthreads, int lfqInd)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);
            var fileInds = mqpar.GetLfqFileInds(lfqInd);
            var normCoeffs = CalcNormCoefficients(combinedData, fileInds, nthreads, mqpar, true);
            var bw = FileUtils.GetBinaryWriter(combinedData.Folder + Path.DirectorySeparatorChar + "lfqNorm_" + lfqInd);
            FileUtils.Write(normCoeffs, bw);
            bw.Close();
        }

        /// <summary>
        /// Quantifies one protein group for one label. It collects per-experiment evidence and
        /// derives pairwise log ratios between experiments. It then selects the block of
        /// experiments to quantify, and ProteinRatiosAndSignificance turns the ratios and total
        /// intensities into the row stored at i.
        /// </summary>
        private static void Calc(int i, IProteinQuantData combinedData, IList<HashSet<int>> rawFileIndices, int silInd, ICollection<string> exps,
            IList<double> norm, MaxQuantParams mqpar, int minRatioCount, LabelFreeQuantResult result, bool prefracMaxIntensity, int[] fileIndices,
            int multiplicity, IntensityCorrectionFunc cs, bool x)
        {
            var protGroup = combinedData.GetProteinGroupAt(i);
            var peptideMap = protGroup.GetPeptideMap(combinedData.GetPeptides());
            GetProteinInfo(
                protGroup, combinedData, rawFileIndices, silInd, exps.Count, norm,
                out var pepIds, out var charges, out var intensitiesSmall, out var fileInds, out var hasMsms,
                out var totalIntensities, out var peps, mqpar, peptideMap, fileIndices, multiplicity, x);
            // lratios[j][k] compares experiment j with experiment k for every k smaller than j.
            var lratios = CalcLogRatios(intensitiesSmall, fileInds, hasMsms, pepIds, charges, norm, minRatioCount, out var counts, prefracMaxIntensity, mqpar.lfqStabilizeLargeRatios,
                cs, mqpar.lfqRequireMsms);
            var block = GetQuantificationBlock(lratios, peps);
            // totalIntensities are the summed normalized evidence intensities per experiment, as
            // produced by GetProteinInfo.
            var res = ProteinRatiosAndSignificance.CalcResultIntensitiesWeights(block, exps.Count, lratios, totalIntensities);
            result.SetProteinGroupRow(res, i, silInd);
        }

        /// <summary>
        /// Chooses which experiments are quantified together, using the ratio matrix. If several
        /// largest blocks tie, the one whose experiments have the smallest product of PEP values
        /// wins. For example, block {0,1} with 0.01 and 0.02 (product 0.0002) beats block {2,3}
        /// with 0.1 and 0.1 (product 0.01).
        /// </summary>
        private static int[] GetQuantificationBlock(double[][] lratios, IList<double> peps)
        {
            int[] block;
            var blocks = ProteinRatiosAndSignificance.GetBlocks(lratios);
            blocks = ProteinRatiosAndSignificance.GetLargestBlocks(blocks);
            if (blocks.Length == 1)
            {
                block = blocks[0];
            }
            else
            {
                var dists = new double[blocks.Length];
                for (var i = 0; i < blocks.Length; i++)
                {
                    dists[i] = ArrayUtils.Product(ArrayUtils.SubArray(peps, blocks[i]));
                }
                block = blocks[ArrayUtils.MinInd(dists)];
            }
            return block;
        }

        /// <summary>
        /// Builds a lower-triangular matrix in which result[j][k], for k &lt; j, is the log ratio
        /// of experiment j over k. The entry is NaN where too few shared species exist, and counts
        /// holds the shared species count (0 where the ratio is NaN). Four experiments give rows of
        /// length 0, 1, 2 and 3, six ratios in all.
        /// </summary>
        private static double[][] CalcLogRatios(IList<double[]> intensities, IList<int[]> fileInds, IList<bool[]> hasMsms, IList<int[]> pepIds,
            IList<int[]> charges, IList<double> norm, int minPeptides, out int[][] counts,
            bool prefracMaxIntensity, bool stabilize, IntensityCorrectionFunc cs, bool requireMsms)
        {
            var n = intensities.Count;
            var result = new double[n][];
            counts = new int[n][];
            for (var j = 0; j < n; j++)
            {
                result[j] = new double[j];
                counts[j] = new int[j];
                for (var k = 0; k < j; k++)
                {
                    result[j][k] = CalcLogRatio(
                        intensities[j], fileInds[j], hasMsms[j], intensities[k], fileInds[k], hasMsms[k],
                        pepIds[j], pepIds[k], charges[j], charges[k],
                        norm, minPeptides, out counts[j][k], prefracMaxIntensity, stabilize, cs, requireMsms);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the single-experiment overload for each experiment and fills the parallel
        /// per-experiment arrays; mInd is the label index and is passed through unchanged.
        /// </summary>
        private static void GetProteinInfo(ProteinGroup proteinGroup, IProteinQuantData combinedData, IList<HashSet<int>> rawFileIndices, int mInd, int nexp,
            IList<double> norm,
            out int[][] pepIds, out int[][] charges, out double[][] intensities,
            out int[][] fileInds, out bool[][] hasMsms,
            out double[] totalIntensities, out double[] peps, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap,
            int[] fileIndices, int multiplicity, bool x)
        {
            pepIds = new int[nexp][];
            charges = new int[nexp][];
            intensities = new double[nexp][];
            fileInds = new int[nexp][];
            hasMsms = new bool[nexp][];
            totalIntensities = new double[nexp];
            peps = new double[nexp];
            for (var i = 0; i < nexp; i++)
            {
                GetProteinInfo(
                    proteinGroup, combinedData, rawFileIndices[i], mInd, norm, out totalIntensities[i], out pepIds[i], out charges[i],
                    out intensities[i], out fileInds[i],
                    out hasMsms[i],
                    out peps[i], mqpar, peptideMap, fileIndices, multiplicity, x);
            }
        }

        /// <summary>
        /// Gathers, for one experiment and label, parallel arrays of peptide id, charge, intensity,
        /// file position and MS/MS flag. These cover the protein group's multiplet and isotope
        /// MS/MS evidence in the experiment's raw files. The arrays are then reduced per file, and
        /// the PEP product and the normalized total intensity are derived from them.
        /// </summary>
        private static void GetProteinInfo(ProteinGroup proteinGroup, IProteinQuantData combinedData, HashSet<int> rawFileIndices, int mInd,
            IList<double> norm,
            out double totalIntensities, out int[] pepIds, out int[] charges, out double[] intensities,
            out int[] fileInds,
            out bool[] hasMsms,
            out double peps, MaxQuantParams mqpar, IDictionary<int, IdentifiedPeptide> peptideMap, int[] fileIndices, int multiplicity, bool x)
        {
            var evidences = proteinGroup.GetMultipletEvidenceRestricted(combinedData, rawFileIndices, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, peptideMap, x);
            var nev = evidences.Length;
            var pepIds1 = new int[nev];
            var charges1 = new int[nev];
            var int1 = new double[nev];
            var f11 = new int[nev];
            var hasMsms1 = new bool[nev];
            for (var i = 0; i < nev; i++)
            {
                var ev = evidences[i];
                var modPept = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId);
                pepIds1[i] = modPept.PeptideId;
                charges1[i] = ev.Charge;
                // A negative label index takes the sum over all labels.
                int1[i] = mInd < 0 ? ev.GetIntensitySum() : ev.GetIntensity(mInd);
                // Position of the evidence's raw file within fileIndices; binary search requires
                // fileIndices to be ascending. A raw file outside the LFQ group yields a negative
                // value, which normalization treats like the reference.
                f11[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);
                // Only the MS/MS-identified multiplet types are flagged; the flag feeds the MS/MS
                // requirement in GetCommonIntensities.
                hasMsms1[i] = ev is MultipletMsmsEvidence || ev is TimsMultipletMsmsEvidence;
            }

            var isoEvs = proteinGroup.GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, peptideMap);
            // Isotope MS/MS evidence is used only for labeled data; with one label the list is
            // emptied.
            if (multiplicity < 2)
            {
                isoEvs = new IsotopeMsmsEvidence[] { };
            }
            var nisoEvs = isoEvs.Length;
            var pepIds2 = new int[nisoEvs];
            var charges2 = new int[nisoEvs];
            var int2 = new double[nisoEvs];
            var f12 = new int[nisoEvs];
            var hasMsms2 = new bool[nisoEvs];
            for (var i = 0; i < nisoEvs; i++)
            {
                var ev = isoEvs[i];
                var modPept = combinedData.GetModifiedPeptideAt(ev.ModifiedPeptideId);
                pepIds2[i] = modPept.PeptideId;
                charges2[i] = ev.Charge;
                var intensity = 0.0;
                // Requantified evidence carries per-label intensity. Otherwise the whole intensity
                // belongs to the label of the best MS/MS hit and other labels get 0, which the
                // filter below removes.
                if (((MsLib.Data.Evidence.IsotopeEvidence)ev).IsRequantified)
                {
                    intensity = ev.GetIntensity(mInd);
                }
                else
                {
                    var sind = ev.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (sind == mInd)
                    {
                        intensity = ev.Intensity;
                    }
                }
                int2[i] = intensity;
                f12[i] = Array.BinarySearch(fileIndices, ev.RawFileIndex);
                // The MS/MS flag is set only when the best hit's label is the label being
                // quantified.
                hasMsms2[i] = ev.GetBestPepMsmsHit().MultipletIndexArray[0] == mInd;
            }
            //filter out those whose intensity is zero or negative for given silac label
            var inds = new List<int>();
            for (var i = 0; i < nisoEvs; i++)
            {
                if (int2[i] > 0)
                {
                    inds.Add(i);
                }
            }
            var indsa = inds.ToArray();
            pepIds2 = ArrayUtils.SubArray(pepIds2, indsa);
            charges2 = ArrayUtils.SubArray(charges2, indsa);
            int2 = ArrayUtils.SubArray(int2, indsa);
            f12 = ArrayUtils.SubArray(f12, indsa);
            hasMsms2 = ArrayUtils.SubArray(hasMsms2, indsa);

            // Multiplet entries come first, then isotope entries; all five arrays stay parallel.
            pepIds = ArrayUtils.Concat(pepIds1, pepIds2);
            charges = ArrayUtils.Concat(charges1, charges2);
            intensities = ArrayUtils.Concat(int1, int2);
            fileInds = ArrayUtils.Concat(f11, f12);
            hasMsms = ArrayUtils.Concat(hasMsms1, hasMsms2);
            const bool filterEvidenceByFile1 = filterEvidenceByFile;
            if (filterEvidenceByFile1)
            {
                FilterEvidenceByFile(ref pepIds, ref charges, ref intensities, ref fileInds, ref hasMsms);
            }
            // The PEP product and the total intensity use the filtered evidence; the total is
            // summed, not maximized, over fractions.
            peps = CalcPep(pepIds, combinedData);
            totalIntensities = CalcIntensity(intensities, fileInds, norm, false);
        }

        /// <summary>
        /// Keeps one evidence per (peptide, charge, file position), namely the most intense, so
        /// repeated measurements of a species in one file count once. The output follows the order
        /// of hm.Values, and all five arrays are subset with the same indices so they stay
        /// parallel.
        /// </summary>
        private static void FilterEvidenceByFile(ref int[] pepIds, ref int[] charges, ref double[] intensities, ref int[] fileInds, ref bool[] hasMsms)
        {
            var hm = new Dictionary<Tuple<int, int, int>, List<int>>();
            for (var i = 0; i < pepIds.Length; i++)
            {
                var key = new Tuple<int, int, int>(pepIds[i], charges[i], fileInds[i]);
                if (!hm.ContainsKey(key))
                {
                    hm.Add(key, new List<int>());
                }
                hm[key].Add(i);
            }
            var inds = new List<int>();
            foreach (var l in hm.Values)
            {
                var b = GetBestInd(l, intensities);
                if (b < 0)
                {
                    continue;
                }
                inds.Add(b);
            }
            pepIds = ArrayUtils.SubArray(pepIds, inds);
            charges = ArrayUtils.SubArray(charges, inds);
            intensities = ArrayUtils.SubArray(intensities, inds);
            fileInds = ArrayUtils.SubArray(fileInds, inds);
            hasMsms = ArrayUtils.SubArray(hasMsms, inds);
        }

        /// <summary>
        /// Maps the position of the largest intensity in the sublist back to the original evidence
        /// index; a negative MaxInd result is passed on as -1.
        /// </summary>
        private static int GetBestInd(IList<int> inds, IList<double> intensities)
        {
            var ints = ArrayUtils.SubArray(intensities, inds);
            var j = ArrayUtils.MaxInd(ints);
            if (j < 0)
            {
                return -1;
            }
            return inds[j];
        }

        /// <summary>
        /// Multiplies the peptide PEP of each evidence, starting at 1. An experiment without
        /// evidence gets 1, and a peptide seen twice contributes its PEP twice.
        /// </summary>
        private static double CalcPep(IEnumerable<int> pepIds, IProteinQuantData data)
        {
            return pepIds.Aggregate(1.0, (current, ip) => current * data.GetPeptideAt(ip).GetPep());
        }

        /// <summary>
        /// Log ratio of experiment j over experiment k for one protein group. Species (peptide and
        /// charge) present in both are shared; species present in only one are kept for the
        /// stabilized fit. With fewer shared species than minPeptides, or when the fit gives NaN,
        /// the result is NaN and count is 0. Otherwise count is the number of shared species.
        /// </summary>
        private static double CalcLogRatio(IList<double> intIn1, IList<int> fileIndIn1, IList<bool> hasMsms1, IList<double> intIn2, IList<int> fileIndIn2,
            IList<bool> hasMsms2,
            IList<int> pepIdsj, IList<int> pepIdsk, IList<int> chargesj, IList<int> chargesk, IList<double> norm, int minPeptides,
            out int count,
            bool prefracMaxIntensity, bool stabilize, IntensityCorrectionFunc cs, bool requireMsms)
        {
            var n = GetCommonIntensities(
                intIn1, fileIndIn1, hasMsms1, intIn2, fileIndIn2, hasMsms2, pepIdsj, pepIdsk,
                chargesj, chargesk, out var intIn, out var fileInd, out var intKn, out var fileIndk,
                out var intaAm, out var fileIndaAm, out var intaAk, out var fileIndaAk, requireMsms);
            if (n < minPeptides)
            {
                count = 0;
                return double.NaN;
            }

            // Each shared species becomes one normalized intensity per side, so the two arrays
            // stay index-aligned for the median of ratios.
            var intsAm = new double[intIn.Length];
            var intsAk = new double[intIn.Length];
            for (var i = 0; i < intsAm.Length; i++)
            {
                intsAm[i] = CalcNormalizedIntensity(intIn[i], fileInd[i], norm, prefracMaxIntensity, cs);
                intsAk[i] = CalcNormalizedIntensity(intKn[i], fileIndk[i], norm, prefracMaxIntensity, cs);
            }
            var intsAmU = new double[intaAm.Length];
            for (var i = 0; i < intsAmU.Length; i++)
            {
                intsAmU[i] = CalcNormalizedIntensity(intaAm[i], fileIndaAm[i], norm, prefracMaxIntensity, cs);
            }
            var intsAkU = new double[intaAk.Length];
            for (var i = 0; i < intsAkU.Length; i++)
            {
                intsAkU[i] = CalcNormalizedIntensity(intaAk[i], fileIndaAk[i], norm, prefracMaxIntensity, cs);
            }
            count = n;
            var ratio = FitRatio(intsAm, intsAk, intsAmU, intsAkU, stabilize);
            if (double.IsNaN(ratio))
            {
                count = 0;
                return double.NaN;
            }
            return Math.Log(ratio);
        }

        /// <summary>
        /// Without stabilization, returns the median of per-species ratios. With it, also computes
        /// the ratio of summed intensities including unshared species and blends the two by a =
        /// larger species total over shared count. Below 2.5 the median is used, above 5 the sum
        /// ratio, and in between a geometric blend with weight f = (a - 2.5)/2.5. For example, 4
        /// shared species and 14 on the larger side give a = 3.5, f = 0.4 and exp(0.4·ln sumRatio +
        /// 0.6·ln median).
        /// </summary>
        private static double FitRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U,
            bool stabilize)
        {
            var ratio = MedianRatio(i1, i2);
            if (!stabilize)
            {
                return ratio;
            }
            var protRatio = GetProtRatio(i1, i2, i1U, i2U);
            // If one estimate is NaN, the other one is returned.
            if (double.IsNaN(ratio))
            {
                return protRatio;
            }
            if (double.IsNaN(protRatio))
            {
                return ratio;
            }
            var num = i1.Count;
            var dum = Math.Max(i1.Count + i1U.Count, i2.Count + i2U.Count);
            // Equality means neither side has unshared species, so the median is kept.
            if (num == dum)
            {
                return ratio;
            }
            var a = (double)dum / num;
            if (a < 2.5)
            {
                return ratio;
            }
            if (a > 5)
            {
                return protRatio;
            }
            var f = (a - 2.5) / 2.5;
            ratio = Math.Log(ratio);
            protRatio = Math.Log(protRatio);
            var retVal = (protRatio * f) + (ratio * (1 - f));
            return Math.Exp(retVal);
        }

        /// <summary>
        /// Median of per-species log ratios, returned exponentiated; for example, ratios 1, 2 and 8
        /// give median log 2 and hence 2.
        /// </summary>
        private static double MedianRatio(IList<double> i1, IList<double> i2)
        {
            var logRatios = new double[i1.Count];
            for (var i = 0; i < i1.Count; i++)
            {
                logRatios[i] = Math.Log(i1[i]) - Math.Log(i2[i]);
            }
            var medVal = ArrayUtils.Median(logRatios);
            return Math.Exp(medVal);
        }

        /// <summary>
        /// Ratio of total intensity, shared plus unshared, of j over k. A nonpositive or infinite
        /// result, such as a zero denominator with a positive numerator, becomes NaN.
        /// </summary>
        private static double GetProtRatio(IList<double> i1, IList<double> i2, IList<double> i1U, IList<double> i2U)
        {
            var ratio = (ArrayUtils.Sum(i1) + ArrayUtils.Sum(i1U)) / (ArrayUtils.Sum(i2) + ArrayUtils.Sum(i2U));
            return ratio <= 0 || double.IsInfinity(ratio) ? double.NaN : ratio;
        }

        /// <summary>
        /// Returns fileInds.Length - 1 log-scale coefficients; position 0 of fileInds is the
        /// reference with an implicit coefficient of 0. Parameters come from the group of the first
        /// file, and with lfqSkipNorm all coefficients stay 0, which means a factor of 1.
        /// </summary>
        private static double[] CalcNormCoefficients(CombinedData combinedData, int[] fileInds, int nthreads, MaxQuantParams mqpar,
            bool prefracMaxIntensity)
        {
            var gparams = mqpar.groups[mqpar.ParamGroupIndices[fileInds[0]]];
            var maxFeatures = gparams.lfqMaxFeatures;
            var restrictFeatures = gparams.lfqRestrictFeatures;
            var normCoeffs = new double[fileInds.Length - 1];
            if (gparams.lfqSkipNorm)
            {
                return normCoeffs;
            }
            var redundantFileInds = GetRedundantFiles(mqpar, fileInds);
            var nmodPeptides = combinedData.ModSpecificPeptideCount;
            var experiments = mqpar.GetExperimentValues(fileInds);
            var nexp = experiments.Length;
            Array.Sort(experiments);
            var rawFileIndices = new int[experiments.Length][];
            for (var i = 0; i < nexp; i++)
            {
                rawFileIndices[i] = ArrayUtils.ToArray(mqpar.GetFileIndices(experiments[i]));
            }

            // indices[peptide, experiment] lists positions in the flat lists intensities1 and
            // rawFileIds1 for that modification-specific peptide's positive evidence in the
            // experiment's LFQ files. rawFileIds1 holds positions in fileInds, which are the
            // coefficient index plus one.
            var indices = new int[nmodPeptides, nexp][];
            var intensities1 = new List<double>();
            var rawFileIds1 = new List<int>();
            for (var ip = 0; ip < nmodPeptides; ip++)
            {
                var modPeptide = combinedData.GetModifiedPeptideAt(ip);
                var ev = GetEvidenceByFile(modPeptide, combinedData, mqpar);
                for (var ie = 0; ie < nexp; ie++)
                {
                    // Concatenates the evidence of every raw file belonging to this experiment.
                    var concEvs = ArrayUtils.Concat(ArrayUtils.SubArray(ev, rawFileIndices[ie]));
                    var temp = new List<int>();
                    for (var jj = 0; jj < concEvs.Length; jj++)
                    {
                        var ji = concEvs[jj].GetIntensitySum();
                        // Uses the intensity summed over labels; evidence with a nonpositive sum,
                        // or from a file outside this LFQ group, is left out.
                        var rawFileId = Array.BinarySearch(fileInds, concEvs[jj].RawFileIndex);
                        if (ji <= 0 || rawFileId < 0)
                        {
                            continue;
                        }
                        temp.Add(intensities1.Count);
                        intensities1.Add(ji);
                        rawFileIds1.Add(rawFileId);
                    }
                    indices[ip, ie] = temp.ToArray();
                }
            }
            // Experiment pairs to compare: all pairs, or with fast LFQ a sparse connected subset,
            // each then optionally limited to a capped feature subset.
            var combinations = gparams.lfqMinEdgesPerNode;
            var expInd = GetIndexPairs(nexp, combinations, gparams.lfqAvEdgesPerNode, combinedData, mqpar, rawFileIndices, gparams.fastLfq);
            var subSet = GetFeatureSubsets(restrictFeatures, maxFeatures, expInd, indices);
            // Scales the penalty residual factor·(coefficient difference) for file pairs sharing
            // fraction and experiment; with 1e-4, a coefficient difference of 1 adds only 1e-8 to
            // chisq.
            const double redundantFilesFactor = 1e-4;
            FitNonlin(normCoeffs, out var chisq, indices, intensities1.ToArray(), rawFileIds1.ToArray(),
                mqpar, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, subSet);
            return normCoeffs;
        }

        /// <summary>
        /// Maps each experiment pair to the modification-specific peptides used in its residuals,
        /// where null means all. With restrictFeatures and more than maxFeatures peptides present
        /// in both experiments, maxFeatures of them are taken evenly spaced. For example, 10
        /// candidates and maxFeatures 4 pick candidate positions 0, 3, 6 and 9. The subsets are
        /// ascending, which the binary search in MrqcofCalc relies on.
        /// </summary>
        private static Dictionary<Tuple<int, int>, int[]> GetFeatureSubsets(bool restrictFeatures, int maxFeatures,
            IEnumerable<Tuple<int, int>> expInd, int[,][] indices)
        {
            var nmp = indices.GetLength(0);
            var hm = new Dictionary<Tuple<int, int>, int[]>();
            foreach (var pair in expInd)
            {
                if (restrictFeatures)
                {
                    var i1 = pair.Item1;
                    var i2 = pair.Item2;
                    var inds = new List<int>();
                    for (var i = 0; i < nmp; i++)
                    {
                        if (indices[i, i1].Length == 0)
                        {
                            continue;
                        }
                        if (indices[i, i2].Length == 0)
                        {
                            continue;
                        }
                        inds.Add(i);
                    }
                    if (inds.Count <= maxFeatures)
                    {
                        hm.Add(pair, null);
                    }
                    else
                    {
                        var inds2 = new int[maxFeatures];
                        for (var i = 0; i < inds2.Length; i++)
                        {
                            inds2[i] = inds[(int)Math.Round(i*(inds.Count - 1d)/(inds2.Length - 1d))];
                        }
                        hm.Add(pair, inds2);
                    }
                }
                else
                {
                    hm.Add(pair, null);
                }
            }
            return hm;
        }

        /// <summary>
        /// Chooses experiment pairs (i, j) with i &gt; j. Without fast LFQ, or with at most
        /// avEdgesPerNode + 1 experiments, all pairs are used. Otherwise pairs are visited in order
        /// of shared peptide count. An edge is dropped unless either end has at most
        /// minEdgesPerNode neighbors or dropping it would disconnect its ends, and removal stops at
        /// minKeep edges. For example, 10 experiments and avEdgesPerNode 3 give 45 edges and
        /// minKeep = 45 - 7·6/2 = 24.
        /// </summary>
        private static IEnumerable<Tuple<int, int>> GetIndexPairs(int nexp, int minEdgesPerNode, int avEdgesPerNode, CombinedData combinedData,
            MaxQuantLibS.Base.BasicParams mqpar, IList<int[]> rawFileIndices, bool fastLfq)
        {
            if (!fastLfq || (nexp <= avEdgesPerNode + 1))
            {
                return GetIndexPairsComplete(nexp);
            }
            var pepCounts = GetPepCounts(nexp, combinedData, mqpar, rawFileIndices);
            var pepCounts1 = new List<int>();
            var pairs = new List<Tuple<int, int>>();
            for (var i = 0; i < nexp; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    pairs.Add(new Tuple<int, int>(i, j));
                    pepCounts1.Add(pepCounts[i][j]);
                }
            }
            // This order decides which edges are considered for removal first.
            var order = ArrayUtils.Order(pepCounts1);
            pairs = ArrayUtils.SubList(pairs, order);
            var keep = new bool[nexp][];
            for (var i = 0; i < nexp; i++)
            {
                 keep[i] = new bool[i];
                for (var j = 0; j < i; j++)
                {
                    keep[i][j] = true;
                }
            }

            // nkeep starts at the edge count of the complete graph and counts the edges still
            // kept.
            var nkeep = nexp * (nexp - 1) / 2;
            var minKeep = nkeep - (nexp - avEdgesPerNode) * (nexp - avEdgesPerNode - 1) / 2;
            foreach (var pair in pairs)
            {
                var i1 = pair.Item1;
                var i2 = pair.Item2;

                var edges1 = CountNeighbors(keep, i1);
                var edges2 = CountNeighbors(keep, i2);
                // Degrees are counted before the edge is cleared, so a node with exactly
                // minEdgesPerNode kept neighbors keeps all of them.
                var keep1 = edges1 <= minEdgesPerNode || edges2 <= minEdgesPerNode;
                // The edge is cleared tentatively so IsDisconnected searches the graph without it;
                // it is restored if it must be kept.
                keep[i1][i2] = false;

                var r = keep1 || IsDisconnected(keep, i1, i2);

                if (r)
                {
                    keep[i1][i2] = true;
                }
                else
                {
                    nkeep--;
                }
                // The check runs after every visited pair, so the loop ends either at minKeep or
                // when all pairs have been visited.
                if (nkeep <= minKeep)
                {
                    break;
                }
            }
            var result = new List<Tuple<int, int>>();

            for (var i = 0; i < nexp; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    if (keep[i][j])
                    {
                        result.Add(new Tuple<int, int>(i,j));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Depth-first search from i1 over kept edges; returns false as soon as i2 is reached and
        /// true once the reachable set is exhausted.
        /// </summary>
        private static bool IsDisconnected(IList<bool[]>keep, int i1, int i2)
        {
            var cluster = new HashSet<int>();
            var candidates = new Stack<int>();
            candidates.Push(i1);
            while (candidates.Count > 0)
            {
                var current = candidates.Pop();
                if (current == i2)
                {
                    return false;
                }
                cluster.Add(current);
                var neighbors = GetNeighbors(keep, cluster, candidates, current);
                foreach (var neighbor in neighbors)
                {
                    if (neighbor == i2)
                    {
                        return false;
                    }
                    candidates.Push(neighbor);
                }
            }
            return true;
        }

        /// <summary>
        /// keep is lower-triangular (keep[i][j] exists only for j &lt; i), so a node's edges lie in
        /// its own row for smaller indices and in column current of later rows.
        /// </summary>
        private static int CountNeighbors(IList<bool[]> keep, int current)
        {
            var count = 0;
            for (var i = 0; i < current; i++)
            {
                if (keep[current][i])
                {
                    count++;
                }
            }
            for (var i = current + 1; i < keep.Count; i++)
            {
                if (keep[i][current])
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the same triangular scan as CountNeighbors but returns only neighbors that are
        /// neither visited nor queued, so each node is pushed at most once.
        /// </summary>
        private static IEnumerable<int> GetNeighbors(IList<bool[]> keep, ICollection<int> cluster, Stack<int> candidates, int current)
        {
            var newNeighbors = new List<int>();
            for (var i = 0; i < current; i++)
            {
                if (keep[current][i])
                {
                    if (!cluster.Contains(i) && !candidates.Contains(i))
                    {
                        newNeighbors.Add(i);
                    }
                }
            }
            for (var i = current + 1; i < keep.Count; i++)
            {
                if (keep[i][current])
                {
                    if (!cluster.Contains(i) && !candidates.Contains(i))
                    {
                        newNeighbors.Add(i);
                    }
                }
            }
            return newNeighbors;
        }

        /// <summary>
        /// pepCounts[i][j], for j &lt; i, counts modification-specific peptides with any multiplet
        /// evidence in both experiment i and experiment j, regardless of intensity.
        /// </summary>
        private static int[][] GetPepCounts(int nexp, CombinedData combinedData, MaxQuantLibS.Base.BasicParams mqpar, IList<int[]> rawFileIndices)
        {
            var pepCounts = new int[nexp][];
            for (var i = 0; i < nexp; i++)
            {
                pepCounts[i] = new int[i];
            }
            var npep = combinedData.ModSpecificPeptideCount;
            for (var ip = 0; ip < npep; ip++)
            {
                var modPeptide = combinedData.GetModifiedPeptideAt(ip);
                var ev = GetEvidenceByFile(modPeptide, combinedData, mqpar);
                var evb = new bool[nexp];
                for (var ie = 0; ie < nexp; ie++)
                {
                    var concEvs = ArrayUtils.Concat(ArrayUtils.SubArray(ev, rawFileIndices[ie]));
                    evb[ie] = concEvs.Length > 0;
                }
                for (var i = 0; i < nexp; i++)
                {
                    for (var j = 0; j < i; j++)
                    {
                        if (evb[i] && evb[j])
                        {
                            pepCounts[i][j]++;
                        }
                    }
                }
            }
            return pepCounts;
        }

        /// <summary>
        /// Lists all nexp·(nexp - 1)/2 pairs (i, j) with j &lt; i; for example, 3 experiments give
        /// (1,0), (2,0) and (2,1).
        /// </summary>
        private static IEnumerable<Tuple<int, int>> GetIndexPairsComplete(int nexp)
        {
            var hm = new List<Tuple<int, int>>();
            for (var i = 0; i < nexp; i++)
            {
                for (var j = 0; j < i; j++)
                {
                    hm.Add(new Tuple<int, int>(i,j));
                }
            }
            return hm;
        }

        /// <summary>
        /// Buckets a modification-specific peptide's multiplet evidence by global raw file index;
        /// every file gets an array, which is empty when the file has no evidence.
        /// </summary>
        private static MultipletEvidence[][] GetEvidenceByFile(ModificationSpecificPeptide ip, BasicCombinedData combinedData, BasicParams mqpar)
        {
            var result1 = new List<MultipletEvidence>[mqpar.FilePaths.Length];
            for (var i = 0; i < result1.Length; i++)
            {
                result1[i] = new List<MultipletEvidence>();
            }
            var mevs = ip.GetMultipletEvidence(combinedData);
            foreach (var mev in mevs)
            {
                // RawFileIndex must be below FilePaths.Length.
                result1[mev.RawFileIndex].Add(mev);
            }
            var result = new MultipletEvidence[result1.Length][];
            for (var i = 0; i < result1.Length; i++)
            {
                result[i] = result1[i].ToArray();
            }
            return result;
        }

        /// <summary>
        /// Finds pairs of LFQ file positions whose raw files share fraction and experiment. Files
        /// are grouped over all raw files and members outside fileInds are then dropped, so a group
        /// of three LFQ files yields three pairs.
        /// </summary>
        private static Tuple<int, int>[] GetRedundantFiles(BasicParams mqpar, int[] fileInds)
        {
            var hs = new Dictionary<Tuple<short, string>, List<int>>();
            for (var i = 0; i < mqpar.FileCount; i++)
            {
                var key = new Tuple<short, string>(mqpar.Fractions[i], mqpar.Experiments[i]);
                if (!hs.ContainsKey(key))
                {
                    hs.Add(key, new List<int>());
                }
                hs[key].Add(i);
            }
            var result = new List<Tuple<int, int>>();
            foreach (var list in hs.Values.Where(w => w.Count > 1))
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // fileInds must be ascending for these binary searches.
                    var i1 = Array.BinarySearch(fileInds, list[i]);
                    if (i1 < 0)
                    {
                        continue;
                    }
                    for (var j = 0; j < i; j++)
                    {
                        var i2 = Array.BinarySearch(fileInds, list[j]);
                        if (i2 < 0)
                        {
                            continue;
                        }
                        result.Add(new Tuple<int, int>(i1, i2));
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Runs a Levenberg–Marquardt fit of normCoeffs in place. An initial call with negative
        /// lambda sets up the curvature and the gradient. Further steps run while lambda stays
        /// between 1e-20 and 1e20, for at most 100 iterations. A last call with lambda 0 produces
        /// the covariance and ends the fit, and chisq is the sum of squared log-ratio and penalty
        /// residuals.
        /// </summary>
        private static void FitNonlin(double[] normCoeffs, out double chisq, int[,][] indices,
            IList<double> intensities, IList<int> rawFileIds, MaxQuantLibS.Base.BasicParams mqpar, int nthreads, bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds,
            double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd)
        {
            var ma = normCoeffs.Length;
            var covar = new double[ma, ma];
            var alpha = new double[ma, ma];
            var alamda = -1.0;
            double ochisq = 0;
            var atry = new double[ma];
            var da = new double[ma];
            var beta = new double[ma];
            var oneda = new double[ma, 1];
            try
            {

                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta, da, indices,
                    intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds,
                    redundantFilesFactor, expInd);
            }
            catch (Exception e)
            {
                // When the first step throws, the first coefficient with a zero entry in oneda is
                // reported as the file at position i + 1, since position 0 is the reference. If no
                // entry is zero, the exception is rethrown unchanged.
                for (var i = 0; i < oneda.GetLength(0); i++)
                {
                    if (oneda[i,0] != 0)
                    {
                        continue;
                    }
                    var i1 = i + 1;
                    throw new Exception("There are problems with normalizing file " + mqpar.GetFileNameWithoutExtension(i1), e);
                }
                throw;
            }

            var iters = 0;
            while (alamda > 1e-20 && alamda < 1e20 && iters < 100)
            {
                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta, da, indices,
                    intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds,
                    redundantFilesFactor, expInd);
                iters++;
            }
            alamda = 0;
            Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq, oneda, atry, beta, da, indices,
                intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds,
                redundantFilesFactor, expInd);
        }

        /// <summary>
        /// Performs one Levenberg–Marquardt step. The diagonal of alpha is scaled by 1 + lambda and
        /// the system is solved for the step da. If chisq at normCoeffs + da is lower, the step is
        /// accepted and lambda is divided by 10; otherwise lambda is multiplied by 10 and the
        /// coefficients stay. For example, lambda 0.001 becomes 0.0001 after a successful step.
        /// </summary>
        private static void
            Mrqmin(double[] normCoeffs, int ma, double[,] covar2, double[,] alpha, out double chisq, ref double alamda, ref double ochisq,
            double[,] oneda, double[] atry, IList<double> beta, IList<double> da, int[,][] indices, IList<double> intensities, IList<int> rawFileIds,
        int nthreads,
        bool prefracMaxIntensity,
        IEnumerable<Tuple<int, int>> redundantFileInds,
        double redundantFilesFactor,
        Dictionary<Tuple<int, int>, int[]> expInd
)
        {
            if (alamda < 0)
            {
                alamda = 0.001;
                if (nthreads > 1)
                {
                    MrqcofMulti(normCoeffs, ma, alpha, beta, out chisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                }
                else
                {
                    Mrqcof(normCoeffs, alpha, beta, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                }
                ochisq = chisq;
                for (var j = 0; j < ma; j++)
                {
                    atry[j] = normCoeffs[j];
                }
            }
            // covar2 serves as a working copy because Gaussj overwrites its matrix with the
            // inverse and oneda with the solution.
            for (var j = 0; j < ma; j++)
            {
                for (var k = 0; k < ma; k++)
                {
                    covar2[j, k] = alpha[j, k];
                }
                covar2[j, j] = alpha[j, j] * (1.0 + alamda);
                oneda[j, 0] = beta[j];
            }
            NumUtils.Gaussj(covar2, ma, oneda, 1);

            for (var j = 0; j < ma; j++)
            {
                da[j] = oneda[j, 0];
            }
            // Lambda 0 marks the final call: Covsrt rearranges the inverse in covar2, and chisq
            // reports the last accepted value without a new trial.
            if (alamda == 0.0)
            {
                NumUtils.Covsrt(covar2);
                chisq = ochisq;
                return;
            }
            for (var j = 0; j < ma; j++)
            {
                atry[j] = normCoeffs[j] + da[j];
            }
            // covar2 and da are reused to receive the trial curvature and gradient, so an accepted
            // state can be copied into alpha and beta below without recomputing it.
            if (nthreads > 1)
            {
                MrqcofMulti(atry, ma, covar2, da, out chisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            }
            else
            {
                Mrqcof(atry, covar2, da, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            }
            if (chisq < ochisq)
            {
                alamda *= 0.1;
                ochisq = chisq;
                for (var j = 0; j < ma; j++)
                {
                    for (var k = 0; k < ma; k++)
                    {
                        alpha[j, k] = covar2[j, k];
                    }
                    beta[j] = da[j];
                    normCoeffs[j] = atry[j];
                }
            }
            else
            {
                // On rejection, alpha and beta keep the last accepted values, so the next call
                // retries with a more strongly damped diagonal.
                alamda *= 10.0;
                chisq = ochisq;
            }
        }

        private static void Mrqcof(double[] normCoeffs, double[,] alpha, IList<double> beta, out double chisq,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, bool prefracMaxIntensity,
            IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int,int>, int[]> expInd)
        {
            var ma = normCoeffs.Length;

            for (var j = 0; j < ma; j++)
            {
                for (var k = 0; k <= j; k++)
                {
                    alpha[j, k] = 0.0;
                }
                beta[j] = 0.0;
            }
            var sum = 0.0;
            var nmp = indices.GetLength(0);
            var ww = Exp(normCoeffs);
            foreach (var pair in expInd.Keys)
            {
                // A null subset means every modification-specific peptide is used.
                var inds = expInd[pair] ?? ArrayUtils.ConsecutiveInts(nmp);
                foreach (var i in inds)
                {
                    var i1 = pair.Item1;
                    var i2 = pair.Item2;
                    // A peptide missing in either experiment gives no residual.
                    if (indices[i, i1].Length == 0)
                    {
                        continue;
                    }
                    if (indices[i, i2].Length == 0)
                    {
                        continue;
                    }
                    var dyda = new double[ma];
                    var dyda2 = new double[ma];
                    var dyda3 = new double[ma];
                    var i11 = GetMpIntensity(indices[i, i1], intensities, rawFileIds, ww,
                        dyda2, prefracMaxIntensity);
                    var i21 = GetMpIntensity(indices[i, i2], intensities, rawFileIds, ww,
                        dyda3, prefracMaxIntensity);
                    for (var ip = 0; ip < ma; ip++)
                    {
                        dyda[ip] = (dyda2[ip] / i11) - (dyda3[ip] / i21);
                    }
                    var ymod = Math.Log(i11 / i21);
                    for (var ip = 0; ip < ma; ip++)
                    {
                        var wt = dyda[ip];
                        for (var k = 0; k <= ip; k++)
                        {
                            alpha[ip, k] += wt * dyda[k];
                        }
                        beta[ip] -= ymod * wt;
                    }
                    sum += ymod * ymod;
                }
            }
            // Adds the penalty residual factor·(coefficient of i1 - coefficient of i2) for each
            // redundant file pair. Position 0 has no coefficient, so it contributes the constant
            // factor and no derivative.
            foreach (var pair in redundantFileInds)
            {
                var i1 = pair.Item1;
                var i2 = pair.Item2;
                var dyda = new double[ma];
                var dummy = 0.0;
                if (i1 > 0)
                {
                    dummy += normCoeffs[i1 - 1] * redundantFilesFactor;
                    dyda[i1 - 1] = redundantFilesFactor;
                }
                else
                {
                    dummy += redundantFilesFactor;
                }
                if (i2 > 0)
                {
                    dummy -= normCoeffs[i2 - 1] * redundantFilesFactor;
                    dyda[i2 - 1] = -redundantFilesFactor;
                }
                else
                {
                    dummy -= redundantFilesFactor;
                }
                for (var ip = 0; ip < ma; ip++)
                {
                    var wt = dyda[ip];
                    for (var k = 0; k <= ip; k++)
                    {
                        alpha[ip, k] += wt*dyda[k];
                    }
                    beta[ip] -= dummy * wt;
                }
                // For example, coefficients 0.3 and 0.1 with factor 1e-4 give a residual of 2e-5,
                // adding 4e-10.
                sum += dummy * dummy;
            }
            // Mirrors the accumulated lower triangle so alpha is symmetric for Gaussj.
            for (var j = 1; j < ma; j++)
            {
                for (var k = 0; k < j; k++)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }
            chisq = sum;
        }

        /// <summary>
        /// Computes the same sums as Mrqcof, with the peptides split into contiguous ranges and one
        /// thread per range. For example, 10 peptides over 3 threads give [0,3), [3,7) and [7,10).
        /// Each thread fills its own alpha, beta and chisq slot, and the partial sums are added
        /// only after all threads join.
        /// </summary>
        private static void MrqcofMulti(double[] normCoeffs, int ma, double[,] alpha, IList<double> beta, out double chisq,
            int[,][] indices, IList<double> intensities, IList<int> rawFileIds, int nthreads, bool prefracMaxIntensity,
            IEnumerable<Tuple<int,int>> redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int,int>, int[]> expInd)
        {
            for (var j = 0; j < ma; j++)
            {
                for (var k = 0; k <= j; k++)
                {
                    alpha[j, k] = 0.0;
                }
                beta[j] = 0.0;
            }
            var sum = 0.0;
            var nmp = indices.GetLength(0);
            // Limits the thread count to the peptide count, so with at least one peptide every
            // range holds at least one.
            nthreads = Math.Min(nthreads, nmp);
            var inds = new int[nthreads + 1];
            for (var j = 0; j < nthreads + 1; j++)
            {
                inds[j] = (int)Math.Round((double)j / nthreads * nmp);
            }
            var alphaX = new double[nthreads][,];
            var betaX = new double[nthreads][];
            var chisqX = new double[nthreads];
            for (var j = 0; j < nthreads; j++)
            {
                alphaX[j] = new double[ma, ma];
                betaX[j] = new double[ma];
            }
            var thr = new Thread[nthreads];
            var expNorm = Exp(normCoeffs);
            for (var i = 0; i < nthreads; i++)
            {
                // Copies the loop variable so each lambda captures its own thread index.
                var i0 = i;
                thr[i] = new Thread(() =>
                {
                    chisqX[i0] = MrqcofCalc(expNorm, ma, alphaX[i0],
                        betaX[i0], indices, intensities, rawFileIds, inds[i0], inds[i0 + 1], prefracMaxIntensity, expInd);
                });
                thr[i].Start();
            }

            for (var i = 0; i < nthreads; i++)
            {
                thr[i].Join();
            }

            // Only the lower triangles of the partial matrices are filled, so only those are
            // summed.
            for (var i = 0; i < nthreads; i++)
            {
                for (var j = 0; j < ma; j++)
                {
                    for (var k = 0; k <= j; k++)
                    {
                        alpha[j, k] += alphaX[i][j, k];
                    }
                    beta[j] += betaX[i][j];
                }
                sum += chisqX[i];
            }
            // Penalty terms are added once here, after merging, not once per thread.
            foreach (var pair in redundantFileInds)
            {
                var i1 = pair.Item1;
                var i2 = pair.Item2;
                var dyda = new double[ma];
                var dummy = 0.0;
                if (i1 > 0)
                {
                    dummy += normCoeffs[i1 - 1] * redundantFilesFactor;
                    dyda[i1 - 1] = redundantFilesFactor;
                }
                else
                {
                    dummy += redundantFilesFactor;
                }
                if (i2 > 0)
                {
                    dummy -= normCoeffs[i2 - 1] * redundantFilesFactor;
                    dyda[i2 - 1] = -redundantFilesFactor;
                }
                else
                {
                    dummy -= redundantFilesFactor;
                }
                for (var ip = 0; ip < ma; ip++)
                {
                    var wt = dyda[ip];
                    for (var k = 0; k <= ip; k++)
                    {
                        alpha[ip, k] += wt * dyda[k];
                    }
                    beta[ip] -= dummy * wt;
                }
                sum += dummy * dummy;
            }
            for (var j = 1; j < ma; j++)
            {
                for (var k = 0; k < j; k++)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }
            chisq = sum;
        }

        /// <summary>
        /// Worker body for one peptide range [mpMin, mpMax). It computes the same residuals as
        /// Mrqcof, restricted to the pair's subset by binary search. It accumulates into the
        /// caller's zero-initialized per-thread alpha and beta and returns the partial chisq.
        /// </summary>
        private static double MrqcofCalc(IList<double> expNorm,
            int ma, double[,] alpha, IList<double> beta, int[,][] indices, IList<double> intensities, IList<int> rawFileIds, int mpMin, int mpMax, bool prefracMaxIntensity,
            Dictionary<Tuple<int,int>, int[]> expInd)
        {
            double sum = 0;
            foreach (var pair in expInd.Keys)
            {
                var inds = expInd[pair];
                for (var i = mpMin; i < mpMax; i++)
                {
                    if (inds != null)
                    {
                        if (Array.BinarySearch(inds, i) < 0)
                        {
                            continue;
                        }
                    }
                    var i1 = pair.Item1;
                    var i2 = pair.Item2;
                    if (indices[i, i1].Length == 0)
                    {
                        continue;
                    }
                    if (indices[i, i2].Length == 0)
                    {
                        continue;
                    }
                    var dyda = new double[ma];
                    var dyda2 = new double[ma];
                    var dyda3 = new double[ma];
                    var i11 = GetMpIntensity(indices[i, i1], intensities, rawFileIds, expNorm, dyda2, prefracMaxIntensity);
                    var i21 = GetMpIntensity(indices[i, i2], intensities, rawFileIds, expNorm, dyda3, prefracMaxIntensity);
                    for (var ip = 0; ip < ma; ip++)
                    {
                        dyda[ip] = (dyda2[ip] / i11) - (dyda3[ip] / i21);
                    }
                    var ymod = Math.Log(i11 / i21);
                    for (var ip = 0; ip < ma; ip++)
                    {
                        var wt = dyda[ip];
                        for (var k = 0; k <= ip; k++)
                        {
                            alpha[ip, k] += wt * dyda[k];
                        }
                        beta[ip] -= ymod * wt;
                    }
                    sum += ymod * ymod;
                }
            }
            return sum;
        }

        /// <summary>
        /// Takes the element-wise exponential, turning log-scale coefficients into multiplicative
        /// factors.
        /// </summary>
        public static double[] Exp(double[] x)
        {
            var n = x.Length;
            var result = new double[n];
            for (var i = 0; i < n; i++)
            {
                result[i] = Math.Exp(x[i]);
            }
            return result;
        }

        /// <summary>
        /// Combines intensities the same way as CalcNormalizedIntensity but without the correction
        /// function; GetProteinInfo calls it with summation for per-experiment totals.
        /// </summary>
        private static double CalcIntensity(IList<double> intensities, IList<int> fileIndices, IList<double> norm, bool prefracMaxIntensity)
        {
            var result = 0.0;
            for (var i = 0; i < intensities.Count; i++)
            {
                var ci = intensities[i];
                var ifile = fileIndices[i];
                var r = 0.0;
                if (ifile > 0)
                {
                    r = norm[ifile - 1];
                }
                var ni = Math.Exp(r) * ci;
                if (prefracMaxIntensity)
                {
                    if (ni > result)
                    {
                        result = ni;
                    }
                }
                else
                {
                    result += ni;
                }
            }
            return result;
        }

        /// <summary>
        /// Groups the evidence of two experiments by species (peptide and charge). Species present
        /// in both are returned as index-aligned groups in intJ and intK with their file positions.
        /// Species present in only one go to intJu or intKu. With requireMsms, a species without
        /// MS/MS evidence on either side is dropped from all outputs, and the return value is the
        /// shared species count.
        /// </summary>
        private static int GetCommonIntensities(
            IList<double> int1, IList<int> fileInd1, IList<bool> hasMsms1,
            IList<double> int2, IList<int> fileInd2, IList<bool> hasMsms2, IList<int> pepIds1, IList<int> pepIds2, IList<int> charges1,
            IList<int> charges2, out double[][] intJ, out int[][] fileIndJ, out double[][] intK, out int[][] fileIndK,
            out double[][] intJu, out int[][] fileIndJu, out double[][] intKu, out int[][] fileIndKu,
            bool requireMsms)
        {
            var pairs = GetAllPairs(pepIds1, pepIds2, charges1, charges2);
            var indJ = new List<int>[pairs.Length];
            var indK = new List<int>[pairs.Length];
            var msmsCheck = new bool[pairs.Length];
            for (var i = 0; i < pairs.Length; i++)
            {
                indJ[i] = new List<int>();
                indK[i] = new List<int>();
            }
            for (var j = 0; j < pepIds1.Count; j++)
            {
                // The lookup relies on pairs being sorted; every key is found because pairs is
                // built from these same lists.
                var ind = Array.BinarySearch(pairs, new PairC<int, int>(pepIds1[j], charges1[j]));
                indJ[ind].Add(j);
                if (hasMsms1[j])
                {
                    msmsCheck[ind] = true;
                }
            }
            for (var k = 0; k < pepIds2.Count; k++)
            {
                var ind = Array.BinarySearch(pairs, new PairC<int, int>(pepIds2[k], charges2[k]));
                indK[ind].Add(k);
                if (hasMsms2[k])
                {
                    msmsCheck[ind] = true;
                }
            }
            var indJx = new List<int[]>();
            var indKx = new List<int[]>();
            var indJux = new List<int[]>();
            var indKux = new List<int[]>();
            var n = 0;
            for (var i = 0; i < pairs.Length; i++)
            {
                if (requireMsms && !msmsCheck[i])
                {
                    continue;
                }
                if (indJ[i].Count > 0 && indK[i].Count > 0)
                {
                    n++;
                    indJx.Add(indJ[i].ToArray());
                    indKx.Add(indK[i].ToArray());
                }
                else
                {
                    if (indJ[i].Count > 0)
                    {
                        indJux.Add(indJ[i].ToArray());
                    }
                    if (indK[i].Count > 0)
                    {
                        indKux.Add(indK[i].ToArray());
                    }
                }
            }
            intJ = new double[indJx.Count][];
            fileIndJ = new int[indJx.Count][];
            intK = new double[indJx.Count][];
            fileIndK = new int[indJx.Count][];
            for (var i = 0; i < indJx.Count; i++)
            {
                intJ[i] = ArrayUtils.SubArray(int1, indJx[i]);
                intK[i] = ArrayUtils.SubArray(int2, indKx[i]);
                fileIndJ[i] = ArrayUtils.SubArray(fileInd1, indJx[i]);
                fileIndK[i] = ArrayUtils.SubArray(fileInd2, indKx[i]);
            }
            intJu = new double[indJux.Count][];
            fileIndJu = new int[indJux.Count][];
            for (var i = 0; i < indJux.Count; i++)
            {
                intJu[i] = ArrayUtils.SubArray(int1, indJux[i]);
                fileIndJu[i] = ArrayUtils.SubArray(fileInd1, indJux[i]);
            }
            intKu = new double[indKux.Count][];
            fileIndKu = new int[indKux.Count][];
            for (var i = 0; i < indKux.Count; i++)
            {
                intKu[i] = ArrayUtils.SubArray(int2, indKux[i]);
                fileIndKu[i] = ArrayUtils.SubArray(fileInd2, indKux[i]);
            }
            return n;
        }

        /// <summary>
        /// Collects the distinct (peptide, charge) keys over both experiments, as returned by
        /// ArrayUtils.UniqueValues.
        /// </summary>
        private static PairC<int, int>[] GetAllPairs(IList<int> pepIds1, IList<int> pepIds2, IList<int> charges1, IList<int> charges2)
        {
            var list = new List<PairC<int, int>>();
            for (var i = 0; i < pepIds1.Count; i++)
            {
                list.Add(new PairC<int, int>(pepIds1[i], charges1[i]));
            }
            for (var i = 0; i < pepIds2.Count; i++)
            {
                list.Add(new PairC<int, int>(pepIds2[i], charges2[i]));
            }
            return ArrayUtils.UniqueValues(list);
        }

        /// <summary>
        /// Returns the normalized intensity of one peptide in one experiment from its evidence
        /// entries and adds its derivative by each coefficient into dida. Each entry is scaled by
        /// exp of its file's coefficient, with a factor of 1 at position 0. Since d/da of exp(a)·x
        /// is exp(a)·x, the derivative equals the scaled value. In max mode only the largest scaled
        /// entry counts; for example, 100 at position 0 and 60 with factor 2 give 120 in max mode
        /// and 220 in sum mode.
        /// </summary>
        private static double GetMpIntensity(IEnumerable<int> ind, IList<double> intensities, IList<int> rawFileIds, IList<double> expNorm,
            IList<double> dida, bool prefracMaxIntensity)
        {
            if (prefracMaxIntensity)
            {
                var indMax = -1;
                var maxNorm = double.MinValue;
                foreach (var i in ind)
                {
                    var rawFileId = rawFileIds[i];
                    var intensity = intensities[i];
                    var a = 1.0;
                    if (rawFileId > 0)
                    {
                        a = expNorm[rawFileId - 1];
                    }
                    var v = a*intensity;
                    if (v > maxNorm)
                    {
                        maxNorm = v;
                        indMax = i;
                    }
                }
                var sum = 0.0;
                // indMax is -1 only when ind is empty, which the callers exclude by skipping empty
                // entries.
                var rawFileId2 = rawFileIds[indMax];
                var intensity2 = intensities[indMax];
                var num = 1.0;
                if (rawFileId2 > 0)
                {
                    num = expNorm[rawFileId2 - 1];
                    dida[rawFileId2 - 1] += num * intensity2;
                }
                sum += num * intensity2;
                return sum;
            }
            else
            {
                var sum = 0.0;
                foreach (var i in ind)
                {
                    var rawFileId = rawFileIds[i];
                    var intensity = intensities[i];
                    var res = 1.0;
                    if (rawFileId > 0)
                    {
                        res = expNorm[rawFileId - 1];
                        dida[rawFileId - 1] += res * intensity;
                    }
                    sum += res * intensity;
                }
                return sum;
            }
        }

        /// <summary>
        /// Gives the intensity of label which for a peptide over all raw files, without
        /// normalization. The combination is delegated to ProteinRatiosAndSignificance, and null
        /// passed to the isotope lookup means all files.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, CombinedData combinedData, int which, bool restrictProteinQuantification)
        {
            var multiEvidences = GetMultipletEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            var isoEvidences = GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, null, restrictProteinQuantification);
            return ProteinRatiosAndSignificance.GetIntensity(multiEvidences, isoEvidences, which);
        }

        /// <summary>
        /// Gives the normalized intensity of label which for a peptide in the given raw files, such
        /// as one experiment's files, summed over multiplet and isotope MS/MS evidence.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, CombinedData combinedData, HashSet<int> rawFileIndices, int which, bool restrictProteinQuantification,
            int[] fileInds, double[] norm)
        {
            var multiEvidences = GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices,
                restrictProteinQuantification);
            var isoEvidences = GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices,
                restrictProteinQuantification);
            return GetIntensity(multiEvidences, isoEvidences, which, fileInds, norm);
        }

        /// <summary>
        /// Sums exp(coefficient)·intensity over the evidence, looking up each file's coefficient by
        /// its position in fileInds. Position 0, or a file not in fileInds, uses a factor of 1.
        /// Isotope evidence that is not requantified counts in full only for the label of its best
        /// MS/MS hit.
        /// </summary>
        private static double GetIntensity(IList<AbstractEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences, int which,
            int[] fileInds, double[] norm)
        {
            var result = 0.0;
            foreach (var eb in multiEvidences)
            {
                var e = (MultipletEvidence) eb;
                var ind = Array.BinarySearch(fileInds, e.RawFileIndex);
                var r = 0.0;
                if (ind > 0)
                {
                    r = norm[ind - 1];
                }
                result += Math.Exp(r)*e.GetIntensity(which);
            }
            foreach (var eb in isoEvidences)
            {
                var e = (IsotopeMsmsEvidence) eb;
                var ind = Array.BinarySearch(fileInds, e.RawFileIndex);
                var r = 0.0;
                if (ind > 0)
                {
                    r = norm[ind - 1];
                }
                if (e.IsRequantified)
                {
                    result += Math.Exp(r) * e.GetIntensity(which);
                }
                else
                {
                    if (e.GetBestPepMsmsHit().MultipletIndexArray[0] == which)
                    {
                        result += Math.Exp(r) * e.Intensity;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the peptide's multiplet evidence in the given raw files. When
        /// restrictProteinQuantification is set, modification-specific forms with non-quantifiable
        /// modifications are skipped.
        /// </summary>
        internal static MultipletEvidence[] GetMultipletEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData,
            ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var result = new List<MultipletEvidence>();
            foreach (ModificationSpecificPeptide ip in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(ip.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in ip.MultipletEvidence)
                {
                    if (fileIndices.Contains(ev.RawFileIndex))
                    {
                        result.Add(ev);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Collects isotope MS/MS evidence the same way; a null fileIndices accepts every file.
        /// </summary>
        public static IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData,
            ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var result = new List<IsotopeMsmsEvidence>();
            foreach (ModificationSpecificPeptide ip in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(ip.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in ip.IsotopeMsmsEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    {
                        result.Add(ev);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Collects multiplet evidence over all raw files, with the same modification restriction.
        /// </summary>
        public static MultipletEvidence[] GetMultipletEvidenceRestricted(IdentifiedPeptide peptide, CombinedData combinedData,
    bool restrictProteinQuantification)
        {
            var result = new List<MultipletEvidence>();
            foreach (ModificationSpecificPeptide ip in peptide.ModificationSpecificPeptides)
            {
                if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(ip.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in ip.MultipletEvidence)
                {
                    result.Add(ev);
                }
            }
            return result.ToArray();
        }
    }
}
