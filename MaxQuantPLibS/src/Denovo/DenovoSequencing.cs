/*
 * Runs de novo peptide sequencing over every MS/MS spectrum of one raw file and stores two
 * candidate sequences per spectrum, each with its scores and terminal masses. Go chooses between a
 * single-process pass (GoSingle) and a split run, in which GoMultiBatch workers each handle every
 * nthreads-th spectrum into a temporary binary file that GoMulti then merges into one
 * DenovoIdentifications and writes. For each spectrum, Compute asks GetOptimalPath for the best
 * path, removes that path's nodes from the SpecInfo and searches again for a second path.
 * PossibleSteps precomputes, per fragment node, the residue and dipeptide mass steps that land on
 * another observed fragment, plus steps from and to the peptide termini; GetBestPath feeds these
 * as seeds into DenovoRecurrence.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Num;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.Plist;
using MaxQuantPLibS.Work;
using BaseLibS.Ms;
using BaseLibS.Util;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;


namespace MaxQuantPLibS.Denovo
{
    public static class DenovoSequencing
    {
        /// <summary>
        /// probNorm scales both the intensity scores computed on each SpecInfo and the per-mass
        /// point score; massTolDa is the tolerance in daltons handed to DenovoScores.
        /// </summary>
        private const double probNorm = 100, massTolDa = 0.035;

        /// <summary>
        /// With one thread or fewer, everything runs in this process; otherwise the work is split
        /// across nthreads batch files and merged afterwards.
        /// </summary>
        public static void Go(int fileIndex, int nthreads, string mqparFile, string infoFolder, CalculationType calculationType, bool dotNetCore)
        {
            if(nthreads <= 1) GoSingle(fileIndex, mqparFile);
            else GoMulti(fileIndex, nthreads, mqparFile, infoFolder, calculationType, dotNetCore);
        }

        public static void GoSingle(int fileIndex, string mqparFile)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            var rl = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var ds = new DenovoScores(gp, mqpar.deNovoVarMods, probNorm, massTolDa);
            var rfl = rl.RawFileLayer;
            var pll = rl.PeakListLayer;
            var msmsData = rl.MsmsData;
            var msts = mqpar.msmsParams;
            var nms2 = rfl.Ms2Count;
            // The result array is sized by the MS2 count, so each spectrum has its own slot.
            var resultsDenovo = new DenovoIdentifications(rl.BasePath + Suffix.tags, nms2);
            var enzymes = gp.enzymes.ToEnzymes();
            var enzymeMode = gp.enzymeMode;
            var multiplicity = gp.Multiplicity;
            // Both peak-list reads happen before any SpecInfo is built from pll below.
            pll.ReadMultiplets();
            pll.ReadScanInfoMulti();
            var sis = new SpecInfo[nms2];
            // All SpecInfo objects are built before any scoring starts, one per MS2 index.
            for(int ms2 = 0; ms2 < nms2; ms2++)
                sis[ms2] = new SpecInfo(rfl, pll, msmsData, msts, ms2, mqpar.ms2PrecursorShift);
            // Results are stored by MS2 index, so slot ms2 of Result always belongs to spectrum
            // ms2.
            for(int ms2 = 0; ms2 < nms2; ms2++)
                resultsDenovo.Result[ms2] = Compute(sis[ms2], ds, multiplicity, enzymes, enzymeMode);
            resultsDenovo.Write();
        }

        /// <summary>
        /// Worker for the split run that processes spectra offset, offset + nthreads, and so on.
        /// For example, with nthreads 3 and offset 1 it handles spectra 1, 4, 7, … and writes them
        /// to the tags file whose name ends in 1.
        /// </summary>
        public static void GoMultiBatch(int fileIndex, int nthreads, int offset, string mqparFile)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var gp = mqpar.GetGroupParamsForFile(fileIndex);
            var rl = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var ds = new DenovoScores(gp, mqpar.deNovoVarMods, probNorm, massTolDa);
            var rfl = rl.RawFileLayer;
            var pll = rl.PeakListLayer;
            var msmsData = rl.MsmsData;
            var msts = mqpar.msmsParams;
            var nms2 = rfl.Ms2Count;
            // The offset suffix ties this file to GoMulti1, which reads it back and then deletes
            // it.
            var filenameDenovo = rl.BasePath + Suffix.tags + offset;
            var bwDenovo = FileUtils.GetBinaryWriter(filenameDenovo);
            // This is a placeholder record count: the real count is only known after the loop and
            // is written over these four bytes at the end.
            bwDenovo.Write(0);
            var enzymes = gp.enzymes.ToEnzymes();
            var enzymeMode = gp.enzymeMode;
            var multiplicity = gp.Multiplicity;
            pll.ReadMultiplets();
            pll.ReadScanInfoMulti();
            var sis = new SpecInfo[nms2];
            for(int ms2 = 0; ms2 < nms2; ms2++)
                sis[ms2] = new SpecInfo(rfl, pll, msmsData, msts, ms2, mqpar.ms2PrecursorShift);
            int count = 0;
            for(int ms2 = offset; ms2 < nms2; ms2 += nthreads)
            {
                var res = Compute(sis[ms2], ds, multiplicity, enzymes, enzymeMode);
                // Each record is the spectrum index followed by the serialized result, the layout
                // GoMulti1 reads back.
                bwDenovo.Write(ms2);
                res.Write(bwDenovo);
                count++;
            }
            // Seeking back to the start overwrites the zero with the number of records, so a
            // reader loops exactly count times.
            bwDenovo.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            bwDenovo.Write(count);
            bwDenovo.Close();
        }

        /// <summary>
        /// Starts DenovoSequencer2 with the same parameters, then merges the batch files. The merge
        /// runs after ds2.Start() returns, so the files named run.BasePath + Suffix.tags + i are
        /// expected to exist by then.
        /// </summary>
        public static void GoMulti(int fileIndex, int nthreads, string mqparFile, string infoFolder, CalculationType calculationType, bool dotNetCore)
        {
            var ds2 = new DenovoSequencer2(nthreads, fileIndex, mqparFile, infoFolder, calculationType, dotNetCore);
            ds2.Start();
            var mqpar = MaxQuantParams.Read(mqparFile);
            var run = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var rfl = run.RawFileLayer;
            var nms2 = rfl.Ms2Count;
            // The result array is sized to the MS2 count. Each batch file fills the indices it
            // covers, and because the batches use disjoint strides, no index is written twice.
            var di = new DenovoIdentifications(run.BasePath + Suffix.tags, nms2);
            // The task with index i reads the file with suffix i, matching the offset GoMultiBatch
            // used for that batch.
            var threadDist = new ThreadDistributor(nthreads, nthreads, (i => GoMulti1(run.BasePath + Suffix.tags + i, di)));
            threadDist.Start();
            // di is written after the distributor's Start, once the batch reads have filled its
            // slots.
            di.Write();
        }

        /// <summary>
        /// Reads one batch file: a leading Int32 count, then count pairs of spectrum index and
        /// DenovoResult, each stored at its index in di. The file is deleted once all records are
        /// read.
        /// </summary>
        private static void GoMulti1(string filename, DenovoIdentifications di)
        {
            var br = FileUtils.GetBinaryReader(filename);
            var count = br.ReadInt32();
            for(int j = 0; j < count; j++)
            {
                var ind = br.ReadInt32();
                var res = new DenovoResult(br);
                di.Result[ind] = res;
            }
            br.Close();
            System.IO.File.Delete(filename);
        }

        /// <summary>
        /// Builds the DenovoResult for one spectrum from up to two paths found one after the other.
        /// A spectrum without fragment masses returns empty sequences, zero scores and NaN terminal
        /// masses in both slots.
        /// </summary>
        private static DenovoResult Compute(SpecInfo si, DenovoScores ds, int multiplicity, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            if(si.fragmentMasses == null)
            {
                double denovoPepScore1 = 0, denovoPointScore1 = 0;
                string emptySequence1 = "";
                double denovoNTerm1 = double.NaN, denovoCTerm1 = double.NaN;
                string emptySequence2 = "";
                double emptyPepScore2 = 0, emptyPointScore2 = 0;
                double emptyNTerm2 = double.NaN, emptyCTerm2 = double.NaN;
                return new DenovoResult(emptySequence1, denovoPepScore1, denovoPointScore1, denovoNTerm1, denovoCTerm1, emptySequence2, emptyPepScore2, emptyPointScore2, emptyNTerm2, emptyCTerm2);
            }
            int bestInd;

            // bestInd receives the label index whose scores produced the path; it is only read
            // when the path is non-null.
            var bestPath = GetOptimalPath(si, ds, multiplicity, out bestInd, enzymes, enzymeMode);
            // The null-conditional makes the product null when no path exists, and the ?? then
            // yields 0. With a TotalScore of 5, the peptide score is 50.
            double denovoPepScore = 10 * bestPath?.TotalScore ?? 0;
            // This is the score per unit of peptide mass, scaled by probNorm: a peptide score of
            // 50 on a 1000 Da peptide gives 50 / 1000 * 100 = 5.
            double denovoPointScore = denovoPepScore / si.peptideMass * probNorm;
            string sequence1 = (bestPath != null ? bestPath.GetSequence(ds[bestInd]) : "");
            double denovoNTerm = bestPath?.GetNTermMass(si) ?? double.NaN, denovoCTerm = bestPath?.GetCTermMass(si) ?? double.NaN;
            string sequence2;
            double denovoPepScore2, denovoPointScore2;
            double denovoNTem2, denovoCTerm2;
            if(bestPath != null)
            {
                // Removing the first path's nodes from si makes the second search run over the
                // remaining fragments. si is changed in place, so it no longer holds those nodes
                // afterwards.
                si.RemoveNodes(bestPath);
                // bestInd is overwritten here, so sequence2 is rendered with the label index of
                // the second path rather than the first.
                var bestPath2 = GetOptimalPath(si, ds, multiplicity, out bestInd, enzymes, enzymeMode);
                denovoPepScore2 = 10 * bestPath2?.TotalScore ?? 0;
                denovoPointScore2 = denovoPepScore2 / si.peptideMass * probNorm;
                sequence2 = (bestPath2 != null ? bestPath2.GetSequence(ds[bestInd]) : "");
                denovoNTem2 = bestPath2?.GetNTermMass(si) ?? double.NaN; denovoCTerm2 = bestPath2?.GetCTermMass(si) ?? double.NaN;
            }
            else
            {
                // With no first path, the second slot gets the same empty defaults as a spectrum
                // without fragments.
                sequence2 = "";
                denovoPepScore2 = 0;
                denovoPointScore2 = 0;
                denovoNTem2 = double.NaN;
                denovoCTerm2 = double.NaN;
            }
            return new DenovoResult(sequence1, denovoPepScore, denovoPointScore, denovoNTerm, denovoCTerm, sequence2, denovoPepScore2, denovoPointScore2, denovoNTem2, denovoCTerm2);
        }


        /// <summary>
        /// Seeds a DenovoRecurrence with every positively scored step that can start a path:
        /// one-residue and two-residue steps from a terminus, and one-residue steps from any
        /// fragment node. Steps scoring zero or below never become seeds. The recurrence's BestPath
        /// after all seeds is returned, and it can be null.
        /// </summary>
        private static SequencePath GetBestPath(SpecInfo si, PossibleSteps ps, DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // One dictionary is shared by every Recur call in this search, so entries stored while
            // following one seed are visible to later seeds.
            var predecessorScores = new Dictionary<Tuple<int, int>, int[][][]>();
            var recurrence = new DenovoRecurrence(ps, si, ds, enzymes, enzymeMode, probNorm, predecessorScores);
            for(int node = 0; node < ps.firstOneSteps.Length; node++)
            {
                if(ps.firstOneStepScores[node] <= 0) continue;
                // The final flag marks whether the seed step spans two residues: false here, true
                // for the two-step seeds below.
                var path = new SequencePath(ps.firstOneSteps[node], ps.firstOneStepScores[node], ps.firstOneStepTargets[node], ps.firstOneStepIsy[node], false);
                recurrence.Recur(path);
            }
            for(int node = 0; node < ps.firstTwoSteps.Length; node++)
            {
                if(ps.firstTwoStepScores[node] <= 0) continue;
                var path = new SequencePath(ps.firstTwoSteps[node], ps.firstTwoStepScores[node], ps.firstTwoStepTargets[node], ps.firstTwoStepIsy[node], true);
                recurrence.Recur(path);
            }
            for(int node = 0; node < si.fragmentMasses.Length; node++)
            {
                for(int step = 0; step < ps.oneSteps[node].Length; step++)
                {
                    if(ps.oneStepScores[node][step] <= 0) continue;
                    // Internal seeds start at fragment node index node. ps.oneSteps has one entry
                    // per fragment mass, so these loops cover every node.
                    var path = new SequencePath(node, ps.oneSteps[node][step], ps.oneStepScores[node][step], ps.oneStepTargets[node][step]);
                    recurrence.Recur(path);
                }
            }
            return recurrence.BestPath;
        }

        /// <summary>
        /// Picks the label state to sequence with. If si.labelIndex is set, that label is used;
        /// otherwise each label index below multiplicity is tried and the path with the highest
        /// TotalScore wins. Ties keep the earlier index, because only strictly higher scores
        /// replace the best. If no label yields a path, the result is null and bestInd is -1.
        /// </summary>
        private static SequencePath GetOptimalPath(SpecInfo si, DenovoScores ds, int multiplicity, out int bestInd, Enzyme[] enzymes, EnzymeMode enzymeMode)
        {
            // Intensity scores and interfering peaks are recomputed on every call, so a repeat
            // search after RemoveNodes sees the reduced spectrum.
            si.CalcIntensityScores(probNorm, probNorm);
            si.CalcInterferingPeaks();
            SequencePath bestPath;
            if(si.labelIndex >= 0)
            {
                // PossibleSteps is rebuilt for each label because the step masses and bonuses come
                // from that label's DenovoScore.
                bestPath = GetBestPath(si, new PossibleSteps(si, ds[si.labelIndex]), ds[si.labelIndex], enzymes, enzymeMode);
                bestInd = si.labelIndex;
            }
            else
            {
                bestPath = null;
                double bestScore = double.MinValue;
                bestInd = -1;
                for(int mi = 0; mi < multiplicity; mi++)
                {
                    var path = GetBestPath(si, new PossibleSteps(si, ds[mi]), ds[mi], enzymes, enzymeMode);
                    if(path == null || path.TotalScore <= bestScore) continue;
                    bestScore = path.TotalScore;
                    bestInd = mi;
                    bestPath = path;
                }
            }
            return bestPath;
        }
    }


    /// <summary>
    /// Holds the precomputed candidate steps for one spectrum under one label's masses. Each group
    /// is a set of parallel arrays: the step array holds a residue index into aamass (or a
    /// dipeptide index into dimass for two-steps), the score array holds the link score, and the
    /// target array holds the fragment node the step lands on. Internal groups are jagged by source
    /// node. First and last groups are flat and carry an isY flag telling which terminal ion series
    /// the target was matched on.
    /// </summary>
    class PossibleSteps
    {
        internal int[][] oneSteps;
        internal double[][] oneStepScores;
        internal int[][] oneStepTargets;
        internal int[][] twoSteps;
        internal double[][] twoStepScores;
        internal int[][] twoStepTargets;
        internal int[][] backOneSteps;
        internal double[][] backOneStepScores;
        internal int[][] backOneStepTargets;
        internal int[] firstOneSteps;
        internal double[] firstOneStepScores;
        internal int[] firstOneStepTargets;
        internal bool[] firstOneStepIsy;
        internal int[] firstTwoSteps;
        internal double[] firstTwoStepScores;
        internal int[] firstTwoStepTargets;
        internal bool[] firstTwoStepIsy;
        internal int[] lastOneSteps;
        internal double[] lastOneStepScores;
        internal int[] lastOneStepTargets;
        internal bool[] lastOneStepIsy;
        internal int[] lastTwoSteps;
        internal double[] lastTwoStepScores;
        internal int[] lastTwoStepTargets;
        internal bool[] lastTwoStepIsy;

        /// <summary>
        /// All three groups read si.intensityScores, which GetOptimalPath fills before constructing
        /// this object.
        /// </summary>
        internal PossibleSteps(SpecInfo si, DenovoScore ds)
        {
            CalcPossibleInternalSteps(si, ds);
            CalcPossibleFirstSteps(si, ds);
            CalcPossibleLastSteps(si, ds);
        }

        /// <summary>
        /// Source nodes outside the allowed mass window get empty arrays rather than null, so every
        /// per-node entry can always be indexed and iterated.
        /// </summary>
        private void CalcPossibleInternalSteps(SpecInfo si, DenovoScore ds)
        {
            var ni = si.fragmentMasses.Length;
            oneSteps = new int[ni][];
            oneStepScores = new double[ni][];
            oneStepTargets = new int[ni][];
            twoSteps = new int[ni][];
            twoStepScores = new double[ni][];
            twoStepTargets = new int[ni][];
            backOneSteps = new int[ni][];
            backOneStepScores = new double[ni][];
            backOneStepTargets = new int[ni][];
            for(int i = 0; i < ni; i++)
            {
                // Forward one-steps are built only from nodes more than 50 Da below the peptide
                // mass, since targets above peptideMass - 50 are rejected anyway.
                if(si.fragmentMasses[i] < si.peptideMass - 50)
                    oneSteps[i] = GetPossibleInternalOneSteps(si, ds, i, out oneStepScores[i], out oneStepTargets[i]);
                else
                {
                    oneSteps[i] = new int[0];
                    oneStepScores[i] = new double[0];
                    oneStepTargets[i] = new int[0];
                }
                // The stricter 100 Da limit means oneSteps[i] has already been computed by the
                // time it is passed in, because any mass below peptideMass - 100 is also below
                // peptideMass - 50.
                if(si.fragmentMasses[i] < si.peptideMass - 100)
                    twoSteps[i] = GetPossibleTwoSteps(si, ds, oneSteps[i], i, out twoStepScores[i], out twoStepTargets[i]);
                else
                {
                    twoSteps[i] = new int[0];
                    twoStepScores[i] = new double[0];
                    twoStepTargets[i] = new int[0];
                }
                // Backward steps are built only from nodes above 50 Da, mirroring the 50 Da floor
                // applied to their targets.
                if(si.fragmentMasses[i] > 50)
                    backOneSteps[i] = GetPossibleBackOneSteps(si, ds, i, out backOneStepScores[i], out backOneStepTargets[i]);
                else
                {
                    backOneSteps[i] = new int[0];
                    backOneStepScores[i] = new double[0];
                    backOneStepTargets[i] = new int[0];
                }
            }
        }

        private void CalcPossibleFirstSteps(SpecInfo si, DenovoScore ds)
        {
            firstOneSteps = GetPossibleFirstOneSteps(si, ds, out firstOneStepScores, out firstOneStepTargets, out firstOneStepIsy);
            // The two-step search needs the finished one-step indices to exclude dipeptides, so
            // the one-steps are computed first; the same order holds for the last steps.
            firstTwoSteps = GetPossibleFirstTwoSteps(si, ds, firstOneSteps, out firstTwoStepScores, out firstTwoStepTargets, out firstTwoStepIsy);
        }

        private void CalcPossibleLastSteps(SpecInfo si, DenovoScore ds)
        {
            lastOneSteps = GetPossibleLastOneSteps(si, ds, out lastOneStepScores, out lastOneStepTargets, out lastOneStepIsy);
            lastTwoSteps = GetPossibleLastTwoSteps(si, ds, lastOneSteps, out lastTwoStepScores, out lastTwoStepTargets, out lastTwoStepIsy);
        }

        /// <summary>
        /// Finds dipeptide steps forward from node index. A dipeptide is dropped when any of its
        /// residue pairs contains a residue that is itself a one-step from this node.
        /// Array.BinarySearch relies on possibleOneSteps being ascending, which holds for internal
        /// one-steps because they are appended in residue-index order.
        /// </summary>
        private static int[] GetPossibleTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, int index, out double[] linkScores, out int[] targets)
        {
            var possibleSteps = new List<int>();
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            for(int i = 0; i < ds.dimass.Length; i++)
            {
                var diinds = ds.diind[i];
                bool okay = true;
                foreach(var diind in diinds)
                {
                    if(Array.BinarySearch(possibleOneSteps, diind[0]) >= 0) { okay = false; break; }
                    if(Array.BinarySearch(possibleOneSteps, diind[1]) >= 0) { okay = false; break; }
                }
                if(!okay) continue;
                // Uses the mean of the dipeptide's mass set, and targets above peptideMass - 50
                // are skipped.
                var targetMass = si.fragmentMasses[index] + ds.dimass[i].Mean();
                if(targetMass > si.peptideMass - 50) continue;
                var target = si.fragmentMasses.ClosestIndex(targetMass);
                if(!si.MassMatch(si.fragmentMasses[target], targetMass, index, target)) continue;
                // The link score is the mean of the two node intensity scores plus the two-step
                // bonus. With intensity scores 2 and 4, it is 3 + twoStepScore.
                var score = 0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.twoStepScore;
                possibleSteps.Add(i);
                possibleTargets.Add(target);
                subSteps.Add(score);
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            return possibleSteps.ToArray();
        }

        /// <summary>
        /// Finds two-residue steps that end a path at a full-length ion. The target mass is either
        /// the complete N-side ion mass (peptide mass minus water plus a proton) or the complete
        /// C-side ion mass (peptide mass plus a proton), minus the dipeptide mass. Without a
        /// precursor mass, all output arrays come back empty.
        /// </summary>
        private static int[] GetPossibleLastTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, out double[] linkScores, out int[] targets, out bool[] isY)
        {
            // cmod is the mass of one water molecule: one oxygen plus two hydrogens.
            double cmod = Molecule.massO + 2 * Molecule.massH;
            double massN = si.peptideMass - cmod + Molecule.massProton;
            double massC = si.peptideMass + Molecule.massProton;

            var possibleSteps = new List<int>();
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            var yIons = new List<bool>();
            if(si.hasPrecursorMass)
            {
                for(int i = 0; i < ds.dimass.Length; i++)
                {
                    var diinds = ds.diind[i];
                    bool okay = true;
                    foreach(var diind in diinds)
                    {
                        if(Array.BinarySearch(possibleOneSteps, diind[0]) >= 0) { okay = false; break; }
                        if(Array.BinarySearch(possibleOneSteps, diind[1]) >= 0) { okay = false; break; }
                    }
                    if(!okay) continue;
                    var targetMassN = massN - ds.dimass[i].Mean();
                    var targetN = si.fragmentMasses.ClosestIndex(targetMassN);
                    // A negative N-side index also skips the C-side check for this dipeptide,
                    // because the continue ends the iteration.
                    if(targetN < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[targetN], targetMassN, targetN, targetN))
                    {
                        possibleSteps.Add(i);
                        possibleTargets.Add(targetN);
                        // Terminal links score only half the target node's intensity, plus the
                        // terminal and two-step bonuses. A dipeptide can be recorded twice, once
                        // per ion series, with isY telling the two records apart.
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[targetN] + ds.twoStepScore);
                        yIons.Add(false);
                    }
                    var targetMassC = massC - ds.dimass[i].Mean();
                    var targetC = si.fragmentMasses.ClosestIndex(targetMassC);
                    if(targetC < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[targetC], targetMassC, targetC, targetC)) {
                        possibleSteps.Add(i);
                        possibleTargets.Add(targetC);
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[targetC] + ds.twoStepScore);
                        yIons.Add(true);
                    }
                }
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            isY = yIons.ToArray();
            return possibleSteps.ToArray();
        }

        /// <summary>
        /// Mirrors GetPossibleLastTwoSteps at the start of the path: the targets are a proton (N
        /// side), or water plus a proton (C side), plus the dipeptide mass.
        /// </summary>
        private static int[] GetPossibleFirstTwoSteps(SpecInfo si, DenovoScore ds, int[] possibleOneSteps, out double[] linkScores, out int[] targets, out bool[] isY)
        {
            double cmod = Molecule.massO + 2 * Molecule.massH;
            double massN = Molecule.massProton;
            double massC = cmod + Molecule.massProton;

            var possibleSteps = new List<int>();
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            var yIons = new List<bool>();
            if(si.hasPrecursorMass)
            {
                for(int i = 0; i < ds.dimass.Length; i++)
                {
                    var diinds = ds.diind[i];
                    bool okay = true;
                    foreach(var diind in diinds)
                    {
                        if(Array.BinarySearch(possibleOneSteps, diind[0]) >= 0) { okay = false; break; }
                        if(Array.BinarySearch(possibleOneSteps, diind[1]) >= 0) { okay = false; break; }
                    }
                    if(!okay) continue;
                    var targetMassN = massN + ds.dimass[i].Mean();
                    var targetN = si.fragmentMasses.ClosestIndex(targetMassN);
                    if(targetN < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[targetN], targetMassN, targetN, targetN))
                    {
                        possibleSteps.Add(i);
                        possibleTargets.Add(targetN);
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[targetN] + ds.twoStepScore);
                        yIons.Add(false);
                    }
                    var targetMassC = massC + ds.dimass[i].Mean();
                    var targetC = si.fragmentMasses.ClosestIndex(targetMassC);
                    if(targetC < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[targetC], targetMassC, targetC, targetC))
                    {
                        possibleSteps.Add(i);
                        possibleTargets.Add(targetC);
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[targetC] + ds.twoStepScore);
                        yIons.Add(true);
                    }
                }
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            isY = yIons.ToArray();
            return possibleSteps.ToArray();
        }


        /// <summary>
        /// Finds one-residue steps backward from node index to a lighter fragment. Targets below 50
        /// Da are skipped, and links are scored like forward steps.
        /// </summary>
        private static int[] GetPossibleBackOneSteps(SpecInfo si, DenovoScore ds, int index, out double[] linkScores, out int[] targets)
        {
            var possibleSteps = new List<int>();
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            for(int i = 0; i < ds.aamass.Length; i++)
            {
                var targetMass = si.fragmentMasses[index] - ds.aamass[i].Mean();
                if(targetMass < 50) continue;
                var target = si.fragmentMasses.ClosestIndex(targetMass);
                if(target < 0) continue;
                if(!si.MassMatch(si.fragmentMasses[target], targetMass, index, target)) continue;
                possibleSteps.Add(i);
                possibleTargets.Add(target);
                subSteps.Add(0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.oneStepScore);
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            return possibleSteps.ToArray();
        }

        /// <summary>
        /// Finds forward one-residue steps from node index; only targets at or below peptideMass -
        /// 50 are considered. Residues are tried in index order, so the returned array is
        /// ascending, which GetPossibleTwoSteps needs for its binary search.
        /// </summary>
        private static int[] GetPossibleInternalOneSteps(SpecInfo si, DenovoScore ds, int index, out double[] linkScores, out int[] targets)
        {
            var possibleSteps = new List<int>();
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            for(int i = 0; i < ds.aamass.Length; i++)
            {
                // With intensity scores 1 and 3 at the two nodes, the link score becomes 2 +
                // oneStepScore.
                var targetMass = si.fragmentMasses[index] + ds.aamass[i].Mean();
                if(targetMass > si.peptideMass - 50) continue;
                var target = si.fragmentMasses.ClosestIndex(targetMass);
                if(target < 0) continue;
                if(!si.MassMatch(si.fragmentMasses[target], targetMass, index, target)) continue;
                possibleSteps.Add(i);
                possibleTargets.Add(target);
                subSteps.Add(0.5 * (si.intensityScores[index] + si.intensityScores[target]) + ds.oneStepScore);
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            return possibleSteps.ToArray();
        }

        /// <summary>
        /// Finds single-residue steps that end a path. The N-side series subtracts C-terminal
        /// residue masses from the full N-side ion mass, with isY false. The C-side series
        /// subtracts N-terminal residue masses from the full C-side ion mass, with isY true. Each
        /// series adds its own terminal step bonus.
        /// </summary>
        private static int[] GetPossibleLastOneSteps(SpecInfo si, DenovoScore ds, out double[] linkScores, out int[] targets, out bool[] isY)
        {
            var possibleSteps = new List<int>();
            double cmod = Molecule.massO + 2 * Molecule.massH;
            double massN = si.peptideMass - cmod + Molecule.massProton;
            double massC = si.peptideMass + Molecule.massProton;
            
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            var yIons = new List<bool>();
            if(si.hasPrecursorMass)
            {
                for(int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    var targetMass = massN - ds.aamassCterm[i].Mean();
                    var target = si.fragmentMasses.ClosestIndex(targetMass);
                    if(target < 0) continue;
                    if(!si.MassMatch(si.fragmentMasses[target], targetMass, target, target)) continue;
                    yIons.Add(false);
                    possibleSteps.Add(i);
                    possibleTargets.Add(target);
                    subSteps.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreCterm);
                }
                for(int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    var targetMass = massC - ds.aamassNterm[i].Mean();
                    var target = si.fragmentMasses.ClosestIndex(targetMass);
                    if(target < 0) continue;
                    if(!si.MassMatch(si.fragmentMasses[target], targetMass, target, target)) continue;
                    yIons.Add(true);
                    possibleSteps.Add(i);
                    possibleTargets.Add(target);
                    subSteps.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreNterm);
                }
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            isY = yIons.ToArray();
            return possibleSteps.ToArray();
        }

        /// <summary>
        /// Finds single-residue steps that start a path: either a proton plus an N-terminal residue
        /// mass (isY false), or water plus a proton plus a C-terminal residue mass (isY true).
        /// Without a precursor mass, no first steps are produced.
        /// </summary>
        private static int[] GetPossibleFirstOneSteps(SpecInfo si, DenovoScore ds, out double[] linkScores, out int[] targets, out bool[] isY)
        {
            var possibleSteps = new List<int>();
            double cmod = Molecule.massO + 2 * Molecule.massH;
            double massN = Molecule.massProton;
            double massC = cmod + Molecule.massProton;
            
            var possibleTargets = new List<int>();
            var subSteps = new List<double>();
            var yIons = new List<bool>();
            if(si.hasPrecursorMass)
            {
                // Only targets that pass MassMatch are recorded, so the four output lists always
                // stay the same length.
                for(int i = 0; i < ds.aamassNterm.Length; i++)
                {
                    var targetMass = massN + ds.aamassNterm[i].Mean();
                    var target = si.fragmentMasses.ClosestIndex(targetMass);
                    if(target < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[target], targetMass, target, target))
                    {
                        yIons.Add(false);
                        possibleSteps.Add(i);
                        possibleTargets.Add(target);
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreNterm);
                    }
                }
                for(int i = 0; i < ds.aamassCterm.Length; i++)
                {
                    var targetMass = massC + ds.aamassCterm[i].Mean();
                    var target = si.fragmentMasses.ClosestIndex(targetMass);
                    if(target < 0) continue;
                    if(si.MassMatch(si.fragmentMasses[target], targetMass, target, target))
                    {
                        yIons.Add(true);
                        possibleSteps.Add(i);
                        possibleTargets.Add(target);
                        subSteps.Add(ds.termScore + 0.5 * si.intensityScores[target] + ds.oneStepScoreCterm);
                    }
                }
            }
            linkScores = subSteps.ToArray();
            targets = possibleTargets.ToArray();
            isY = yIons.ToArray();
            return possibleSteps.ToArray();
        }
    }

    /// <summary>
    /// Holds the two residue indices of a resolved dipeptide step together with a complementary
    /// node index. All three values are set only through the constructor.
    /// </summary>
    class ResolvedTwoStep
    {
        internal int aaind1, aaind2;
        private int complementaryNodeIndex;

        internal ResolvedTwoStep(int aaind1, int aaind2, int complementaryNodeIndex)
        {
            this.aaind1 = aaind1;
            this.aaind2 = aaind2;
            this.complementaryNodeIndex = complementaryNodeIndex;
        }
    }
}
