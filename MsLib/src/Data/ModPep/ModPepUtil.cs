/*
 * Builds and then collapses the temporary on-disk files of modified peptides.
 * ApplyVariableModificationsImpl expands one slice of the database peptides with variable
 * modifications and drops variants above the maximum mass. It then writes an index file
 * "tmpPeptideFiles"+index that lists its output files under integer keys. ReduceTmpFilesBins later
 * reads all those index files and groups the paths by key in ascending order; each key's files are
 * joined pairwise until one remains, and the per-key results are concatenated into one final file
 * per size batch. Two record layouts are used: a compact one behind a header (index width, index
 * range, hash width, hash table) written by WriteBin and MergeFilesModPep, and a plain headerless
 * one produced by the concatenation rounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;
using System.IO;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;
using MsLib.Work;
using BaseLibS;

namespace MsLib.Data.ModPep {
    public static partial class ModPepUtil {


        /// <summary>
        /// Record count held in memory per buffer. GetNextModPep reads at most this many records
        /// from each input at a time, and Write1 flushes its output buffer once it holds more than
        /// this.
        /// </summary>
        private const int maxPep = 4000000;
        /// <summary>
        /// Largest list that MultipleFilesToSingleFileImpl concatenates in a single step; longer
        /// lists are first reduced in parallel groups by Reduce.
        /// </summary>
        private const int reductionFact = 10;

        /// <summary>
        /// Byte budget for one batch of keys in GetInds. The key that overflows the budget still
        /// joins the current batch, so a batch can exceed it by one key's size.
        /// </summary>
        private const long maxSize = 30000000000;

        /// <summary>
        /// fact * nCores must match the number of index files written by
        /// ApplyVariableModificationsImpl, because every "tmpPeptideFiles"+i below that count is
        /// opened and then deleted. Returns one concatenated file path per size batch, with batches
        /// in ascending key order.
        /// </summary>
        public static string[] ReduceTmpFilesBins(int nCores, int fact, string infoFolder, bool externalCalculations, string folder) {

            // tempFileNames[k] holds every file listed under the k-th smallest key, gathered
            // across all index files.
            string[][] tempFileNames = ReadTmpFileNamesBins(fact * nCores, folder);
            string[][][] splits = SplitTmpFiles(tempFileNames);
            string[] names = new string[splits.Length];
            for (int i = 0; i < names.Length; i++) {
                names[i] = ReduceTmpFiles(splits[i], nCores, infoFolder, externalCalculations, folder);

            }
            return names;
        }

        /// <summary>
        /// Cuts the key-ordered list of file groups into consecutive batches by total byte size, so
        /// key order is kept both within and across batches.
        /// </summary>
        private static string[][][] SplitTmpFiles(IList<string[]> tempFileNames) {
            long[] sizes = GetSizes(tempFileNames);
            int[][] inds = GetInds(sizes);
            string[][][] ret = new string[inds.Length][][];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = ArrayUtils.SubArray(tempFileNames, inds[i]);
            }
            return ret;
        }

        /// <summary>
        /// Greedy walk over the sizes. With maxSize 30e9 and sizes 20e9, 15e9 and 5e9: key 0 opens
        /// a batch at 20e9; key 1 would bring it to 35e9, so it joins and closes that batch; key 2
        /// opens a new one. The result is [[0,1],[2]]. An empty sizes list gives no batches.
        /// </summary>
        private static int[][] GetInds(IList<long> sizes) {
            List<int[]> ind1 = new List<int[]>() { };
            List<int> tempInds = new List<int>();
            long tempSize = 0;
            for (int i = 0; i < sizes.Count; i++) {
                // The Count > 0 test keeps a batch from being closed before it holds any key.
                if (tempInds.Count > 0 && tempSize + sizes[i] > maxSize) {
                    tempInds.Add(i);
                    ind1.Add(tempInds.ToArray());
                    tempSize = 0;
                    tempInds.Clear();
                } else {
                    tempInds.Add(i);
                    tempSize += sizes[i];
                }
            }
            // Keeps the trailing batch that never reached the budget.
            if (tempInds.Count > 0)
                ind1.Add(tempInds.ToArray());
            return ind1.ToArray();
        }

        private static long[] GetSizes(IList<string[]> tempFileNames) {
            long[] ret = new long[tempFileNames.Count];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = GetSize(tempFileNames[i]);
            }
            return ret;
        }

        /// <summary>
        /// Total bytes of one key's files. FileInfo.Length throws if a listed file does not exist.
        /// </summary>
        private static long GetSize(IEnumerable<string> tempFileNames) {
            long ret = 0;
            foreach (string tempFileName in tempFileNames) {
                FileInfo info = new FileInfo(tempFileName);
                ret += info.Length;
            }
            return ret;
        }

        /// <summary>
        /// Collapses each key's files to a single file in parallel jobs. It then concatenates the
        /// per-key results, in key order, into remFiles[0] + "_final", which is the returned path.
        /// </summary>
        private static string ReduceTmpFiles(IList<string[]> tempFileNames, int nCores, string infoFolder, bool externalCalculations, string folder) {
            int[] nRuns = new int[tempFileNames.Count];
            for (int i = 0; i < tempFileNames.Count; i++) {
                nRuns[i] = tempFileNames[i].Length;
            }
            float medNRuns = ArrayUtils.Median(nRuns);

            // Concurrent job count from the median number of files per key. With nCores 4 and a
            // median of 16, round(2.0) gives 2. With a median of 64, round(0.5) gives 0, which
            // Math.Max raises to 1.
            int fact = Math.Max(1, (int)Math.Round(8 * nCores / medNRuns));
            string[] remFiles = new string[tempFileNames.Count];
            ThreadDistributor dist = new ThreadDistributor(
                fact,
                tempFileNames.Count,
                (int i) => {
                    // The key position i becomes the prefix, giving each parallel job its own
                    // prefix.
                    remFiles[i] = ReduceTmpFiles(nCores, infoFolder, externalCalculations, tempFileNames[i], folder, i + "");
                });



            // remFiles is read right after Start, so every entry must be filled by then.
            dist.Start();

            string destFile = remFiles[0] + "_final";
            // The per-key files are read with their compact header, because this is the first
            // concatenation round.
            MultipleFilesToSingleFile(remFiles, destFile, nCores);
            return destFile;
        }

        /// <summary>
        /// Each index file holds an entry count, then for each entry a key line, a count line and
        /// that many paths. A key that appears in several index files collects all its paths in one
        /// list. Each index file is deleted once read, and the groups are returned sorted by
        /// ascending key.
        /// </summary>
        private static string[][] ReadTmpFileNamesBins(int nFiles, string folder) {
            Dictionary<int, List<string>> dict = new Dictionary<int, List<string>>();
            for (int i = 0; i < nFiles; i++) {
                StreamReader reader = new StreamReader(folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + i);
                int nEntries = int.Parse(reader.ReadLine());
                for (int j = 0; j < nEntries; j++) {
                    int key = int.Parse(reader.ReadLine());
                    if (!dict.ContainsKey(key))
                        dict.Add(key, new List<string>());
                    int nEntries2 = int.Parse(reader.ReadLine());
                    for (int k = 0; k < nEntries2; k++) {
                        string fname = reader.ReadLine();
                        dict[key].Add(fname);
                    }
                }
                reader.Close();
                File.Delete(folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + i);
            }
            int[] keys = dict.Keys.ToArray();
            Array.Sort(keys);
            string[][] ret = new string[keys.Length][];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = dict[keys[i]].ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Repeats Reduce rounds until no files are left. Only the first round decodes the compact
        /// header format; later rounds copy the plain records written by Reduce2. With an empty
        /// list, no destination file is created.
        /// </summary>
        internal static void MultipleFilesToSingleFile(IList<string> files, string destFile, int nCores) {


            bool firstTime = true;
            while (files.Count > 0) {
                files = Reduce(files, destFile, nCores, firstTime);
                firstTime = false;
            }
        }

        /// <summary>
        /// A list of up to reductionFact files, for example 8, goes straight into destFile and ends
        /// the loop. A longer list is split into groups that are merged in parallel on half the
        /// cores, with at least one. Each group's output replaces its first file, and those first
        /// names form the next round's list in the same order.
        /// </summary>
        private static IList<string> Reduce(IList<string> files, string destFile, int nCores, bool firstTime) {
            if (files.Count <= reductionFact) {
                MultipleFilesToSingleFileImpl(files, destFile, firstTime);
                return new string[0];
            }

            string[][] subs = ArrayUtils.Split(files, reductionFact);
            ThreadDistributor dist = new ThreadDistributor(
                Math.Max(1, (nCores / 2)),
                subs.Length,
                (int i) => Reduce2(subs[i], i, firstTime));

            dist.Start();
            string[] ret = new string[subs.Length];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = subs[i][0];
            }
            return ret;
        }

        /// <summary>
        /// Writes into "temp"+ind in the first file's folder. The Impl deletes every input,
        /// including files[0], so the move can then take over that name. ind differs per group
        /// within a round, so parallel groups sharing a folder do not collide.
        /// </summary>
        private static void Reduce2(IList<string> files, int ind, bool firstTime) {
            string subFolder = Path.GetDirectoryName(files[0]);
            string destFile = Path.Combine(subFolder, "temp" + ind);
            MultipleFilesToSingleFileImpl(files, destFile, firstTime);
            File.Move(destFile, files[0]);
        }

        /// <summary>
        /// Appends every record of each input in list order and deletes each input once it has been
        /// copied. Output records go through the parameterless Write with no header, which is why
        /// later rounds read them with the parameterless Read.
        /// </summary>
        private static void MultipleFilesToSingleFileImpl(IEnumerable<string> fileAry, string destFile, bool firstTime) {
            using (var writer = FileUtils.GetBinaryWriter(destFile)) {
                
                    foreach (string file in fileAry) {
                        using (var reader = FileUtils.GetBinaryReader(file)) {
                            DatabaseModifiedPeptidePair tuple;
                            int bytesPerNumInd = -1;
                            long minInd = -1;
                            int bytesPerNumHash = -1;
                            int[] allHashVals = null;

                            // A first-round input begins with the compact header: index byte
                            // width, minimum index, maximum index (read and skipped), hash byte
                            // width and hash table. Its records are decoded with these values.
                            if (firstTime) {
                                bytesPerNumInd = reader.ReadInt32();
                                minInd = reader.ReadInt64();
                                reader.ReadInt64();
                                bytesPerNumHash = reader.ReadInt32();
                                allHashVals = FileUtils.ReadInt32Array(reader);
                            }
                            while ((tuple = firstTime ? DatabaseModifiedPeptidePair.Read(reader, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals) : DatabaseModifiedPeptidePair.Read(reader)) != null) {
                                tuple.Write(writer);
                            }
                        }
                        File.Delete(file);
                    }
                }
        }

        /// <summary>
        /// Joins one key's files pairwise until one is left and returns its path; at least one name
        /// is required. Each round pairs the smallest files with the largest among the selected
        /// ones, so sizes stay balanced.
        /// </summary>
        internal static string ReduceTmpFiles(int nCores, string infoFolder, bool externalCalculations, IList<string> tempFileNames1, string folderName1, string prefix) {

            List<string> tempFileNames = new List<string>(tempFileNames1);

            while (tempFileNames.Count > 1) {
                // Example with five files and nCores 4: all five are sorted by size, and the odd
                // count drops the largest. The pairs are then (1st, 4th) and (2nd, 3rd). Three
                // names remain, the next round joins two of them, and the round after joins the
                // last two.
                int[] inds = GetSmallestFiles(nCores, tempFileNames);

                int n = inds.Length / 2;
                string[] smallFiles = new string[n];
                string[] bigFiles = new string[n];
                for (int i = 0; i < n; i++) {
                    smallFiles[i] = tempFileNames[inds[i]];
                    bigFiles[i] = tempFileNames[(inds[(inds.Length - 1) - i])];
                }
                // Pair i is smallFiles[i] with bigFiles[i].
                JoinTmpModPeptideFiles workDispatch = new JoinTmpModPeptideFiles(infoFolder, folderName1, smallFiles, bigFiles, externalCalculations, prefix);

                workDispatch.Start();

                // Only the small-file names stay in the list, so each pair's result must end up
                // under the small file's name.
                foreach (var bigFile in bigFiles)
                    tempFileNames.Remove(bigFile);
            }

            return tempFileNames[0];
        }



        /// <summary>
        /// Returns file positions in ascending size order, cut to the 2*nCores smallest and then to
        /// an even count so they split into pairs. With nCores at least 1 and two or more files, at
        /// least one pair results.
        /// </summary>
        private static int[] GetSmallestFiles(int nCores, IList<string> tempFileNames1) {
            long[] sizes = GetFileSizes(tempFileNames1);
            int[] inds = sizes.Order();

            if (inds.Length > 2 * nCores)
                inds = inds.SubArray(2 * nCores);
            if (inds.Length % 2 == 1)
                inds = inds.SubArray(inds.Length - 1);
            return inds;
        }

        private static long[] GetFileSizes(IList<string> tempFileNames1) {
            long[] sizes = new long[tempFileNames1.Count];
            for (int i = 0; i < sizes.Length; i++) {
                FileInfo info = new FileInfo(tempFileNames1[i]);
                sizes[i] = info.Length;
            }
            return sizes;
        }




        /// <summary>
        /// Positions of non-null entries whose mass equals smallest exactly. The exact match holds
        /// when smallest comes from GetSmallest over the same list. A NaN smallest matches nothing.
        /// </summary>
        internal static IList<int> GetIndices(IList<DatabaseModifiedPeptidePair> peptides, double smallest) {
            List<int> indices = new List<int>();
            for (int i = 0; i < peptides.Count; i++) {
                if (peptides[i] == null)
                    continue;
                if (peptides[i].mass == smallest)
                    indices.Add(i);
            }
            return indices;
        }

        /// <summary>
        /// Minimum mass over the non-null entries, or NaN when there are none.
        /// </summary>
        internal static double GetSmallest(IEnumerable<DatabaseModifiedPeptidePair> peptides) {
            double ret = double.NaN;
            foreach (DatabaseModifiedPeptidePair pep in peptides.Where(p => p != null)) {
                if (double.IsNaN(ret))
                    ret = pep.mass;
                else if (ret > pep.mass)
                    ret = pep.mass;
            }
            return ret;
        }

        /// <summary>
        /// Two-way merge of two compact files. The output is in ascending mass order provided both
        /// inputs are, and on equal masses pep1 is written first. The result ends up under name1
        /// and name2 no longer exists. The temporary file is folderName/prefix+"tempi"+index, so
        /// concurrent calls need distinct prefix/index combinations.
        /// </summary>
        public static void MergeFilesModPep(string name1, string name2, string folderName, int index, string prefix) {
            // Starting at -1 with empty buffers makes the first GetNextModPep call fill its
            // buffer.
            int fileInd1 = -1, fileInd2 = -1;

            List<DatabaseModifiedPeptidePair> list1 = new List<DatabaseModifiedPeptidePair>();
            List<DatabaseModifiedPeptidePair> list2 = new List<DatabaseModifiedPeptidePair>();

            BinaryReader reader1 = FileUtils.GetBinaryReader(name1);

            int bytesPerNumInd1 = reader1.ReadInt32();
            long minInd1 = reader1.ReadInt64();
            long maxInd1 = reader1.ReadInt64();
            int bytesPerNumHash1 = reader1.ReadInt32();
            int[] allHashVals1 = FileUtils.ReadInt32Array(reader1);

            BinaryReader reader2 = FileUtils.GetBinaryReader(name2);

            int bytesPerNumInd2 = reader2.ReadInt32();
            long minInd2 = reader2.ReadInt64();
            long maxInd2 = reader2.ReadInt64();
            int bytesPerNumHash2 = reader2.ReadInt32();
            int[] allHashVals2 = FileUtils.ReadInt32Array(reader2);

            // Records are re-encoded, so the output header must span both inputs. For example,
            // index ranges 100..300 and 250..70000 give minInd 100, maxInd 70000, r 69900 and 3
            // bytes per index.
            long minInd = Math.Min(minInd1, minInd2);
            long maxInd = Math.Max(maxInd1, maxInd2);


            long r = maxInd - minInd;
            int bytesPerNumInd = Log256(r);

            // Union of both hash tables. maxHash is the largest position in that table; for
            // example, 300 distinct values give maxHash 299 and 2 bytes per hash.
            int[] allHashVals = ArrayUtils.UniqueValues(ArrayUtils.Concat(allHashVals1, allHashVals2));
            int maxHash = allHashVals.Length - 1;
            int bytesPerNumHash = Log256(maxHash);
            

            BinaryWriter writer = FileUtils.GetBinaryWriter(folderName+Path.DirectorySeparatorChar+prefix+ "tempi" + index);

            writer.Write(bytesPerNumInd);
            writer.Write(minInd);
            writer.Write(maxInd);
            writer.Write(bytesPerNumHash);
            FileUtils.Write(allHashVals, writer);

            List<DatabaseModifiedPeptidePair> toBeWritten = new List<DatabaseModifiedPeptidePair>();
            // Each input is decoded with its own header values, while writes use the combined
            // ones.
            DatabaseModifiedPeptidePair pep1 = GetNextModPep(reader1, list1, ref fileInd1, bytesPerNumInd1, minInd1, bytesPerNumHash1, allHashVals1), pep2 = GetNextModPep(reader2, list2, ref fileInd2, bytesPerNumInd2, minInd2, bytesPerNumHash2, allHashVals2);



            while (true) {
                if (pep1 == null && pep2 == null)
                    break;

                if (pep1 == null) {
                    Write1(pep2, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    pep2 = GetNextModPep(reader2, list2, ref fileInd2, bytesPerNumInd2, minInd2, bytesPerNumHash2, allHashVals2);
                } else if (pep2 == null) {
                    Write1(pep1, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    pep1 = GetNextModPep(reader1, list1, ref fileInd1, bytesPerNumInd1, minInd1, bytesPerNumHash1, allHashVals1);
                } else if (pep1.mass == pep2.mass) {
                    Write1(pep1, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    Write1(pep2, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    pep1 = GetNextModPep(reader1, list1, ref fileInd1, bytesPerNumInd1, minInd1, bytesPerNumHash1, allHashVals1);
                    pep2 = GetNextModPep(reader2, list2, ref fileInd2, bytesPerNumInd2, minInd2, bytesPerNumHash2, allHashVals2);
                } else if (pep1.mass < pep2.mass) {
                    Write1(pep1, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    pep1 = GetNextModPep(reader1, list1, ref fileInd1, bytesPerNumInd1, minInd1, bytesPerNumHash1, allHashVals1);
                } else {
                    Write1(pep2, writer, toBeWritten, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                    pep2 = GetNextModPep(reader2, list2, ref fileInd2, bytesPerNumInd2, minInd2, bytesPerNumHash2, allHashVals2);
                }
            }
            // Writes the records still buffered below the maxPep threshold.
            if (toBeWritten.Count > 0) {
                Write2(toBeWritten, writer, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                toBeWritten.Clear();
            }


            // All three streams are closed before the deletes and the move below touch their
            // files.
            writer.Close();
            reader1.Close();
            reader2.Close();


            File.Delete(name1);
            File.Delete(name2);



            // Retries the rename every 500 ms. After 100 failures, about 50 seconds, the last
            // exception is rethrown.
            bool success = false;
            int failCount = 0;
            while (!success) {
                try {
                    File.Move(folderName + Path.DirectorySeparatorChar + prefix + "tempi" + index, name1);
                    success = true;
                } catch (Exception) {
                    Thread.Sleep(500);
                    failCount++;
                    if (failCount >= 100)
                        throw;
                }
            }
        }

        /// <summary>
        /// Writes a compact file from parallel lists of equal length, keeping record order as
        /// given. The header covers exactly this data's index range and distinct hash values.
        /// </summary>
        internal static void WriteBin(string binFilename, IList<long> ind1, IList<double> m1, IList<int> hash1) {
            long minInd1, maxInd1;
            ind1.MinMax(out minInd1, out maxInd1);
            long r = maxInd1 - minInd1;
            // For example, indices 1000..1300 give r 300 and 2 bytes per index.
            int bytesPerNumInd1 = Log256(r);


            int[] allHashVals1 = ArrayUtils.UniqueValues(hash1);
            int maxHash = allHashVals1.Length - 1;
            int bytesPerNumHash = Log256(maxHash);

            BinaryWriter writer = FileUtils.GetBinaryWriter(binFilename);

            writer.Write(bytesPerNumInd1);
            writer.Write(minInd1);
            writer.Write(maxInd1);
            writer.Write(bytesPerNumHash);
            FileUtils.Write(allHashVals1, writer);

            for (int i = 0; i < ind1.Count; i++) {
                DatabaseModifiedPeptidePair pep = new DatabaseModifiedPeptidePair(ind1[i], m1[i], hash1[i]);
                pep.Write(writer, bytesPerNumInd1, minInd1, bytesPerNumHash, allHashVals1);
            }
            writer.Close();
        }

        /// <summary>
        /// Bytes needed for values 0..r: 1 for r below 256 (0 included), 2 below 65536, 3 below
        /// 16777216, and so on.
        /// </summary>
        private static int Log256(long r) {
            if (r == 0)
                return 1;
            long fact = 256;
            for (int i = 0; i < 8; i++) {
                if (r < fact)
                    return i + 1;
                fact *= 256;
            }
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Buffers pep and flushes once the buffer exceeds maxPep. The caller must write whatever
        /// remains with Write2 at the end.
        /// </summary>
        private static void Write1(DatabaseModifiedPeptidePair pep, BinaryWriter writer, List<DatabaseModifiedPeptidePair> toBeWritten, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals) {
            toBeWritten.Add(pep);
            if (toBeWritten.Count > maxPep) {
                Write2(toBeWritten, writer, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                toBeWritten.Clear();
            }
        }

        private static void Write2(IEnumerable<DatabaseModifiedPeptidePair> toBeWritten, BinaryWriter writer, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals) {
            foreach (DatabaseModifiedPeptidePair pep in toBeWritten) {
                pep.Write(writer, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
            }
        }

        /// <summary>
        /// Buffered reader over one input. index is the position in list of the record returned
        /// last; once it runs past the end, list is refilled with up to maxPep records. At end of
        /// file it returns null and sets index to -1. The caller starts with an empty list and
        /// index -1.
        /// </summary>
        private static DatabaseModifiedPeptidePair GetNextModPep(BinaryReader reader, List<DatabaseModifiedPeptidePair> list, ref int index, int bytesPerNumInd, long minInd, int bytesPerNumHash, int[] allHashVals) {
            ++index;
            if (index < list.Count) {
                return list[index];
            }
            list.Clear();

            DatabaseModifiedPeptidePair tuple;
            while (list.Count < maxPep && (tuple = DatabaseModifiedPeptidePair.Read(reader, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals)) != null)
                list.Add(tuple);
            if (list.Count > 0) {
                index = 0;
                return list[0];
            } else {
                index = -1;
                return null;
            }
        }

        /// <summary>
        /// Worker for the slice [fromInd, toInd) of the peptide set. index names its output files
        /// through the "tmpModPeptides"+index+"_" prefix. It also names the index file
        /// "tmpPeptideFiles"+index that ReadTmpFileNamesBins reads later.
        /// </summary>
        public static void ApplyVariableModificationsImpl(string folder, long fromInd, long toInd, int index, bool externalCalculations) {

            Thread.Sleep(500);
            Modification[] vMods;
            bool hasAddtlVarMods;
            Modification[][] addlVmods;
            int[][] additionalProteinIndices;
            Modification[] mMods, vvMods;
            Modification2[][] lMods1;
            bool hasDependentMods1;
            Modification2[][][] dependentMods1;
            int maxMods1;
            Dictionary<char, double> fixedMasses;
            Modification fixedNtermMod, fixedCtermMod;
            double maxPepMass1;
            // vvMods receives the variable modifications followed by the mighty ones; vMods and
            // mMods receive the two lists separately.
            ReadParametersModPepSet(folder, out vvMods, out hasAddtlVarMods, out addlVmods, out additionalProteinIndices, out vMods, out mMods, out lMods1, out hasDependentMods1, out dependentMods1, out maxMods1, out fixedMasses 
                , out fixedNtermMod, out fixedCtermMod, out maxPepMass1);
            PeptideSet peptideSet = GetPeptideSet(folder, externalCalculations);
            ModifiedPeptideSetCreator modifiedPeptideSet = new ModifiedPeptideSetCreator(folder,  "tmpModPeptides" + index + "_");

            // Peptides are read sequentially from this position, so the loop reads exactly toInd -
            // fromInd records.
            peptideSet.PositionAt(fromInd);

            for (long i = fromInd; i < toInd; i++) {
                DatabasePeptidePair dp = DatabasePeptidePair.Read(peptideSet.dataReader);

                // i, the peptide's position in the set, is passed along with the modifications.
                IList<DatabaseModifiedPeptidePair> pairs = dp.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices, vMods, mMods, lMods1, i, hasDependentMods1, dependentMods1, maxMods1, 
                    fixedMasses, fixedNtermMod, fixedCtermMod);
                // Variants heavier than maxPepMass are discarded.
                foreach (DatabaseModifiedPeptidePair pair in pairs.Where(m => m.mass <= maxPepMass1))
                    modifiedPeptideSet.Add(pair);
            }
            modifiedPeptideSet.Finish();

            WriteFileNames(folder, index, modifiedPeptideSet);

            Thread.Sleep(500);
        }

        /// <summary>
        /// Rebuilds the peptide set from the settings stored in "tmpParametersPep".
        /// </summary>
        private static PeptideSet GetPeptideSet(string folder, bool externalCalculations) {
            string searchFolder;
            string[] fastaFiles, fastaFilesPg;
            DecoyMode decoyMode;
            string specialAas;
            bool includeContaminants;
            string[] enzymes;
            BaseLibS.Mol.EnzymeMode enzymeMode;
            bool independentEnzymes;
            int maxMissedCleavages;
            string[] fixedMods;
            int minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores;
            string infoFolder;
            VariationMode variationMode;
            string variationParseRule;
            bool disableMd5;
            ReadParametersPeptideSet(folder, out searchFolder, out fastaFiles, out fastaFilesPg, out decoyMode, out specialAas, out includeContaminants, out enzymes, out enzymeMode, out independentEnzymes, out maxMissedCleavages, out fixedMods, out minPepLenNoEnzyme, out maxPepLenNoEnzyme, out nCores, out infoFolder, out variationMode, out variationParseRule, out disableMd5);
            PeptideListController controller = new PeptideListController(searchFolder);
            return controller.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, ProteinUtil.GetDecoyStrategy(decoyMode, specialAas), includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, externalCalculations, variationMode, variationParseRule, disableMd5);
        }

        /// <summary>
        /// Writes the index file that ReadTmpFileNamesBins later reads and deletes.
        /// </summary>
        public static void WriteFileNames(string folder, int index, ModifiedPeptideSetCreator modifiedPeptideSet) {

            StreamWriter writer1 = new StreamWriter(folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + index);
            modifiedPeptideSet.WriteFileNamesMassBins(writer1);

            writer1.Flush();
            writer1.Close();
        }

        /// <summary>
        /// Reads one value per line in a fixed order, which the file's writer must follow. Comma
        /// lists given as an empty line become empty arrays.
        /// </summary>
        private static void ReadParametersPeptideSet(string folder, out string searchFolder, out string[] fastaFiles, out string[] fastaFilesPg, out DecoyMode decoyMode, out string specialAas
            , out bool includeContaminants, out string[] enzymes, out EnzymeMode enzymeMode, out bool independentEnzymes
            , out int maxMissedCleavages, out string[] fixedMods, out int minPepLenNoEnzyme, out int maxPepLenNoEnzyme, out int nCores, out string infoFolder, out VariationMode variationMode 
            , out string variationParseRule, out bool disableMd5) {
            StreamReader reader = new StreamReader(folder + Path.DirectorySeparatorChar + "tmpParametersPep");
            string fixedModificationsLine = reader.ReadLine().Trim();
            fixedMods = fixedModificationsLine.Length > 0 ? fixedModificationsLine.Split(',') : new string[0];
            nCores = int.Parse(reader.ReadLine());
            searchFolder = reader.ReadLine();
            infoFolder = reader.ReadLine();

            string fastaFilesLine = reader.ReadLine().Trim();
            fastaFiles = fastaFilesLine.Length > 0 ? fastaFilesLine.Split(',') : new string[0];
            string fastaFilesPgLine = reader.ReadLine().Trim();
            fastaFilesPg = fastaFilesPgLine.Length > 0 ? fastaFilesPgLine.Split(',') : new string[0];
            decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());
            specialAas = reader.ReadLine();
            includeContaminants = bool.Parse(reader.ReadLine());
            string enzymesLine = reader.ReadLine();
            enzymes = enzymesLine.Length > 0 ? enzymesLine.Split(',') : new string[0];
            string enzymeModeLine = reader.ReadLine();
            enzymeMode = AndromedaParams.StringToEnzymeMode(enzymeModeLine);
            independentEnzymes = bool.Parse(reader.ReadLine());
            string variationModeLine = reader.ReadLine();
            variationMode = AndromedaParams.StringToVariationMode(variationModeLine);
            variationParseRule = reader.ReadLine();
            maxMissedCleavages = int.Parse(reader.ReadLine());
            minPepLenNoEnzyme = int.Parse(reader.ReadLine());
            maxPepLenNoEnzyme = int.Parse(reader.ReadLine());
            disableMd5 = bool.Parse(reader.ReadLine());
            reader.Close();
        }

        /// <summary>
        /// Line order: variable names, mighty names, label groups (';' between groups, ',' within),
        /// maxMods, maxPepMass, flag for additional mods, additional mod groups, their protein
        /// lists, fixed names, search folder, both fasta lists, decoy mode, special amino acids,
        /// contaminants flag, and a final flag passed to GetProteinSet.
        /// </summary>
        private static void ReadParametersModPepSet(string folder, out Modification[] mQueryModSetMods, out bool hasAddtlVarMods, out Modification[][] addlVmods, out int[][] additionalProteinIndices, out
            Modification[] detQueryModSetVarModsInd, out Modification[] detQueryModSetMightModsInd,
            out Modification2[][] mQueryModSetLabelMods, out bool hasDependentMods, out Modification2[][][] dependentMods, out int maxMods, out Dictionary<char, double> fixedMasses,
            out Modification fixedNtermMod, out Modification fixedCtermMod, out double maxPepMass) {

            StreamReader reader = new StreamReader(folder + Path.DirectorySeparatorChar + "tmpParametersModPep");
            string variableModNames = reader.ReadLine();
            var detQueryModSetVarModNames = variableModNames.Length > 0 ? variableModNames.Split(',') : new string[0];

            string mightyModNames = reader.ReadLine();
            var detQueryModSetMightyModNames = mightyModNames.Length > 0 ? mightyModNames.Split(',') : new string[0];

            var mQueryModSetLabelMods1 = StringUtils.Split(';', ',', reader.ReadLine());
            maxMods = int.Parse(reader.ReadLine());
            maxPepMass = double.Parse(reader.ReadLine());

            hasAddtlVarMods = bool.Parse(reader.ReadLine());
            

            var mDetQueryModSetAddlVarModsAccordingProteins = StringUtils.Split(';', ',', reader.ReadLine());
            var mDetQueryModSetAddlVarProtInds = StringUtils.Split(';', ',', reader.ReadLine());

            string enzymesLine = reader.ReadLine().Trim();
            string[] fixedModNames = enzymesLine.Length > 0 ? enzymesLine.Split(',') : new string[0];

            string searchFolder = reader.ReadLine();

            string fastaFilesLine = reader.ReadLine().Trim();

            string[] fastaFiles = fastaFilesLine.Length > 0 ? fastaFilesLine.Split(',') : new string[0];

            string fastaFilesPgLine = reader.ReadLine().Trim();

            string[] fastaFilesPg = fastaFilesPgLine.Length > 0 ? fastaFilesPgLine.Split(',') : new string[0];

            DecoyMode decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());

            string specialAas = reader.ReadLine();

            bool includeContaminants = bool.Parse(reader.ReadLine());

            bool isCombinedEnzymeFactorLevel = bool.Parse(reader.ReadLine());

            reader.Close();

            // The fixed modification names come from the line stored in enzymesLine.
            fixedMasses = MsLib.Util.MolUtil.GetConflictingModMasses(fixedModNames);
            MsLib.Util.MolUtil.GetTerminalModifications(fixedModNames, out fixedNtermMod, out fixedCtermMod);

            additionalProteinIndices = null;
            detQueryModSetVarModsInd = new Modification[detQueryModSetVarModNames.Length];
            for (int i = 0; i < detQueryModSetVarModsInd.Length; i++) {
                // An unknown name stops processing with an exception that names the modification.
                if (!Tables.Modifications.ContainsKey(detQueryModSetVarModNames[i]))
                    throw new Exception("Cannot find the variable modification: " + detQueryModSetVarModNames[i]);
                detQueryModSetVarModsInd[i] = Tables.Modifications[detQueryModSetVarModNames[i]];
            }
            detQueryModSetMightModsInd = new Modification[detQueryModSetMightyModNames.Length];
            for (int i = 0; i < detQueryModSetMightModsInd.Length; i++) {
                if (!Tables.Modifications.ContainsKey(detQueryModSetMightyModNames[i]))
                    throw new Exception("Cannot find the variable modification: " + detQueryModSetMightyModNames[i]);
                detQueryModSetMightModsInd[i] = Tables.Modifications[detQueryModSetMightyModNames[i]];
            }


            addlVmods = null;
            PeptideListController controller = new PeptideListController(searchFolder);
            // The protein set is loaded only when additional mods are on. Otherwise addlVmods and
            // additionalProteinIndices stay null.
            if (hasAddtlVarMods) {
                ProteinSet set2 = controller.GetProteinSet(fastaFiles, fastaFilesPg, ProteinUtil.GetDecoyStrategy(decoyMode, specialAas), includeContaminants, isCombinedEnzymeFactorLevel);
                additionalProteinIndices = new int[mDetQueryModSetAddlVarProtInds.Length][];
                for (int i = 0; i < additionalProteinIndices.Length; i++) {
                    additionalProteinIndices[i] = GetProteinIndices(mDetQueryModSetAddlVarProtInds[i], set2);
                }
                addlVmods = new Modification[mDetQueryModSetAddlVarModsAccordingProteins.Length][];
                for (int i = 0; i < addlVmods.Length; i++) {
                    
                    addlVmods[i] = new Modification[mDetQueryModSetAddlVarModsAccordingProteins[i].Length];
                    for (int j = 0; j < mDetQueryModSetAddlVarModsAccordingProteins[i].Length; j++) {
                        addlVmods[i][j] = Tables.Modifications[mDetQueryModSetAddlVarModsAccordingProteins[i][j]];
                    }

                }
            }




            // A null split result gives no label groups. Each label name becomes a Modification2.
            mQueryModSetLabelMods = mQueryModSetLabelMods1 == null ? new Modification2[0][] : new Modification2[mQueryModSetLabelMods1.Length][];
            for (int i = 0; i < mQueryModSetLabelMods.Length; i++) {
                mQueryModSetLabelMods[i] = new Modification2[mQueryModSetLabelMods1[i].Length];
                for (int j = 0; j < mQueryModSetLabelMods[i].Length; j++) {
                    mQueryModSetLabelMods[i][j] = new Modification2(mQueryModSetLabelMods1[i][j]);
                }
            }
            var detQueryModSetVarMods = detQueryModSetVarModsInd;
            var detQueryModSetMightMods = detQueryModSetMightModsInd;
            // Variable modifications come first, then the mighty ones; the dependent mods are
            // built from this combined array.
            mQueryModSetMods = ArrayUtils.Concat(detQueryModSetVarMods, detQueryModSetMightMods);
            dependentMods = AndromedaAnalysis.CreateDependentMods(mQueryModSetLabelMods, mQueryModSetMods, out hasDependentMods);
        }

        /// <summary>
        /// Returns the positions of proteins whose name is found in proteins. For decoys, the name
        /// is first shortened by the first five characters ("REV__".Length), so decoys of listed
        /// proteins match too. The binary search requires proteins to be sorted by the default
        /// string comparer; otherwise matches can be missed.
        /// </summary>
        public static int[] GetProteinIndices(string[] proteins, ProteinSet proteinSet) {
            List<int> indices = new List<int>();
            for (int i = 0; i < proteinSet.Count; i++) {
                string name = proteinSet.GetName(i);
                if (proteinSet.Get(i).Decoy)
                    name = name.Substring("REV__".Length);
                int ind = Array.BinarySearch(proteins, name);
                if (ind < 0)
                    continue;
                indices.Add(i);
            }
            return indices.ToArray();
        }




    }
}
