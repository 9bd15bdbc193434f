/*
 * Holds a table of dependent identifications as parallel per-row arrays. The table is either
 * handed in by the full constructor or loaded from a binary file at path. Several entry points
 * call Read when their backing array is still null, so a path-only instance fills itself on first
 * use. Write stores the fields in the exact order Read consumes them, followed by three maps keyed
 * by modScanNumber. CalcPep fills pep from score and cluster size, and FilterPep then drops rows.
 * CheckPeptideLengthChange tries to explain a row's mass shift as residues added to or cut from
 * the peptide, and records the result in the maps that GetModName, IsPeptide and GetPeptideLength
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MaxQuantPLibS.Dependent
{
    /// <summary>
    /// Row i describes one identification in every per-row array, so all of them must keep the same
    /// length and order; FilterPep relies on this when it subsets them together.
    /// </summary>
    public class DependentIdentifications
    {
        /// <summary>
        /// File that Read loads and Write replaces; Dispose sets it to null, so a later Read finds
        /// no file and leaves the instance empty.
        /// </summary>
        string path;
        /// <summary>
        /// Null here is taken to mean "not yet loaded" by Count, Write, CalcPep and FilterPep.
        /// </summary>
        bool[] decoy;
        /// <summary>
        /// The full constructor allocates pep as zeros; it holds real values only after CalcPep or
        /// Read.
        /// </summary>
        double[] score, pep;
        /// <summary>
        /// Per-row value arrays whose lengths may differ from row to row; position[i] is an index
        /// into profile[i].
        /// </summary>
        double[][] profile;
        int[] position;
        double[] deltaMass;
        double[] deltaTime;
        AndromedaPeptide[] peptide;
        /// <summary>
        /// After Read each element is a ushort[] from Identifications.ReadFixedMods; the same
        /// helper family writes it back.
        /// </summary>
        object[] fixedModifications;

        /// <summary>
        /// GetRowBySilIsoIndex binary-searches index, so it must be in ascending order;
        /// modScanNumber is the key of the three maps below.
        /// </summary>
        int[] baseScanNumber, baseFileIndex, modScanNumber, index, labelIndex;

        /// <summary>
        /// Cluster fields are zero in a freshly built instance until SetClusterInfo or
        /// UpdateClusterInfo assigns them.
        /// </summary>
        int[] clusterIndex;
        double[] clusterMean;
        double[] clusterErr;
        /// <summary>
        /// The forward and reverse counts are summed by GetTotalClusterSize, and CalcPep uses that
        /// sum.
        /// </summary>
        int[] clusterForwardCount;
        int[] clusterReverseCount;
        /// <summary>
        /// Kept non-null: the constructor fills it with empty strings and SetClusterInfo turns a
        /// null name into "".
        /// </summary>
        string[] clusterModName;

        /// <summary>
        /// Keyed by modScanNumber rather than by row, so entries stay valid when FilterPep removes
        /// rows and renumbers the rest.
        /// </summary>
        Dictionary<int, string> elongations, shortenings;
        Dictionary<int, int> deltaLength;

        /// <summary>
        /// Sort cache built on the first GetRowByScanNumber call and reused after that.
        /// </summary>
        int[] modScanNumberOrder, sortedModScanNumber;

        /// <summary>
        /// Returns the index array itself after a lazy Read; it is null when no file exists and
        /// nothing was passed in.
        /// </summary>
        public int[] FeatureIndices
        {
            get
            {
                if (index == null)
                {
                    Read();
                }
                return index;
            }
        }

        /// <summary>
        /// Leaves every array null; the data is read from path on first access.
        /// </summary>
        internal DependentIdentifications(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Every array passed in must have score.Length entries. Cluster data, pep and the maps
        /// start out empty.
        /// </summary>
        internal DependentIdentifications(string path, bool[] decoy, double[] score, double[][] profile, int[] position, double[] deltaMass,
            double[] deltaTime, AndromedaPeptide[] peptide, object[] fixedModifications, int[] baseScanNumber, int[] baseFileIndex,
            int[] modScanNumber, int[] index, int[] labelIndex)
        {
            this.path = path;
            this.decoy = decoy;
            this.score = score;
            this.profile = profile;
            this.position = position;
            this.deltaMass = deltaMass;
            this.deltaTime = deltaTime;
            this.peptide = peptide;
            this.fixedModifications = fixedModifications;
            this.baseScanNumber = baseScanNumber;
            this.baseFileIndex = baseFileIndex;
            this.modScanNumber = modScanNumber;
            this.index = index;
            this.labelIndex = labelIndex;

            pep = new double[score.Length];
            clusterIndex = new int[score.Length];
            clusterMean = new double[score.Length];
            clusterErr = new double[score.Length];
            clusterForwardCount = new int[score.Length];
            clusterReverseCount = new int[score.Length];
            clusterModName = new string[score.Length];
            // Empty names instead of nulls let GetModName and Write handle rows that never joined
            // a cluster.
            for (int i = 0; i < score.Length; i++)
            {
                clusterModName[i] = "";
            }

            elongations = new Dictionary<int, string>();
            shortenings = new Dictionary<int, string>();
            deltaLength = new Dictionary<int, int>();
        }

        /// <summary>
        /// Reports 0 rather than failing when the data is not in memory and the file does not
        /// exist.
        /// </summary>
        internal int Count
        {
            get
            {
                if (decoy == null)
                {
                    Read();
                }
                if (decoy == null)
                {
                    return 0;
                }
                return decoy.Length;
            }
        }

        /// <summary>
        /// Serializes the whole table. The order of fields here must match Read field for field,
        /// because the format carries no tags.
        /// </summary>
        internal void Write()
        {
            if (decoy == null)
            {
                Read();
            }
            // The old file is deleted before the null check, so an instance with no data leaves no
            // file behind at all.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            if (decoy == null)
            {
                return;
            }
            var writer = FileUtils.GetBinaryWriter(path);
            int n = decoy.Length;
            // The row count goes first so that Read can size all arrays before it reads the rows.
            writer.Write(n);
            for (int i = 0; i < n; i++)
            {
                writer.Write(decoy[i]);
                writer.Write(score[i]);
                writer.Write(pep[i]);
                // Each profile carries its own length prefix because profile lengths vary by row.
                writer.Write(profile[i].Length);
                for (int j = 0; j < profile[i].Length; j++)
                {
                    writer.Write(profile[i][j]);
                }
                writer.Write(position[i]);
                writer.Write(deltaMass[i]);
                writer.Write(deltaTime[i]);
                // The peptide writes its own bytes, and its constructor that takes a reader must
                // consume exactly those bytes.
                peptide[i].Write(writer);
                Identifications.WriteFixedMods(fixedModifications[i], writer);
                writer.Write(baseScanNumber[i]);
                writer.Write(baseFileIndex[i]);
                writer.Write(modScanNumber[i]);
                writer.Write(index[i]);
                writer.Write(labelIndex[i]);

                writer.Write(clusterIndex[i]);
                writer.Write(clusterMean[i]);
                writer.Write(clusterErr[i]);
                writer.Write(clusterForwardCount[i]);
                writer.Write(clusterReverseCount[i]);
                writer.Write(clusterModName[i]);
            }
            // Each map is written as a count followed by key/value pairs; shortenings and
            // deltaLength follow in the same style.
            writer.Write(elongations.Count);
            foreach (var pair in elongations)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            writer.Write(shortenings.Count);
            foreach (var pair in shortenings)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            writer.Write(deltaLength.Count);
            foreach (var pair in deltaLength)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            writer.Close();
        }

        /// <summary>
        /// Returns without changes when the file is missing. Otherwise every field is replaced by
        /// the file contents, and any unsaved in-memory values are discarded.
        /// </summary>
        internal void Read()
        {
            if (!File.Exists(path))
            {
                return;
            }
            var reader = FileUtils.GetBinaryReader(path);
            int n = reader.ReadInt32();
            decoy = new bool[n];
            score = new double[n];
            pep = new double[n];
            profile = new double[n][];
            position = new int[n];
            deltaMass = new double[n];
            deltaTime = new double[n];
            peptide = new AndromedaPeptide[n];
            // Allocated as ushort[][] and stored in the object[] field through array covariance;
            // each element comes from ReadFixedMods.
            fixedModifications = new ushort[n][];
            baseScanNumber = new int[n];
            baseFileIndex = new int[n];
            modScanNumber = new int[n];
            index = new int[n];
            labelIndex = new int[n];

            clusterIndex = new int[n];
            clusterMean = new double[n];
            clusterErr = new double[n];
            clusterForwardCount = new int[n];
            clusterReverseCount = new int[n];
            clusterModName = new string[n];

            for (int i = 0; i < n; i++)
            {
                decoy[i] = reader.ReadBoolean();
                score[i] = reader.ReadDouble();
                pep[i] = reader.ReadDouble();
                // Length prefix for this row's profile, as written by Write.
                int l = reader.ReadInt32();
                profile[i] = new double[l];
                for (int j = 0; j < l; j++)
                {
                    profile[i][j] = reader.ReadDouble();
                }
                position[i] = reader.ReadInt32();
                deltaMass[i] = reader.ReadDouble();
                deltaTime[i] = reader.ReadDouble();
                // Reads the peptide's own block, so the order of the calls around it must stay as
                // in Write.
                peptide[i] = new AndromedaPeptide(reader);
                fixedModifications[i] = Identifications.ReadFixedMods(reader);
                baseScanNumber[i] = reader.ReadInt32();
                baseFileIndex[i] = reader.ReadInt32();
                modScanNumber[i] = reader.ReadInt32();
                index[i] = reader.ReadInt32();
                labelIndex[i] = reader.ReadInt32();

                clusterIndex[i] = reader.ReadInt32();
                clusterMean[i] = reader.ReadDouble();
                clusterErr[i] = reader.ReadDouble();
                clusterForwardCount[i] = reader.ReadInt32();
                clusterReverseCount[i] = reader.ReadInt32();
                clusterModName[i] = reader.ReadString();
            }
            // n is reused for the size of each of the three maps in turn.
            n = reader.ReadInt32();
            elongations = new Dictionary<int, string>();
            for (int i = 0; i < n; i++)
            {
                int modScanNumber = reader.ReadInt32();
                string seq = reader.ReadString();
                // Dictionary.Add throws on a repeated key; a file written from a dictionary holds
                // unique keys.
                elongations.Add(modScanNumber, seq);
            }
            n = reader.ReadInt32();
            shortenings = new Dictionary<int, string>();
            for (int i = 0; i < n; i++)
            {
                int modScanNumber = reader.ReadInt32();
                string seq = reader.ReadString();
                shortenings.Add(modScanNumber, seq);
            }
            n = reader.ReadInt32();
            deltaLength = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int modScanNumber = reader.ReadInt32();
                int change = reader.ReadInt32();
                deltaLength.Add(modScanNumber, change);
            }
            reader.Close();
        }

        /// <summary>
        /// Sets pep[i] = biMod.GetValue(score[i], ln(forward + reverse cluster size)), or 1 for
        /// every row when biMod is null. Example: 3 forward and 1 reverse members give ln 4 ≈ 1.386
        /// as the second argument. A row with no cluster members passes Math.Log(0), which is
        /// negative infinity.
        /// </summary>
        internal void CalcPep(BayesianInversion2D biMod)
        {
            if (decoy == null)
            {
                Read();
            }
            for (int i = 0; i < decoy.Length; i++)
            {
                pep[i] = biMod?.GetValue(score[i], Math.Log(GetTotalClusterSize(i))) ?? 1;
            }
        }

        /// <summary>
        /// Drops all references, including path. Getters that have no Read guard throw
        /// NullReferenceException afterwards, while Count returns 0.
        /// </summary>
        internal void Dispose()
        {
            if (peptide != null)
            {
                // Element references are cleared first, and then the arrays themselves are
                // released.
                for (int i = 0; i < peptide.Length; i++)
                {
                    peptide[i] = null;
                }
            }
            if (profile != null)
            {
                for (int i = 0; i < profile.Length; i++)
                {
                    profile[i] = null;
                }
            }
            fixedModifications = null;
            path = null;
            decoy = null;
            score = null;
            pep = null;
            profile = null;
            position = null;
            deltaMass = null;
            deltaTime = null;
            peptide = null;
            baseScanNumber = null;
            baseFileIndex = null;
            modScanNumber = null;
            index = null;
            labelIndex = null;

            clusterIndex = null;
            clusterMean = null;
            clusterErr = null;
            clusterForwardCount = null;
            clusterReverseCount = null;
            clusterModName = null;

            if (elongations != null)
            {
                elongations.Clear();
                elongations = null;
            }
            if (shortenings != null)
            {
                shortenings.Clear();
                shortenings = null;
            }
            if (deltaLength != null)
            {
                deltaLength.Clear();
                deltaLength = null;
            }
        }

        /// <summary>
        /// Returns the row whose modScanNumber equals scanNumber, or -1. Example: modScanNumber
        /// {30, 10, 20} gives order {1, 2, 0} and sorted {10, 20, 30}; a search for 20 hits sorted
        /// slot 1, which maps back to row 2. When several rows share a scan number,
        /// Array.BinarySearch may return any one of them.
        /// </summary>
        public int GetRowByScanNumber(int scanNumber)
        {
            if (index == null)
            {
                Read();
            }
            if (modScanNumberOrder == null)
            {
                modScanNumberOrder = ArrayUtils.Order(modScanNumber);
                sortedModScanNumber = ArrayUtils.SubArray(modScanNumber, modScanNumberOrder);
            }
            // The search needs sortedModScanNumber in ascending order, which is what the cached
            // permutation produces.
            int ind = Array.BinarySearch(sortedModScanNumber, scanNumber);
            if (ind < 0)
            {
                return -1;
            }
            return modScanNumberOrder[ind];
        }

        /// <summary>
        /// Finds the rows whose index equals ind and returns the one with the smallest pep, or -1
        /// when there is no such row.
        /// </summary>
        public int GetRowBySilIsoIndex(int ind)
        {
            if (index == null)
            {
                Read();
            }
            if (index == null)
            {
                return -1;
            }

            // The binary search lands on an arbitrary member of the run of equal values, so the
            // two loops below widen it to the full contiguous run.
            int dep = Array.BinarySearch(index, ind);
            if (dep < 0)
            {
                return -1;
            }
            int startIndex = dep;
            for (int i = dep - 1; i >= 0; i--)
            {
                if (index[i] == index[dep])
                {
                    startIndex = i;
                }
                else
                {
                    break;
                }
            }
            int stopIndex = dep;
            for (int i = dep + 1; i < index.Length; i++)
            {
                if (index[i] == index[dep])
                {
                    stopIndex = i;
                }
                else
                {
                    break;
                }
            }
            // Strict less-than keeps the first row among equal pep values. Example: index {2, 5,
            // 5, 5, 8} with pep {0.3, 0.1, 0.1} on rows 1–3 gives run 1..3, and row 2 is returned.
            double minPep = double.MaxValue;
            int minIndex = -1;
            for (int i = startIndex; i <= stopIndex; i++)
            {
                double currentPep = pep[i];
                if (currentPep < minPep)
                {
                    minPep = currentPep;
                    minIndex = i;
                }
            }

            return minIndex;
        }

        public double GetMassDifference(int ind)
        {
            return deltaMass[ind];
        }

        public double GetTimeDifference(int ind)
        {
            return deltaTime[ind];
        }

        public double GetScore(int ind)
        {
            return score[ind];
        }

        public string GetBaseSequence(int ind)
        {
            return peptide[ind].Peptide1.Sequence;
        }

        public int GetPosition(int ind)
        {
            return position[ind];
        }

        /// <summary>
        /// Returns every profile slot whose value is at least the value at position[ind] minus
        /// 0.01, including slots that are higher. Example: profile {0.5, 0.495, 0.2} with position
        /// 0 has cutoff 0.49 and returns {0, 1}.
        /// </summary>
        public int[] GetPositions(int ind)
        {
            double[] temp = profile[ind];
            double max = temp[position[ind]];
            var positions = new List<int>();
            for (int i = 0; i < temp.Length; i++)
            {
                if (temp[i] >= max - 0.01)
                {
                    positions.Add(i);
                }
            }
            return positions.ToArray();
        }

        public bool GetDecoy(int ind)
        {
            return decoy[ind];
        }

        public int GetBaseScanNumber(int ind)
        {
            return baseScanNumber[ind];
        }

        public int GetBaseFileIndex(int ind)
        {
            return baseFileIndex[ind];
        }

        public int GetModScanNumber(int ind)
        {
            return modScanNumber[ind];
        }

        public double GetPep(int ind)
        {
            return pep[ind];
        }

        public string[] GetProteinIds(int ind, ProteinSet proteinSet)
        {
            return peptide[ind].GetProteinIds(proteinSet);
        }

        /// <summary>
        /// Sets both outputs to NaN when no razor protein group is found. Otherwise it asks that
        /// group for the ratio between ind1 and ind2 with mqpar's quantification settings, and
        /// discards the group's other outputs.
        /// </summary>
        public void GetProteinRatio(CombinedData combinedData, out double ratio, out double normalizedRatio, int ind1, int ind2, int ind, ProteinSet proteinSet,
            MaxQuantParams mqpar)
        {
            int rpgId = GetRazorProteinGroupId(combinedData, ind, peptide[ind].Peptide1.Sequence, proteinSet);
            if (rpgId < 0)
            {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
            }
            else
            {
                ProteinGroup rpg = combinedData.GetProteinGroupAt(rpgId);
                IDictionary<int, IdentifiedPeptide> peptideMap = rpg.GetPeptideMap(combinedData.GetPeptides());
                rpg.GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out int _, out int _, out double _, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres, peptideMap);
            }
        }

        /// <summary>
        /// PeptideIds and RazorPeptide are parallel arrays. The first entry whose sequence equals
        /// pepSequence decides the result. A group that lacks the sequence throws, so callers must
        /// only pass groups that contain the peptide.
        /// </summary>
        public static bool IsRazorPep(ProteinGroup pg, string pepSequence, CombinedData cdata)
        {
            for (int i = 0; i < pg.PeptideIds.Length; i++)
            {
                string ps = cdata.GetPeptideAt(pg.PeptideIds[i]).Sequence;
                if (ps.Equals(pepSequence))
                {
                    return pg.RazorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// Returns the first group of the row's proteins in which the sequence is razor. If none is
        /// razor and exactly one group exists, that group is returned anyway. With zero groups, or
        /// several non-razor groups, it returns -1.
        /// </summary>
        private int GetRazorProteinGroupId(CombinedData data, int ind, string pepSequence,
            ProteinSet proteinSet)
        {
            string[] proteinIds = GetProteinIds(ind, proteinSet);
            int[] proteinGroupIds = data.GetProteinGroupIds(proteinIds);
            foreach (int pgId in proteinGroupIds)
            {
                ProteinGroup pg = data.GetProteinGroupAt(pgId);
                if (IsRazorPep(pg, pepSequence, data))
                {
                    return pgId;
                }
            }
            if (proteinGroupIds.Length == 1)
            {
                return proteinGroupIds[0];
            }
            return -1;
        }

        /// <summary>
        /// Collects distinct protein names parsed from accession and description, and skips IDs
        /// that are missing from proteinSet. The order of the result follows the HashSet and is not
        /// defined.
        /// </summary>
        public string[] GetProteinNames(int ind, ProteinSet proteinSet)
        {
            string[] proteinIds = GetProteinIds(ind, proteinSet);
            HashSet<string> names = new HashSet<string>();
            for (int i = 0; i < proteinIds.Length; i++)
            {
                Protein prot = proteinSet.Get(proteinIds[i]);
                if (prot != null)
                {
                    var ann = new ProteinAnnotation(prot.Accession, prot.Description);
                    names.Add(ann.ProteinName);
                }
            }
            return ArrayUtils.ToArray(names);
        }

        /// <summary>
        /// Same lookup as GetProteinNames, collecting gene names instead.
        /// </summary>
        public string[] GetGeneNames(int ind, ProteinSet proteinSet)
        {
            string[] proteinIds = GetProteinIds(ind, proteinSet);
            HashSet<string> names = new HashSet<string>();
            for (int i = 0; i < proteinIds.Length; i++)
            {
                Protein prot = proteinSet.Get(proteinIds[i]);
                if (prot != null)
                {
                    var ann = new ProteinAnnotation(prot.Accession, prot.Description);
                    names.Add(ann.GeneName);
                }
            }
            return ArrayUtils.ToArray(names);
        }

        public double[] GetProfile(int ind)
        {
            return profile[ind];
        }

        /// <summary>
        /// Keeps the rows with pep &lt;= threshold in their original order; a NaN pep fails the
        /// test and is dropped. Example: pep {0.02, 0.5, 0.01} with threshold 0.05 keeps rows 0 and
        /// 2, and old row 2 becomes row 1.
        /// </summary>
        internal void FilterPep(double threshold)
        {
            if (decoy == null)
            {
                Read();
            }

            var goodIndsList = new List<int>();
            for (int i = 0; i < decoy.Length; i++)
            {
                if (pep[i] <= threshold) {
                    goodIndsList.Add(i);
                }
            }
            var goodInds = goodIndsList.ToArray();

            // All per-row arrays are cut with the same index list so they stay aligned; the three
            // maps are keyed by scan number and need no change.
            decoy = ArrayUtils.SubArray(decoy, goodInds);
            score = ArrayUtils.SubArray(score, goodInds);
            pep = ArrayUtils.SubArray(pep, goodInds);
            profile = ArrayUtils.SubArray(profile, goodInds);
            position = ArrayUtils.SubArray(position, goodInds);
            deltaMass = ArrayUtils.SubArray(deltaMass, goodInds);
            deltaTime = ArrayUtils.SubArray(deltaTime, goodInds);
            peptide = ArrayUtils.SubArray(peptide, goodInds);
            fixedModifications = ArrayUtils.SubArray(fixedModifications, goodInds);
            baseScanNumber = ArrayUtils.SubArray(baseScanNumber, goodInds);
            baseFileIndex = ArrayUtils.SubArray(baseFileIndex, goodInds);
            modScanNumber = ArrayUtils.SubArray(modScanNumber, goodInds);
            index = ArrayUtils.SubArray(index, goodInds);
            labelIndex = ArrayUtils.SubArray(labelIndex, goodInds);

            clusterIndex = ArrayUtils.SubArray(clusterIndex, goodInds);
            clusterMean = ArrayUtils.SubArray(clusterMean, goodInds);
            clusterErr = ArrayUtils.SubArray(clusterErr, goodInds);
            clusterForwardCount = ArrayUtils.SubArray(clusterForwardCount, goodInds);
            clusterReverseCount = ArrayUtils.SubArray(clusterReverseCount, goodInds);
            clusterModName = ArrayUtils.SubArray(clusterModName, goodInds);
        }

        /// <summary>
        /// Loads the data first if needed, then overwrites row ind's cluster fields; a null modName
        /// is stored as "".
        /// </summary>
        internal void SetClusterInfo(int ind, int clusterInd, double mean, double err, int forwardCount, int reverseCount, string modName)
        {
            if (clusterIndex == null)
            {
                Read();
            }
            clusterIndex[ind] = clusterInd;
            clusterMean[ind] = mean;
            clusterErr[ind] = err;
            clusterForwardCount[ind] = forwardCount;
            clusterReverseCount[ind] = reverseCount;
            clusterModName[ind] = modName ?? "";
        }

        public int GetClusterIndex(int ind)
        {
            return clusterIndex[ind];
        }

        /// <summary>
        /// The sum of forward and reverse members that CalcPep takes the logarithm of.
        /// </summary>
        internal int GetTotalClusterSize(int ind)
        {
            return clusterForwardCount[ind] + clusterReverseCount[ind];
        }

        public int GetForwardClusterSize(int ind)
        {
            return clusterForwardCount[ind];
        }

        public int GetReverseClusterSize(int ind)
        {
            return clusterReverseCount[ind];
        }

        /// <summary>
        /// A recorded shortening wins over an elongation, and either wins over the cluster name.
        /// Peptide results read "Peptide:" followed by the stored string, with '.' marking the
        /// boundary. Example: "Peptide:PEPTID.E".
        /// </summary>
        public string GetModName(int ind)
        {
            int modScanNumber = this.modScanNumber[ind];
            if (shortenings.ContainsKey(modScanNumber))
            {
                return "Peptide:" + shortenings[modScanNumber];
            }
            if (elongations.ContainsKey(modScanNumber))
            {
                return "Peptide:" + elongations[modScanNumber];
            }
            return clusterModName[ind];
        }

        /// <summary>
        /// Negative for a shortening (residues removed), positive for an elongation, and 0 when no
        /// change is recorded.
        /// </summary>
        public int GetPepLengthDifference(int ind)
        {
            int modScanNumber = this.modScanNumber[ind];
            return deltaLength.ContainsKey(modScanNumber) ? deltaLength[modScanNumber] : 0;
        }

        public double GetClusterMass(int ind)
        {
            return clusterMean[ind];
        }

        public double GetClusterMassError(int ind)
        {
            return clusterErr[ind];
        }

        /// <summary>
        /// Tries to explain row j's mass shift as a change in peptide length and records any match
        /// in the maps. Fixed modifications are taken from param, plus the label modifications for
        /// labelIndex 0, 1 or 2; any other label index adds none.
        /// </summary>
        internal void CheckPeptideLengthChange(int j, GroupParams param, double massTol, ProteinSet proteinSet, MaxQuantParams mqpar)
        {
            if (deltaMass == null)
            {
                Read();
            }
            Modification2[] fmods = Modification2.FromStrings(param.fixedModifications);
            switch (labelIndex[j])
            {
                case 0:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(0));
                    break;
                case 1:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(1));
                    break;
                case 2:
                    fmods = ArrayUtils.Concat(fmods, param.GetModificationsByLabels(2));
                    break;
            }
            // Maps each residue letter to its fixed modification. Add throws if two fixed
            // modifications name the same residue.
            var fmodDict = new Dictionary<char, Modification2>();
            foreach (Modification2 mod in fmods)
            {
                for (int i = 0; i < mod.AaCount; i++)
                {
                    fmodDict.Add(mod.GetAaAt(i), mod);
                }
            }
            AndromedaPeptide pep = peptide[j];
            string seq = pep.Peptide1.Sequence;
            PeptideModificationState varMod = pep.Peptide1.Modifications;
            // Label modifications are dropped from the variable state here, because label masses
            // for this row already sit in fmods.
            varMod = varMod.RemoveLabelModifications();
            double[] prof = profile[j];
            double middleSum, cSum;
            // Compares the profile mass before the middle with the mass after it. For an odd
            // length the centre slot is skipped: length 5 sums slots 0–1 against 3–4, and length 4
            // sums 0–1 against 2–3.
            middleSum = cSum = 0;
            for (int i = 0; i < prof.Length; i++)
            {
                if (prof.Length % 2 == 0)
                {
                    if (i < prof.Length / 2)
                    {
                        middleSum += prof[i];
                    }
                    else
                    {
                        cSum += prof[i];
                    }
                }
                else
                {
                    if (i < prof.Length / 2)
                    {
                        middleSum += prof[i];
                    }
                    else if (i > prof.Length / 2)
                    {
                        cSum += prof[i];
                    }
                }
            }
            // A strictly larger first half marks the N-terminal side; a tie falls to the
            // C-terminal side.
            bool nterm = middleSum > cSum;
            // A positive shift is searched for as extra residues in the source proteins; zero or
            // negative is searched for as residues removed.
            if (deltaMass[j] > 0)
            {
                CheckPeptideElongation(j, seq, fmodDict, varMod, nterm, massTol, pep.GetProteinIds(proteinSet), proteinSet);
            }
            else
            {
                CheckPeptideShortening(j, seq, fmodDict, varMod, nterm, massTol);
            }
        }

        /// <summary>
        /// Tries the side suggested by nterm first, and tries the other side only if the first
        /// records nothing.
        /// </summary>
        private void CheckPeptideShortening(int ind, string sequence, IDictionary<char, Modification2> fmods, PeptideModificationState varMods, bool nterm, double massTol)
        {
            if (nterm)
            {
                bool found = CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
                if (!found)
                {
                    CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
                }
            }
            else
            {
                bool found = CheckPeptideShorteningCterm(ind, sequence, fmods, varMods, massTol);
                if (!found)
                {
                    CheckPeptideShorteningNterm(ind, sequence, fmods, varMods, massTol);
                }
            }
        }

        /// <summary>
        /// Removes residues from the C-terminal end, starting with the C-terminal modification
        /// mass, until the removed mass cancels the negative shift within massTol. Example:
        /// "PEPTIDEK" matched at i = 6 removes "EK", stores "PEPTID.E" and a length change of 6 − 8
        /// = −2.
        /// </summary>
        private bool CheckPeptideShorteningCterm(int ind, string sequence, IDictionary<char, Modification2> fmods, PeptideModificationState varMods, double massTol)
        {
            double targetErr = this.deltaMass[ind];
            double deltaMass = 0;
            ushort cMod = varMods.CTermModification;
            if (cMod != ushort.MaxValue)
            {
                deltaMass += Tables.ModificationList[cMod].DeltaMass;
            }
            for (int i = sequence.Length - 1; i >= 0; i--)
            {
                deltaMass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
                if (Math.Abs(deltaMass + targetErr) <= massTol)
                {
                    // If this scan number already has a shortening, nothing is recorded and the
                    // scan goes on.
                    if (!shortenings.ContainsKey(modScanNumber[ind]))
                    {
                        shortenings.Add(modScanNumber[ind], sequence.Substring(0, i) + "." + sequence[i]);
                        deltaLength.Add(modScanNumber[ind], -sequence.Length + i);
                        return true;
                    }
                }
                // Stops once the removed mass exceeds the size of the shift by more than 0.1.
                if (deltaMass > -targetErr + 0.1)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Mirror of the C-terminal search, removing residues from the start. Example: "PEPTIDEK"
        /// matched at i = 1 removes "PE", stores "E.PTIDEK" and a length change of −2.
        /// </summary>
        private bool CheckPeptideShorteningNterm(int ind, string sequence, IDictionary<char, Modification2> fmods, PeptideModificationState varMods, double massTol)
        {
            double targetErr = this.deltaMass[ind];
            double deltaMass = 0;
            ushort nMod = varMods.NTermModification;
            if (nMod != ushort.MaxValue)
            {
                deltaMass += Tables.ModificationList[nMod].DeltaMass;
            }
            for (int i = 0; i < sequence.Length; i++)
            {
                deltaMass += GetAaMass(sequence[i], fmods, varMods.GetModificationAt(i));
                if (Math.Abs(deltaMass + targetErr) <= massTol)
                {
                    if (!shortenings.ContainsKey(modScanNumber[ind]))
                    {
                        shortenings.Add(modScanNumber[ind], sequence[i] + "." + sequence.Substring(i + 1));
                        deltaLength.Add(modScanNumber[ind], -i - 1);
                        return true;
                    }
                }
                if (deltaMass > -targetErr + 0.1)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the monoisotopic residue mass, the fixed modification for that residue if one
        /// exists, and the variable modification unless it is ushort.MaxValue, which this code uses
        /// to mean "none".
        /// </summary>
        private static double GetAaMass(char aa, IDictionary<char, Modification2> fmods, ushort varMod)
        {
            double mass = AminoAcids.AaMonoMasses
            [aa];
            if (fmods.ContainsKey(aa))
            {
                mass += fmods[aa].DeltaMass;
            }
            if (varMod != ushort.MaxValue)
            {
                mass += Tables.ModificationList[varMod].DeltaMass;
            }
            return mass;
        }

        /// <summary>
        /// Tries each non-decoy protein in turn and stops at the first one where an elongation is
        /// recorded.
        /// </summary>
        private void CheckPeptideElongation(int ind, string sequence, IDictionary<char, Modification2> fmods, PeptideModificationState varMods, bool nterm, double massTol, IEnumerable<string> proteinIds, ProteinSet proteinSet)
        {
            foreach (var proteinId in proteinIds)
            {
                var protein = proteinSet.Get(proteinId);
                if (protein.Decoy)
                {
                    continue;
                }
                bool found = CheckPeptideElongation(ind, sequence, fmods, varMods, nterm, massTol, protein.AaSequence);
                if (found)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// For each place where the peptide occurs in the protein, adds the flanking protein
        /// residues one by one on the chosen side until their mass matches the positive shift
        /// within massTol. Before the extension starts, the mass of the terminal modification on
        /// that side is subtracted.
        /// </summary>
        private bool CheckPeptideElongation(int ind, string pepSequence, IDictionary<char, Modification2> fmods, PeptideModificationState varMods, bool nterm, double massTol, string protSequence)
        {
            double targetErr = this.deltaMass[ind];
            double deltaMass = 0;
            int[] matches = StringUtils.AllIndicesOf(protSequence, pepSequence);
            foreach (int matchIndex in matches)
            {
                if (nterm)
                {
                    ushort nEndMod = varMods.NTermModification;
                    if (nEndMod != ushort.MaxValue)
                    {
                        deltaMass -= Tables.ModificationList[nEndMod].DeltaMass;
                    }
                    for (int i = matchIndex - 1; i >= 0; i--)
                    {
                        char aa = protSequence[i];
                        int aaInd = AminoAcids.SingleLetterAas.IndexOf(aa);
                        // A letter outside SingleLetterAas ends the whole search with false.
                        if (aaInd < 0)
                        {
                            return false;
                        }
                        deltaMass += GetAaMass(aa, fmods, ushort.MaxValue);
                        if (Math.Abs(deltaMass - targetErr) <= massTol)
                        {
                            // N-terminal example: protein "MKPEPTIDE" with the peptide at 2
                            // matches at i = 1. It stores "M.KPEPTIDE" (preceding residue, dot,
                            // extended peptide) and a length change of 1.
                            string elongationInfo = "." + protSequence.Substring(i, matchIndex - i + pepSequence.Length);
                            if (i - 1 >= 0)
                            {
                                elongationInfo = protSequence[i - 1] + elongationInfo;
                            }
                            // A row that already has any length change, including a shortening, is
                            // not given an elongation.
                            if (!elongations.ContainsKey(modScanNumber[ind]) && !deltaLength.ContainsKey(modScanNumber[ind]))
                            {
                                elongations.Add(modScanNumber[ind], elongationInfo);
                                deltaLength.Add(modScanNumber[ind], matchIndex - i);
                                return true;
                            }
                        }
                        // Stops once the added mass exceeds the shift by more than 0.1.
                        if (deltaMass > targetErr + 0.1)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    ushort cEndMod = varMods.CTermModification;
                    if (cEndMod != ushort.MaxValue)
                    {
                        deltaMass -= Tables.ModificationList[cEndMod].DeltaMass;
                    }
                    for (int i = matchIndex + pepSequence.Length; i < protSequence.Length; i++)
                    {
                        char aa = protSequence[i];
                        int aaInd = AminoAcids.SingleLetterAas.IndexOf(aa);
                        if (aaInd < 0)
                        {
                            return false;
                        }
                        deltaMass += GetAaMass(aa, fmods, ushort.MaxValue);
                        if (Math.Abs(deltaMass - targetErr) <= massTol)
                        {
                            // C-terminal example: protein "PEPTIDEKR" with the peptide at 0
                            // matches at i = 7. It stores "PEPTIDEK.R" and a length change of 7 −
                            // 0 − 7 + 1 = 1.
                            string elongationInfo = protSequence.Substring(matchIndex, i - matchIndex + 1) + ".";
                            if (i + 1 < protSequence.Length)
                            {
                                elongationInfo += protSequence[i + 1];
                            }
                            if (!elongations.ContainsKey(modScanNumber[ind]) && !deltaLength.ContainsKey(modScanNumber[ind]))
                            {
                                elongations.Add(modScanNumber[ind], elongationInfo);
                                deltaLength.Add(modScanNumber[ind], i - matchIndex - pepSequence.Length + 1);
                                return true;
                            }
                        }
                        if (deltaMass > targetErr + 0.1)
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the row's mass shift was explained as a change in length in either direction.
        /// </summary>
        internal bool IsPeptide(int j)
        {
            int mno = modScanNumber[j];
            return elongations.ContainsKey(mno) || shortenings.ContainsKey(mno);
        }

        /// <summary>
        /// Same as SetClusterInfo except that it keeps the existing mod name and does not load data
        /// first, so the cluster arrays must already exist.
        /// </summary>
        internal void UpdateClusterInfo(int ind, int clusterInd, double m, double dm, int forwardCount, int decoyCount)
        {
            clusterIndex[ind] = clusterInd;
            clusterMean[ind] = m;
            clusterErr[ind] = dm;
            clusterForwardCount[ind] = forwardCount;
            clusterReverseCount[ind] = decoyCount;
        }

        /// <summary>
        /// Throws unless an elongation or shortening was recorded for the row. It returns the
        /// length of the part on the longer side of the dot: with the dot at position 0 or 1 it
        /// takes the text after the dot, otherwise the text before. Examples: "E.PTIDEK" gives 6,
        /// "PEPTID.E" gives 6, "M.KPEPTIDE" gives 9.
        /// </summary>
        internal double GetPeptideLength(int j)
        {
            int mno = modScanNumber[j];
            string mod;
            if (elongations.ContainsKey(mno))
            {
                mod = elongations[mno];
            }
            else if (shortenings.ContainsKey(mno))
            {
                mod = shortenings[mno];
            }
            else
            {
                throw new Exception("Item is not a peptide.");
            }
            int ind = mod.IndexOf('.');
            mod = ind < 2 ? mod.Substring(ind + 1) : mod.Substring(0, ind);
            return mod.Length;
        }

        internal AndromedaPeptide GetPeptide(int ind)
        {
            return peptide[ind];
        }

        internal int GetLabelIndex(int ind)
        {
            return labelIndex[ind];
        }

        /// <summary>
        /// Caps each pep at 1; Math.Min passes NaN through unchanged.
        /// </summary>
        internal void LimitPep()
        {
            for (int i = 0; i < pep.Length; i++)
            {
                pep[i] = Math.Min(pep[i], 1);
            }
        }
    }
}
