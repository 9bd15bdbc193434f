/*
 * Estimates an absolute abundance for each protein group from its peptide intensities and stores
 * the values in the combined data as an AvalonResult, written out with WriteAvalon. Each public
 * quantifier reads the parameter file and combined folder, computes one value per group, then
 * rescales all values so they sum to 3e9. QuantifyEnhancedIbaq uses each group's iBAQ value
 * directly. QuantifySvm and QuantifyLinReg chain GetTrainingSet (log intensities of unique,
 * unmodified peptides), GetAaInds (residues common at terminal positions) and CalcFeatures
 * (sequence vectors), then fit a model that corrects each peptide's log intensity and take the
 * median per group. Groups absent from the training set map back through pgInds and stay at zero.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using NumPluginBase.Kernel;
using NumPluginSvm.Svm;
using Utils.Num;

namespace MaxQuantPLibS.Lfq
{
    public static class Avalon
    {
        /// <summary>
        /// The order of this string fixes the column of each amino acid in every count and one-hot
        /// feature, e.g. 'A' is 0 and 'V' is 19; a sequence with any other letter makes the indexOf
        /// lookups throw KeyNotFoundException.
        /// </summary>
        private const string aminoAcids = "ARNDCEQGHILKMFPSTWYV";

        private static readonly Dictionary<char, int> indexOf = CreateMap(aminoAcids);

        /// <summary>
        /// Maps each character to its position; Dictionary.Add throws on a repeated character, so
        /// the letters must be distinct.
        /// </summary>
        private static Dictionary<char, int> CreateMap(string aas)
        {
            var res = new Dictionary<char, int>();

            for (int i = 0; i < aas.Length; i++)
            {
                res.Add(aas[i], i);
            }

            return res;
        }

        public static void Quantify(string mqparFile, string combinedFolder)
        {
            QuantifySvm(mqparFile, combinedFolder);
        }

        /// <summary>
        /// Groups with no forward protein sequence are skipped and keep 0 in iba, but still count
        /// in the array that is rescaled and written.
        /// </summary>
        public static void QuantifyEnhancedIbaq(string mqparFile, string combinedFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            var cdata = new CombinedData(combinedFolder);

            var ibaqResult = cdata.IbaqResult;

            ProteinSet proteinSet = mqpar.GetProteinSet();

            var iba = new double[cdata.ProteinGroupCount];

            for (int ind = 0; ind < cdata.ProteinGroupCount; ind++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(ind);

                Dictionary<int, IdentifiedPeptide> map = pg.GetPeptideMap(cdata.GetPeptides());

                string protSeq = pg.GetFirstForwardProteinSequence(proteinSet);

                if (protSeq == null)
                {
                    continue;
                }

                // ibaLen is the theoretical peptide count for the configured enzyme, looked up in
                // the per-enzyme digest counts, or -1 when GetEnzyme returns null.
                Dictionary<EquatableArray<string>, int> digestMap = AbsQuant.GetIbaqPeptideCount(protSeq, cdata, mqpar, cdata.AllEnzymes);

                int ibaLen = -1;

                EquatableArray<string> digest = AbsQuant.GetEnzyme(mqpar);

                if (digest != null)
                {
                    ibaLen = digestMap[digest];
                }

                double val = pg.GetIbaq(cdata, 0, ibaLen, ibaqResult.IbaqA, ibaqResult.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map, true);

                iba[ind] = val;
            }

            // Scales so the values total 3e9, e.g. raw values 1 and 2 (sum 3) become 1e9 and 2e9.
            double sum = iba.Sum();

            for (int i = 0; i < iba.Length; i++)
            {
                iba[i] *= 3000000000.0/sum;
            }

            cdata.AvalonResult = new AvalonResult(iba);

            cdata.WriteAvalon();
        }

        public static void QuantifySvm(string mqparFile, string combinedFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            var cdata = new CombinedData(combinedFolder);

            int[] pgInds;
            var td = GetTrainingSet(mqpar, cdata, out pgInds);

            IbaqResult ibaqResult = cdata.IbaqResult;

            int[][] validNtermAaInds, validCtermAaInds;
            // Uses 2 N-terminal and 3 C-terminal positions, keeping a residue at a position only
            // when it occurs there at least 10 times over all training peptides.
            GetAaInds(out validNtermAaInds, out validCtermAaInds, td, 2, 3, 10);

            // With normalized counts on, each vector holds 20 counts, 20 fractions, the terminal
            // one-hot columns and finally the sequence length.
            var features = CalcFeatures(td, validNtermAaInds, validCtermAaInds, true);

            ProteinSet proteinSet = mqpar.GetProteinSet();

            var yValues = new List<double>();
            var points = new List<BaseVector>();

            for (int index = 0; index < features.Length; index++)
            {
                Tuple<float[], double>[] facies = features[index];

                // Only groups with at least 5 peptides supply training points, while prediction
                // below accepts groups with 3 or more.
                if (facies.Length < 5)
                {
                    continue;
                }

                ProteinGroup pg = cdata.GetProteinGroupAt(pgInds[index]);

                Dictionary<int, IdentifiedPeptide> map = pg.GetPeptideMap(cdata.GetPeptides());

                string protSeq = pg.GetFirstForwardProteinSequence(proteinSet);

                if (protSeq == null)
                {
                    continue;
                }

                Dictionary<EquatableArray<string>, int> digestMap = AbsQuant.GetIbaqPeptideCount(protSeq, cdata, mqpar, cdata.AllEnzymes);

                int ibaLen = -1;

                EquatableArray<string> digest = AbsQuant.GetEnzyme(mqpar);

                if (digest != null)
                {
                    ibaLen = digestMap[digest];
                }

                // The group's iBAQ is the target; groups whose value is not positive are skipped
                // because its logarithm is taken next.
                double avalTrue = pg.GetIbaq(cdata, 0, ibaLen, ibaqResult.IbaqA, ibaqResult.IbaqB, mqpar.ibaqLogFit, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, map, true);

                if (avalTrue <= 0)
                {
                    continue;
                }

                double avalTrueLog = Math.Log(avalTrue);

                foreach (Tuple<float[], double> feature in facies)
                {
                    float[] x = feature.Item1;

                    double peptideLogIntensity = feature.Item2;

                    // The target is the offset that moves this peptide's log intensity onto the
                    // group's log iBAQ, e.g. log iBAQ 10 and peptide log intensity 8 give y = 2.
                    var y = (float) (avalTrueLog - peptideLogIntensity);

                    points.Add(new FloatArrayVector(x));

                    // The point is already in the list when this check runs, but a non-finite
                    // target throws and aborts the whole quantification.
                    if (double.IsNaN(y) || double.IsInfinity(y))
                    {
                        throw new Exception("Invalid y value:" + y);
                    }

                    yValues.Add(y);
                }
            }

            // Centering the targets lets the regression fit offsets around zero; yMean is added
            // back to every prediction below.
            double yMean = yValues.Mean();

            for (int i = 0; i < yValues.Count; i++)
            {
                yValues[i] -= (float) yMean;
            }

            var param = new Parameters(new DoubleParam("Sigma", 1));

            // Epsilon support vector regression with a linear kernel and cost 100.
            var svmParam = new SvmParameter
                           {
                               svmType = SvmType.EpsilonSVR, kernelFunction = new LinearKernelFunction(), c = 100
                           };

            // Caps training at 4000 points using a permutation from a fixed seed of 7, so repeated
            // runs pick the same subset; the same indices are applied to points and yValues,
            // keeping each pair aligned.
            if (points.Count > 4000)
            {
                var re = new Random2(7);
                int[] subInds = re.NextPermutation(points.Count).SubArray(4000);
                points = points.SubList(subInds);
                yValues = yValues.SubList(subInds);
            }

            SvmModel model = SvmMain.SvmTrain(new SvmProblem(points.ToArray(), yValues.ToArray()), svmParam);

            var result = new double[features.Length];

            for (int index = 0; index < features.Length; index++)
            {
                Tuple<float[], double>[] facies = features[index];

                if (facies.Length < 3)
                {
                    continue;
                }

                var featuresF = new List<float[]>();

                foreach (Tuple<float[], double> kv in facies)
                {
                    float[] x = kv.Item1;
                    featuresF.Add(x);
                }

                var logIntestScores = new double[featuresF.Count];

                for (int i = 0; i < logIntestScores.Length; i++)
                {
                    double pr = SvmMain.SvmPredict(model, new FloatArrayVector(featuresF[i]));
                    // Corrected log intensity = measured log intensity + predicted centered offset
                    // + mean offset.
                    logIntestScores[i] = facies[i].Item2 + pr + yMean;
                }

                // The median damps single outlying peptides, e.g. scores 9, 10 and 15 give 10 and
                // a group value of e^10.
                double medLogIntest = logIntestScores.Median();

                result[index] = Math.Exp(medLogIntest);
            }

            double sum = result.Sum();

            for (int i = 0; i < result.Length; i++)
            {
                result[i] *= 3000000000.0/sum;
            }

            // result is indexed like the training set; pgInds maps each entry to its protein
            // group, and groups without an entry stay 0.
            var iba = new double[cdata.ProteinGroupCount];

            for (int i = 0; i < result.Length; i++)
            {
                iba[pgInds[i]] = result[i];
            }

            cdata.AvalonResult = new AvalonResult(iba);

            cdata.WriteAvalon();
        }

        public static void QuantifyLinReg(string mqparFile, string combinedFolder)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);

            var cdata = new CombinedData(combinedFolder);

            int[] pgInds;
            var td = GetTrainingSet(mqpar, cdata, out pgInds);

            int[][] validNtermAaInds, validCtermAaInds;
            // One N-terminal and two C-terminal positions, residues kept at 10 or more
            // occurrences; counts are not normalized here.
            GetAaInds(out validNtermAaInds, out validCtermAaInds, td, 1, 2, 10);

            // nparam covers every feature except the trailing length entry, which CalcFeatures
            // appends after these columns.
            int nparam = CalcNparam(validNtermAaInds, validCtermAaInds, false);

            var features = CalcFeatures(td, validNtermAaInds, validCtermAaInds, false);

            // Accumulates normal equations for least squares over all peptide pairs within a
            // group, minimizing the sum of (int1 - int2 + (feat1 - feat2)·p)^2 so that corrected
            // log intensities agree inside each group; each group is weighted by 1 over its
            // peptide count.
            var matrix = new double[nparam, nparam];
            var vector = new double[nparam];


            foreach (Tuple<float[], double>[] facies in features)
            {
                for (int peptideInd = 0; peptideInd < facies.Length; peptideInd++)
                {
                    Tuple<float[], double> peptide1 = facies[peptideInd];
                    float[] feat1 = peptide1.Item1;
                    double int1 = peptide1.Item2;

                    for (int jInd = 0; jInd < facies.Length; jInd++)
                    {
                        Tuple<float[], double> peptide2 = facies[jInd];
                        double int2 = peptide2.Item2;
                        float[] feat2 = peptide2.Item1;

                        for (int i = 0; i < nparam; i++)
                        {
                            // A peptide paired with itself contributes zero, and each unordered
                            // pair is added twice, once in each order.
                            vector[i] -= (int1 - int2)*(feat1[i] - feat2[i])/facies.Length;

                            for (int j = 0; j < nparam; j++)
                            {
                                matrix[i, j] += (feat1[j] - feat2[j])*(feat1[i] - feat2[i])/facies.Length;
                            }
                        }
                    }
                }
            }

            // The solution p gives per-feature corrections that are added to each peptide's log
            // intensity below.
            double[] parameters = NumUtil.SolveLinearEquation(matrix, vector);

            var result = new double[features.Length];

            for (int index = 0; index < result.Length; index++)
            {
                Tuple<float[], double>[] ff = features[index];

                var part = new List<double>();

                for (int peptideInd = 0; peptideInd < ff.Length; peptideInd++)
                {
                    float[] feat = features[index][peptideInd].Item1;
                    double logInt = features[index][peptideInd].Item2;


                    for (int i = 0; i < nparam; i++)
                    {
                        // Only the first nparam entries have parameters; the trailing
                        // sequence-length feature is not used.
                        logInt += feat[i]*parameters[i];
                    }

                    part.Add(logInt);
                }

                // Groups reaching this point have at least 2 peptides from GetTrainingSet, so the
                // median always has input.
                result[index] = Math.Exp(ArrayUtils.Median(part));
            }

            double sum = result.Sum();

            for (int i = 0; i < result.Length; i++)
                result[i] *= 3000000000.0/sum;

            var iba = new double[cdata.ProteinGroupCount];

            for (int i = 0; i < result.Length; i++)
            {
                iba[pgInds[i]] = result[i];
            }

            cdata.AvalonResult = new AvalonResult(iba);

            cdata.WriteAvalon();
        }

        private static HashSet<int> GetTopInds(IList<Tuple<double[], double>> pairs, int n)
        {
            if (pairs.Count <= n)
            {
                return new HashSet<int>(ArrayUtils.ConsecutiveInts(pairs.Count));
            }

            var values = new double[pairs.Count];

            for (int i = 0; i < values.Length; i++)
            {
                values[i] = pairs[i].Item2;
            }

            return new HashSet<int>(values.GetTopN(n));
        }

        /// <summary>
        /// Keeps the shape of td, one array per group and one entry per peptide, pairing each
        /// feature vector with the unchanged log intensity.
        /// </summary>
        private static Tuple<float[], double>[][] CalcFeatures(IList<Tuple<string, double>[]> td, IList<int[]> validNtermAaInds, IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            var res = new Tuple<float[], double>[td.Count][];

            for (int ind = 0; ind < td.Count; ind++)
            {
                res[ind] = new Tuple<float[], double>[td[ind].Length];

                for (int peptideInd = 0; peptideInd < td[ind].Length; peptideInd++)
                {
                    res[ind][peptideInd] = new Tuple<float[], double>(SequenceToFeatures(td[ind][peptideInd].Item1, validNtermAaInds, validCtermAaInds, normalizedCounts), td[ind][peptideInd].Item2);
                }
            }

            return res;
        }

        /// <summary>
        /// Vector layout: 20 residue counts, then 20 fractions if normalizedCounts, then for each
        /// N-terminal position i the one-hot of sequence[i] over its kept residues, then the same
        /// for positions counted from the end, then the length. The sequence must be at least as
        /// long as the larger of the N- and C-terminal position counts, or indexing throws.
        /// </summary>
        private static float[] SequenceToFeatures(string sequence, IList<int[]> validNtermAaInds, IList<int[]> validCtermAaInds, bool normalizedCounts)
        {
            var aaCounts = new float[20];

            foreach (char c in sequence)
            {
                int ind = indexOf[c];
                aaCounts[ind]++;
            }

            var result = new List<float>(aaCounts);

            if (normalizedCounts)
            {
                // Fractions are counts divided by length, e.g. "AAK" gives A 2/3 and K 1/3.
                var normalizedAaCounts = new float[20];

                foreach (char c in sequence)
                {
                    int ind = indexOf[c];
                    normalizedAaCounts[ind]++;
                }

                for (int i = 0; i < 20; i++)
                {
                    normalizedAaCounts[i] /= sequence.Length;
                }

                result.AddRange(normalizedAaCounts);
            }

            for (int i = 0; i < validNtermAaInds.Count; i++)
            {
                IEnumerable<float> vec = GetFeatureVector(sequence[i], validNtermAaInds[i]);

                result.AddRange(vec);
            }

            for (int i = 0; i < validCtermAaInds.Count; i++)
            {
                IEnumerable<float> vec = GetFeatureVector(sequence[sequence.Length - 1 - i], validCtermAaInds[i]);

                result.AddRange(vec);
            }

            // This last entry is the one CalcNparam leaves out, so the vector has nparam + 1
            // entries.
            result.Add(sequence.Length);

            return result.ToArray();
        }

        /// <summary>
        /// Builds a full 20-slot one-hot and keeps only the listed columns, e.g. with kept indices
        /// {0, 11} 'K' (11) gives [0, 1] and 'R' gives [0, 0].
        /// </summary>
        private static IEnumerable<float> GetFeatureVector(char c, IList<int> validNtermAaInd)
        {
            var all = new float[20];

            all[indexOf[c]] = 1;

            return all.SubArray(validNtermAaInd);
        }

        /// <summary>
        /// Must match the column count built by SequenceToFeatures, minus its final length entry,
        /// for the same arguments.
        /// </summary>
        private static int CalcNparam(IEnumerable<int[]> validNtermAaInds, IEnumerable<int[]> validCtermAaInds, bool normalizedCounts)
        {
            int nparam = 20;

            if (normalizedCounts)
            {
                nparam += 20;
            }

            foreach (var inds in validNtermAaInds)
            {
                nparam += inds.Length;
            }

            foreach (var inds in validCtermAaInds)
            {
                nparam += inds.Length;
            }

            return nparam;
        }

        /// <summary>
        /// Counts residues at each of the first nnterm and last ncterm positions over every
        /// peptide, and for each position keeps, in ascending order, the residues seen at least
        /// minAaCount times; residues never seen at a position would otherwise yield all-zero
        /// feature columns.
        /// </summary>
        private static void GetAaInds(out int[][] validNtermAaInds, out int[][] validCtermAaInds, IEnumerable<Tuple<string, double>[]> td, int nnterm, int ncterm, int minAaCount)
        {
            var aaCountsNterm = new int[nnterm][];

            for (int i = 0; i < nnterm; i++)
            {
                aaCountsNterm[i] = new int[20];
            }

            var aaCountsCterm = new int[ncterm][];

            for (int i = 0; i < ncterm; i++)
            {
                aaCountsCterm[i] = new int[20];
            }

            foreach (Tuple<string, double>[] peptides in td)
            {
                foreach (Tuple<string, double> peptide in peptides)
                {
                    string sequence = peptide.Item1;

                    for (int i = 0; i < nnterm; i++)
                    {
                        char c = sequence[i];

                        aaCountsNterm[i][indexOf[c]]++;
                    }
                }
            }

            foreach (Tuple<string, double>[] peptides in td)
            {
                foreach (Tuple<string, double> peptide in peptides)
                {
                    string sequence = peptide.Item1;

                    for (int i = 0; i < ncterm; i++)
                    {
                        char c = sequence[sequence.Length - 1 - i];

                        aaCountsCterm[i][indexOf[c]]++;
                    }
                }
            }

            validNtermAaInds = new int[nnterm][];

            for (int i = 0; i < nnterm; i++)
            {
                var inds = new List<int>();

                for (int aa = 0; aa < 20; aa++)
                {
                    if (aaCountsNterm[i][aa] >= minAaCount)
                    {
                        inds.Add(aa);
                    }
                }

                validNtermAaInds[i] = inds.ToArray();
            }

            validCtermAaInds = new int[ncterm][];

            for (int i = 0; i < ncterm; i++)
            {
                var inds = new List<int>();

                for (int aa = 0; aa < 20; aa++)
                {
                    if (aaCountsCterm[i][aa] >= minAaCount)
                    {
                        inds.Add(aa);
                    }
                }

                validCtermAaInds[i] = inds.ToArray();
            }
        }

        /// <summary>
        /// Builds per-group training data: for each protein group, the sequence and log intensity
        /// of each peptide that is unique to the group, carries no in-vivo variable modification
        /// and has positive intensity. Groups with fewer than 2 such peptides are dropped, and
        /// pgInds[k] gives the protein group index of the k-th returned array.
        /// </summary>
        public static Tuple<string, double>[][] GetTrainingSet(MaxQuantParams mqpar, CombinedData cdata, out int[] pgInds)
        {
            string[] inVivoMods = mqpar.GetAllInVivoVarMods();

            var tmids = new HashSet<ushort>();

            foreach (string mod in inVivoMods)
            {
                // Converts modification names to their table indices so HasAnyModification can
                // test peptides against the set.
                tmids.Add(Tables.Modifications[mod].Index);
            }

            var td = new List<Tuple<string, double>[]>();
            var inds = new List<int>();

            for (int pgInd = 0; pgInd < cdata.ProteinGroupCount; pgInd++)
            {
                ProteinGroup pg = cdata.GetProteinGroupAt(pgInd);

                var localTd = new List<Tuple<string, double>>();

                foreach (int peptideId in pg.PeptideIds)
                {
                    IdentifiedPeptide pep = cdata.GetPeptideAt(peptideId);

                    if (!pep.UniqueGroup)
                    {
                        continue;
                    }

                    if (pep.HasAnyModification(tmids))
                    {
                        continue;
                    }

                    double localInt = LfqCalc.GetIntensity(pep, cdata, 0, mqpar.restrictProteinQuantification);

                    // Nonpositive intensities are skipped because their logarithm is not finite.
                    if (localInt <= 0)
                    {
                        continue;
                    }

                    localTd.Add(new Tuple<string, double>(pep.Sequence, Math.Log(localInt)));
                }

                if (localTd.Count < 2)
                {
                    continue;
                }

                td.Add(localTd.ToArray());
                inds.Add(pgInd);
            }

            pgInds = inds.ToArray();

            return td.ToArray();
        }
    }
}
