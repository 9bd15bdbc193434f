/*
 * Groups the multiplets of one charge from several runs into shared mass lists and then gives each
 * list its best peptide identification. The per-charge Match seeds a set from the first run and
 * matches each later run's multiplets against it by mass and calibrated retention time. It writes
 * the result to tmpMassLists plus the charge. The four-argument Match starts BetweenRunsMatch,
 * joins the per-charge files into tmpMassLists and records every record's offset in
 * matchesFilePos. It then runs IdentifyMatches per chunk of offsets, reads back the per-run match
 * files that FindBestSearchEngineHits1 writes, and splits the lists into identified and
 * unidentified files, keeping the lowest-Pep hit for each identified list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;
using Utils.Num;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Data.RunTypes;
using MaxQuantPLibS.Work;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Util;
using Thread = System.Threading.Thread;
using System.Linq;


namespace MaxQuantPLibS.Matching
{
    public static class BetweenRunsMatching
    {
        /// <summary>
        /// Builds the mass lists for charge ch and stores them as an Int32 count followed by the
        /// lists. The FDR window is 8 unless the matching window is wider: a window of 0.7 gives 8,
        /// and a window of 10 gives 10 for both.
        /// </summary>
        public static void Match(string combinedFolder, string mqparFile, int ch)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var timeWindow = mqpar.matchingTimeWindow;
            var timeWindowFdr = 8.0;
            if (timeWindowFdr < timeWindow) timeWindowFdr = timeWindow;
            var massLists = GetMassLists(timeWindow, timeWindowFdr, ch, mqpar);
            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
            var writer = FileUtils.GetBinaryWriter(tmpFileName);
            // The count goes first because the four-argument Match reads it with ReadInt32 to know
            // how many lists to read from this file.
            writer.Write(massLists.Count);
            for (int i = 0; i < massLists.Count; i++)
            {
                massLists[i].Write(writer);
                // Each list is disposed right after it is written, so the set must not be used
                // after this loop.
                massLists[i].Dispose();
            }
            writer.Close();
        }

        /// <summary>
        /// Without fractions, all files are matched in one pass. With fractions, files are split
        /// into blocks of consecutive fraction values, each block is matched on its own and the
        /// sets are appended, so no list mixes files from different blocks.
        /// </summary>
        private static MassListSet GetMassLists(double matchingTimeWindow, double matchingTimeWindowFdr, int ch,
            MaxQuantParams mqpar)
        {
            var filePaths = mqpar.FilePaths;
            var hasFractions = mqpar.HasFractions;
            if (!hasFractions)
            {
                return GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, ArrayUtils.ConsecutiveInts(filePaths.Length), mqpar);
            }
            else
            {
                int filesNum = filePaths.Length;
                short[] fractions = new short[filesNum];
                for (int i = 0; i < filesNum; i++)
                {
                    fractions[i] = mqpar.Fractions[i];
                }
                var blocks = GetBlocks(fractions);
                // With a single block, every file is in it, so matching all file indices at once
                // gives the same grouping as using blocks[0].
                if (blocks.Length == 1)
                {
                    return GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, ArrayUtils.ConsecutiveInts(filePaths.Length), mqpar);
                }
                else
                {
                    var result = GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, blocks[0], mqpar);
                    for (int i = 1; i < blocks.Length; i++)
                    {
                        MassListSet temp = GetMassListsImpl(matchingTimeWindow, matchingTimeWindowFdr, ch, blocks[i], mqpar);
                        result.AddRange(temp);
                    }
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns, for each block, the indices of the files whose fraction maps to that block. For
        /// example, fractions [1,2,5,6,1] with unique values 1,2,5,6 map 1 and 2 to block 0 and 5
        /// and 6 to block 1, giving [[0,1,4],[2,3]].
        /// </summary>
        private static int[][] GetBlocks(IList<short> slices)
        {
            int nBlocks;
            var blockMap = GetSlice2Block(slices, out nBlocks);
            var blocks = ArrayUtils.FillArray(i=>new List<int>(), nBlocks);
            for (int i = 0; i < slices.Count; i++) blocks[blockMap[slices[i]]].Add(i);
            return ArrayUtils.FillArray(i=>blocks[i].ToArray(), nBlocks);
        }

        /// <summary>
        /// Walks the unique fraction values in the order UniqueValues returns them and starts a new
        /// block whenever a value is not the previous value plus one. Each value is mapped to the
        /// number of its block. Empty input gives nblocks 0 and an empty map.
        /// </summary>
        private static Dictionary<int, int> GetSlice2Block(IList<short> slices, out int nblocks)
        {
            var vals = ArrayUtils.UniqueValues(slices);
            // short.MinValue serves as the "no previous value" marker, so the first value always
            // joins the first block.
            short pre = short.MinValue;
            List<int[]> blocks = new List<int[]>();
            List<int> block = new List<int>();
            foreach (var slice in vals)
            {
                // pre+1 is evaluated as int, so a value of short.MaxValue does not wrap around.
                if (slice == pre+1 || pre==short.MinValue)
                {
                    block.Add(slice);
                }
                else
                {
                    blocks.Add(block.ToArray());
                    block = new List<int>() {slice};
                }
                pre = slice;
            }
            // Flushes the last open block; it is empty only when there were no values at all.
            if (block.Count > 0) blocks.Add(block.ToArray());
            var result = new Dictionary<int, int>();
            for (int i = 0; i < blocks.Count; i++)
            {
                foreach (var slice in blocks[i]) result.Add(slice, i);
            }
            nblocks = blocks.Count;
            return result;
        }

        /// <summary>
        /// Core matching for one group of files. The first file seeds the set. Each later file's
        /// multiplets of charge ch either join an existing list within about 7.5 ppm and the time
        /// window, or start new lists. The set is re-sorted after every file so that the next file
        /// searches current masses.
        /// </summary>
        private static MassListSet GetMassListsImpl(double matchingTimeWindow, double matchingTimeWindowFdr, int ch, IList<int> fileInds,
            MaxQuantParams mqpar)
        {
            var filePaths = mqpar.FilePaths;
            short[] preFractions = null;
            bool hasFractions = mqpar.HasFractions;
            if (hasFractions)
            {
                preFractions = new short[fileInds.Count];
                for (int i = 0; i < fileInds.Count; i++)
                {
                    preFractions[i] = mqpar.Fractions[fileInds[i]];
                }
                // OrderPreFractions gives an index permutation. Applying it to both arrays keeps
                // fraction i paired with file i, and files are then processed in that order.
                int[] map = OrderPreFractions(preFractions);
                preFractions = ArrayUtils.SubArray(preFractions, map);
                fileInds = ArrayUtils.SubArray(fileInds, map);
                // When every fraction is short.MaxValue, fractions are ignored. Slices stay at
                // short.MaxValue and the MatchesSlice test below is skipped.
                if (AllMaxVal(preFractions))
                {
                    hasFractions = false;
                    preFractions = null;
                }
            }
            // Per-file match type: None skips the file completely, SequenceIdMatch keeps only
            // multiplets with a best sequence, and DigestMatch keeps only those without one. Any
            // other type keeps all of them.
            var matchTypes = new MatchType[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++)
            {
                matchTypes[i] = mqpar.GetGroupParamsForFile(fileInds[i]).GetMatchType();
            }
            var result = new MassListSet();
            // The run reader is chosen from the file's group parameters: timsDda opens a TimsRun,
            // and anything else opens a Run.
            var isTims = Equals(mqpar.GetGroupParamsForFile(fileInds[0]).lcmsRunType, LcmsRunTypes.timsDda);
            GenericRun run = isTims ? (GenericRun)new TimsRun(filePaths[fileInds[0]]) : new Run(filePaths[fileInds[0]]);
            var gp = run.GetPosLayerGeneric();
            var gpp = gp.GenericPeakListLayer;
            var multipletCount = gpp.MultipletCount;
            // short.MaxValue is the slice used when there are no fractions.
            short slice = short.MaxValue;
            if (preFractions != null) slice = preFractions[0];
            var matchType = matchTypes[0];
            if (matchType != MatchType.None)
            {
                for (int i = 0; i < multipletCount; i++)
                {
                    var multiplet = gpp.GetMultiplet(i);
                    if (gpp.GetMultipletCharge(i) != ch) continue;
                    var seq = gp.GetBestSequenceForMultiplet(i);
                    if (matchType == MatchType.SequenceIdMatch && seq == null) continue;
                    if (matchType == MatchType.DigestMatch && seq != null) continue;
                    // Hash 0 marks a multiplet without a sequence. The matching test and GetBest
                    // only compare hashes when the multiplet's hash is nonzero.
                    int hash = seq?.GetHashCode() ?? 0;
                    // A seeded list starts from a single multiplet, with the same slice given as
                    // both of its slice arguments.
                    result.Add(new MassList(multiplet.Mass, gpp.GetMultipletMassError(i), gpp.GetCalibratedRtFromRt(multiplet.RetentionTime), fileInds[0], i, hash, slice, slice, (byte)ch));
                }
            }
            // The first run's layer is released before any later run is opened. If the first
            // file's match type is None, the set stays empty here.
            gp.Dispose();
            double[] ms;
            // Sorting also yields ms, the mass array that CeilIndex and FloorIndex search below.
            // Indices into ms and into result must agree, so ms is refreshed after every re-sort.
            result = result.Sort(out ms);
            for (int fileInFile = 1; fileInFile < fileInds.Count; fileInFile++)
            {
                slice = short.MaxValue;
                if (preFractions != null) slice = preFractions[fileInFile];
                matchType = matchTypes[fileInFile];
                if (matchType == MatchType.None)
                {
                    continue;
                }
                isTims = Equals(mqpar.GetGroupParamsForFile(fileInds[fileInFile]).lcmsRunType, LcmsRunTypes.timsDda);
                GenericRun gp2 = isTims ? (GenericRun)new TimsRun(filePaths[fileInds[fileInFile]]) : new Run(filePaths[fileInds[fileInFile]]);
                gp = gp2.GetPosLayerGeneric();
                gpp = gp.GenericPeakListLayer;
                multipletCount = gpp.MultipletCount;
                MassListSet newAdditions = new MassListSet();
                // usedOld lets each existing list take at most one multiplet from the current
                // file. Its indices stay valid during the file because new lists go to
                // newAdditions and are only merged after the loop.
                bool[] usedOld = new bool[result.Count];
                List<int> removedOld = new List<int>();
                for (int multipletInFile = 0; multipletInFile < multipletCount; multipletInFile++)
                {
                    var multiplet = gpp.GetMultiplet(multipletInFile);
                    if (gpp.GetMultipletCharge(multipletInFile) != ch) continue;
                    var seq = gp.GetBestSequenceForMultiplet(multipletInFile);
                    if (matchType == MatchType.SequenceIdMatch && seq == null) continue;
                    if (matchType == MatchType.DigestMatch && seq != null) continue;
                    int seqHash = seq?.GetHashCode() ?? 0;
                    double mass = multiplet.Mass;
                    double massErr = gpp.GetMultipletMassError(multipletInFile);
                    double rt = multiplet.RetentionTime;
                    double calibTime = gpp.GetCalibratedRtFromRt(rt);
                    // The search window is ±7.5 ppm of the new mass. For example, mass 1000
                    // searches list masses from 999.9925 to 1000.0075. An index of -1 from either
                    // end means no candidate is examined.
                    int startInd = ArrayUtils.CeilIndex(ms, mass - 7.5 * mass * 1e-6);
                    int endInd = ArrayUtils.FloorIndex(ms, mass + 7.5 * mass * 1e-6);
                    List<int> candidatesDigest = new List<int>();
                    List<int> candidatesFdr = new List<int>();
                    if (startInd != -1 && endInd != -1)
                    {
                        for (int oldMassInd = startInd; oldMassInd <= endInd; oldMassInd++)
                        {
                            if (usedOld[oldMassInd]) continue;
                            var massList = result[oldMassInd];
                            // With fractions, a list only accepts a multiplet whose slice
                            // MatchesSlice allows.
                            if (hasFractions && !massList.MatchesSlice(slice)) continue;
                            // There are two tiers. Lists within matchingTimeWindow are true
                            // candidates. Lists outside it but within the wider FDR window are
                            // only FDR candidates, which are recorded with AddFdr and never
                            // receive the multiplet itself.
                            if (Math.Abs(calibTime-massList.AvCalibTime) <= matchingTimeWindow)
                            {
                                double deltaMass = mass - massList.AvMass;
                                // The squared mass difference over the summed squared mass errors
                                // must be at most 9, which means within three combined errors.
                                // With both errors at 0.001, the limit is sqrt(9*2e-6) ≈ 0.0042. A
                                // shared nonzero sequence hash accepts the candidate even when
                                // this test fails.
                                bool scoreOk = deltaMass * deltaMass / (massErr * massErr + massList.MassErr * massList.MassErr) <= 9;
                                double diffPPM = deltaMass/mass * 1000000;
                                if (diffPPM > 8) scoreOk = false;
                                if (scoreOk || (seqHash != 0 && seqHash == massList.sequenceHash))
                                {
                                    candidatesDigest.Add(oldMassInd);
                                }
                            }
                            else if (Math.Abs(calibTime - massList.AvCalibTime) <= matchingTimeWindowFdr)
                            {
                                double deltaMass = mass - massList.AvMass;
                                bool scoreOk = deltaMass * deltaMass / (massErr * massErr + massList.MassErr * massList.MassErr) <= 9;
                                double diffPPM = deltaMass / mass * 1000000;
                                if (diffPPM > 8) scoreOk = false;
                                if (scoreOk || (seqHash != 0 && seqHash == massList.sequenceHash))
                                {
                                    candidatesFdr.Add(oldMassInd);
                                }
                            }
                        }
                    }
                    // With no true candidate, the multiplet always starts a new list. If an FDR
                    // candidate exists, it is also noted on the best one. That FDR list is not
                    // marked as used, so it can still take a real match later in this file.
                    if (candidatesDigest.Count == 0)
                    {
                        newAdditions.Add(new MassList(mass, massErr, calibTime, fileInds[fileInFile], multipletInFile, seqHash,
                            slice, slice, (byte)ch));
                        if (candidatesFdr.Count > 0)
                        {
                            int bestCand = GetBest(candidatesFdr, result, calibTime, seqHash);
                            result[bestCand].AddFdr(mass, massErr, calibTime, fileInds[fileInFile], multipletInFile, seqHash, slice,
                                hasFractions);
                        }
                    }
                    else
                    {
                        // The chosen list is marked as used even when Add refuses the multiplet.
                        // In that case the multiplet starts its own list instead.
                        int best = GetBest(candidatesDigest, result, calibTime, seqHash);
                        bool added = result[best].Add(mass, massErr, calibTime, fileInds[fileInFile], multipletInFile, seqHash, slice,
                            hasFractions);
                        usedOld[best] = true;
                        if (!added)
                        {
                            newAdditions.Add(new MassList(mass, massErr, calibTime, fileInds[fileInFile],
                                multipletInFile, seqHash, slice, slice, (byte)ch));
                        }
                    }
                }
                // New lists are merged only after the whole file is scanned, and the re-sort then
                // refreshes ms for the next file.
                result.Remove(removedOld.ToArray());
                result.AddRange(newAdditions);
                newAdditions.Dispose();
                result = result.Sort(out ms);
                gp.Dispose();
            }
            result = result.RemoveSingletons();
            return result;
        }

        /// <summary>
        /// Picks one candidate list index. A single candidate wins outright, and a multiplet
        /// without a sequence takes the list nearest in calibrated time. Otherwise lists with the
        /// same hash come first, then lists with hash 0, and then all candidates, each narrowed by
        /// time. For example, with candidates of hash 5 at Δt 0.1, hash 7 at Δt 0.05 and hash 0 at
        /// Δt 0.2, hash 5 picks the first, and hash 9 picks the hash-0 list.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSet massLists,double t, int pepSeqHash)
        {
            if (candidates.Count == 1) return candidates[0];
            if (pepSeqHash == 0) return GetBest(candidates, massLists, t);
            var sameSeq = GetSameSeqCandidates(candidates, massLists, pepSeqHash);
            if (sameSeq.Length == 1) return sameSeq[0];
            if (sameSeq.Length > 1) return GetBest(sameSeq, massLists, t);
            sameSeq = GetSameSeqCandidates(candidates, massLists, 0);
            if (sameSeq.Length == 0)
            {
                return GetBest(candidates, massLists, t);
            }
            else
            {
                return GetBest(sameSeq, massLists, t);
            }
        } 

        /// <summary>
        /// Returns the candidates whose list carries exactly pepSeqHash, in input order. Passing 0
        /// selects lists without a sequence.
        /// </summary>
        private static int[] GetSameSeqCandidates(IEnumerable<int> candidates, MassListSet massLists, int pepSeqHash)
        {
            var result = new List<int>();
            foreach (var candidate in candidates)
            {
                var masslist = massLists[candidate];
                if (masslist.sequenceHash == pepSeqHash) result.Add(candidate);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the candidate whose average calibrated time is closest to t, using
        /// ArrayUtils.MinInd over the absolute differences.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSet massLists, double t)
        {
            var dists = new double[candidates.Count];
            for (int i = 0; i < dists.Length; i++)
            {
                var massList = massLists[candidates[i]];
                double dist = Math.Abs(t - massList.AvCalibTime);
                dists[i] = dist;
            }
            int minInd = ArrayUtils.MinInd(dists);
            return candidates[minInd];
        }

        /// <summary>
        /// Decodes a stored byte code 0–3 into a MatchType. Any other value throws.
        /// </summary>
        internal static MatchType ToMatchType(byte matchType)
        {
            switch (matchType)
            {
                case 0: return MatchType.None;
                case 1: return MatchType.SequenceIdMatch;
                case 2: return MatchType.DigestMatch;
                case 3: return MatchType.UnspecificMatch;
                default: throw new Exception("Never get here.");
            }
        }

        private static int[] OrderPreFractions(IList<short> preFractions)
        {
            return ArrayUtils.Order(preFractions);
        }

        /// <summary>
        /// Also returns true for an empty sequence.
        /// </summary>
        private static bool AllMaxVal(IEnumerable<short> preFractions)
        {
            foreach (var preFraction in preFractions)
            {
                if (preFraction != short.MaxValue) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the record offsets from matchesFilePos, cuts them into chunks and starts one
        /// IdentifyMatches per chunk, passing the chunk index i. The chunking must match
        /// GetSplitFilePos used by the readers.
        /// </summary>
        private static void FindBestSearchEngineHits(BasicParams mqpar, int nthreads, string combinedFolder, string mqparFile,
            string infoFolder)
        {
            string tmpFileName = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            var reader = FileUtils.GetBinaryReader(tmpFileName);
            var filePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
            var splitPos = GetSplitFilePos(filePos);
            var splitNum = splitPos.Length;
            for (int i = 0; i < splitNum; i++)
            {
                var identify = new IdentifyMatches(nthreads, combinedFolder, mqparFile, mqpar.FilePaths.Length, i, infoFolder, mqpar.CalculationType, mqpar.UseDotNetCore);
                identify.Start();
            }
        }

        /// <summary>
        /// Cuts the offsets into chunks with the limit 2000000. Writers and readers of the per-run
        /// match files both call this on the same offsets, so chunk numbers and positions within a
        /// chunk line up.
        /// </summary>
        internal static long[][] GetSplitFilePos(long[] filePos)
        {
            return NumUtil.Cut(filePos, 2000000);
        }

        /// <summary>
        /// For one run and one chunk, reads each mass list at its stored offset. When this run
        /// contributes a multiplet to the list, the method builds a MassListPeptideInfo from the
        /// run's best hit and its MS/MS spectrum. It writes (index within chunk, info) pairs to
        /// BasePath + match + isplit, which GetMap reads back.
        /// </summary>
        public static void FindBestSearchEngineHits1(string mqparFile, string combinedFolder, int fileInd, int isplit)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var param = mqpar.GetGroupParamsForFile(fileInd);
            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            string filePosFileName = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            var reader1 = FileUtils.GetBinaryReader(filePosFileName);
            var allFilePos = FileUtils.ReadInt64Array(reader1);
            reader1.Close();
            var splitted = GetSplitFilePos(allFilePos);
            var filePos = splitted[isplit];
            var run = new Run(mqpar.FilePaths[fileInd]);
            var runPos = run.GetPosLayer();
            var enzs = Tables.ToEnzymes(param.enzymes);
            var mode = param.enzymeMode;
            var prealData = runPos.MsmsData;
            var itPred = AndromedaAnalysis.IntensityPredictionModel(mqpar.intensityPredictionsFile, false);
            var ipm = itPred.Item1;
            var ce = itPred.Item2;
            var reader = FileUtils.GetBinaryReader(tmpFileName);
            string tmpMatchFileName = runPos.BasePath + Suffix.match + isplit;
            var writer = FileUtils.GetBinaryWriter(tmpMatchFileName);
            // A placeholder count is written first. It is overwritten with the real count by
            // seeking to the start after the loop.
            writer.Write(0);
            int written = 0;

            var dtDict = new ConcurrentDictionary<string, ICachedAndromedaScore>();
            for (int i = 0; i < filePos.Length; i++)
            {
                // Records have variable length, so each one is reached by seeking to its offset.
                reader.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                var massList = new MassList(reader);
                int indexInMassList = massList.GetIndexFromFileIndex(fileInd);
                // A negative index means this run has no member in the list.
                if (indexInMassList < 0) continue;
                int multipletIndex = massList.GetMultipletIndex(indexInMassList);
                var multiplet = runPos.PeakListLayer.GetMultiplet(multipletIndex);
                float total = (float)ArrayUtils.Sum(multiplet.Intensities);

                object fixedModsOfHit;
                int scanNum;
                var best = runPos.GetBestHitForMultiplet(multipletIndex, out fixedModsOfHit, out scanNum);
                // The hit's fixed modifications become an array of modification indices, or an
                // empty array when there are none.
                ushort[] topHitIndex = fixedModsOfHit == null ? new ushort[0] : Neucode.NeucodeQuant.GetFixedModifications(fixedModsOfHit).Select(m => m.Index).ToArray();
                MassListPeptideInfo massListPeptideInfo = null;
                if (best != null)
                {
                    var spectrum = prealData.GetSpectrumFromScanNumber(scanNum);
                    var fragType = spectrum.fragType;
                    var massAnalyzer = spectrum.massAnalyzer;

                    var masses = spectrum.masses;
                    var intensities = spectrum.intensities;
                    var specSett = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    var fragType_ =
                        FragmentationType.FromName(fragType);
                    var rt = multiplet.RetentionTime;
                    var capTime = runPos.PeakListLayer.GetCalibratedRtFromRt(rt);

                    // One score cache is kept per mass analyzer name, created on first use and
                    // reused for later lists in this call.
                    if (!dtDict.TryGetValue(massAnalyzer, out var dt))
                    {
                        dt = new CachedAndromedaScoreDynamic(specSett.TopxInterval, 500);
                        dtDict[massAnalyzer] = dt;
                    }
                    massListPeptideInfo = new MassListPeptideInfo(best, total, specSett.MatchTolerance, specSett.MatchToleranceInPpm, specSett.Topx, dt, param.fixedModifications, masses, intensities, null,
                        null, null, null, fragType_, specSett.HigherCharges, false, null,
                        specSett.IncludeWater,
                        specSett.IncludeAmmonia,
                        specSett.DependentLosses, enzs,
                        mode,
                        mqpar.independentEnzymes, topHitIndex, massList.Charge, massList.AvMass, (ushort)fileInd,
                        capTime, mqpar.epsilonMutationScore, mqpar.connected, mqpar.connectedScore0, mqpar.connectedScore1, mqpar.connectedScore2, mqpar.etdIncludeB, ipm, ce);
                }
                // Only lists whose multiplet has a best hit produce an entry, so the final count
                // can be smaller than the chunk length.
                if (massListPeptideInfo != null)
                {
                    // i is the position within this chunk, not a global index. Match looks entries
                    // up by the same position.
                    writer.Write(i);
                    massListPeptideInfo.Write(writer);
                    written++;
                }
            }
            reader.Close();
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            writer.Write(written);
            writer.Close();
            runPos.Dispose();
        }

        /// <summary>
        /// For each label set, maps every amino acid that a label modification applies to onto that
        /// modification's mass shift. It returns null when there are fewer than two label sets.
        /// Dictionary.Add throws if two modifications in one set share an amino acid.
        /// </summary>
        private static Dictionary<char, double>[] GetLmodShifts(GroupParams param)
        {
            var labels = param.GetLabels();
            var modSpecificities = labels == null ? new Modification[0][] : new Modification[labels.Length][];
            for (int i = 0; i < modSpecificities.Length; i++)
            {
                modSpecificities[i] = new Modification[labels[i].Length];
                for (int j = 0; j < modSpecificities[i].Length; j++)
                {
                    modSpecificities[i][j] = Tables.Modifications[labels[i][j]];
                }
            }

            Dictionary<char, double>[] lmodShifts = null;
            if (modSpecificities.Length > 1) //if length == 1 assume a single standard modifications in parameter
            {
                lmodShifts = new Dictionary<char, double>[modSpecificities.Length];
                for (int i = 0; i < lmodShifts.Length; i++)
                {
                    lmodShifts[i] = new Dictionary<char, double>();
                    foreach (var mod in modSpecificities[i])
                    {
                        for (int j = 0; j < mod.AaCount; j++)
                        {
                            lmodShifts[i].Add(mod.GetAaAt(j), mod.DeltaMass);
                        }
                    }
                }
            }
            return lmodShifts;
        }

        /// <summary>
        /// Runs the whole between-runs stage. It starts per-charge matching, joins the per-charge
        /// lists into tmpMassLists with their offsets, runs the identification jobs per chunk, and
        /// then rewrites tmpMassLists with the identified lists only. Unidentified lists go to
        /// tmpMassLists_unidentified, with offsets in matchesFilePosU.
        /// </summary>
        public static void Match(string mqparFile, string combinedFolder, string infoFolder, int nThreads)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var comp = new CombinedData(combinedFolder);
            var total = comp.TotalMaxCharge;
            // The per-charge files read below are opened after Start returns, so each tmpMassLists
            // plus charge file must exist for charges 1 through TotalMaxCharge by then.
            var betweenRunsMatch = new BetweenRunsMatch(nThreads, infoFolder, combinedFolder, total, mqparFile, mqpar.CalculationType, mqpar.useDotNetCore);
            betweenRunsMatch.Start();
            var filePoss = new List<long>();
            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            var writer = FileUtils.GetBinaryWriter(tmpFileName);
            // Charges are joined in ascending order. Each record's offset in the joined file is
            // stored, and each per-charge file is deleted once read.
            for (int ch = 1; ch <= total; ch++)
            {
                string tmpMassListFilename = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
                var reader = FileUtils.GetBinaryReader(tmpMassListFilename);
                int num = reader.ReadInt32();
                for (int ind = 0; ind < num; ind++)
                {
                    var massList = new MassList(reader);
                    filePoss.Add(writer.BaseStream.Position);
                    massList.Write(writer);
                }
                reader.Close();
                File.Delete(tmpMassListFilename);
            }
            writer.Close();

            string matchFileNameCompressed = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            // The offsets must be on disk before FindBestSearchEngineHits, since both it and
            // FindBestSearchEngineHits1 read them from this file.
            var writer4 = FileUtils.GetBinaryWriter(matchFileNameCompressed);
            FileUtils.Write(filePoss.ToArray(), writer4);
            writer4.Close();

            FindBestSearchEngineHits(mqpar, nThreads, combinedFolder, mqparFile, infoFolder);
            // The same chunking as the identification jobs, so chunk isplit and position i address
            // the entries those jobs wrote.
            var splitPos = GetSplitFilePos(filePoss.ToArray());
            var splitNum = splitPos.Length;

            var reader1 = FileUtils.GetBinaryReader(tmpFileName);
            var nextWriteFilepos = new List<long>();
            var nextUnidentifiedWriteFilepos = new List<long>();
            var writer0 = FileUtils.GetBinaryWriter(tmpFileName + "_");
            var writer3 = FileUtils.GetBinaryWriter(tmpFileName + "_unidentified");
            for (int isplit = 0; isplit < splitNum; isplit++)
            {
                // Loads every run's match file for this chunk, with one dictionary per run keyed
                // by position within the chunk.
                var maps = GetMap(isplit, mqpar);
                var filePos = splitPos[isplit];
                for (int i = 0; i < filePos.Length; i++)
                {
                    var dict = GetIdentificationsForMassList(i, maps);
                    // Yields null when no run identified the list, which sends the list to the
                    // unidentified file.
                    var pepInfo = GetBest(dict); 
                    reader1.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                    var massList = new MassList(reader1);
                    if (pepInfo != null)
                    {
                        massList.PeptideInfo = pepInfo;
                        // The new offsets are positions in the output file, because records gain
                        // PeptideInfo and shift in size.
                        nextWriteFilepos.Add(writer0.BaseStream.Position);
                        massList.Write(writer0);
                    }
                    else
                    {
                        nextUnidentifiedWriteFilepos.Add(writer3.BaseStream.Position);
                        massList.Write(writer3);
                    }
                }
            }
            reader1.Close();
            writer0.Close();
            writer3.Close();
            // The old joined file is deleted in a retry loop that ignores exceptions and waits 500
            // ms between tries. The identified file is renamed into its place only after that.
            Thread.Sleep(500);
            while (File.Exists(tmpFileName))
            {
                try
                {
                    File.Delete(tmpFileName);
                }
                catch (Exception)
                {
                    // ignored
                }
                Thread.Sleep(500);
            }
            File.Move(tmpFileName + "_", tmpFileName);
            // The position file is overwritten to list only identified groups; unidentified groups
            // get their own file, matchesFilePosU.
            var writer2 = FileUtils.GetBinaryWriter(matchFileNameCompressed);
            FileUtils.Write(nextWriteFilepos, writer2);
            writer2.Close();

            // Offsets for the unidentified lists in tmpMassLists_unidentified.
            var writer5 = FileUtils.GetBinaryWriter(Path.Combine(combinedFolder, "matchesFilePosU"));
            FileUtils.Write(nextUnidentifiedWriteFilepos, writer5);
            writer5.Close();
        }

        /// <summary>
        /// Returns the entry with the smallest Pep, or null for an empty dictionary. The strict
        /// comparison keeps the first entry met when values tie.
        /// </summary>
        private static MassListPeptideInfo GetBest(Dictionary<int, MassListPeptideInfo> peps)
        {
            MassListPeptideInfo min = null;
            foreach (var pep in peps.Values)
            {
                if (min == null || min.Pep > pep.Pep) min = pep;
            }
            return min;
        }

        /// <summary>
        /// Collects, keyed by run index, the entry each run has for position i. Runs without one
        /// are left out.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetIdentificationsForMassList(int i, IList<Dictionary<int, MassListPeptideInfo>> map)
        {
            var result = new Dictionary<int, MassListPeptideInfo>();
            for (int ifile = 0; ifile < map.Count; ifile++)
            {
                if (map[ifile].ContainsKey(i)) result.Add(ifile, map[ifile][i]);
            }
            return result;
        }

        private static Dictionary<int, MassListPeptideInfo>[] GetMap(int isplit, BasicParams mqpar)
        {
            var result = new Dictionary<int, MassListPeptideInfo>[mqpar.FilePaths.Length];
            for (int ifile = 0; ifile < result.Length; ifile++)
            {
                result[ifile] = GetMap(isplit, ifile, mqpar);
            }
            return result;
        }

        /// <summary>
        /// Reads one run's match file for chunk isplit: a count, then that many pairs of Int32
        /// position and MassListPeptideInfo, as written by FindBestSearchEngineHits1.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetMap(int isplit, int ifile, BasicParams mqpar)
        {
            var runPos = new Run(mqpar.FilePaths[ifile]).GetPosLayer();
            string tmpMatchFilename = runPos.BasePath + Suffix.match + isplit;
            var reader = FileUtils.GetBinaryReader(tmpMatchFilename);
            int num = reader.ReadInt32();
            var result = new Dictionary<int, MassListPeptideInfo>();
            for (int i = 0; i < num; i++)
            {
                int index = reader.ReadInt32();
                var pepInfo = new MassListPeptideInfo(reader);
                result.Add(index, pepInfo);
            }
            reader.Close();
            return result;
        }
    }
}
