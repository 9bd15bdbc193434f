/*
 * Holds one run's mass difference results as parallel arrays, one row per explained multiplet, and
 * stores them in a binary file. The search hands in finished arrays through the full constructor
 * and calls Write. Readers use the path-only constructor instead: Count and GetRowByIndex call
 * Read whenever index is null, and Dispose nulls every array so that the next such call reloads
 * from disk. The protein accessors resolve a row's base peptide protein indices through the given
 * ProteinSet, and the two annotation lookups collect sorted, distinct names from those proteins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Util;
using MaxQuantPLibS.Data;
using MaxQuantPLibS.Search;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;

namespace MaxQuantPLibS.MassDiff {
    /// <summary>
    /// Results of the mass difference search of one run: unidentified multiplets (index, sorted
    /// ascending) explained as an identified base peptide plus one modification, with the mass
    /// error of that explanation, the time difference to the base and the base's MS/MS scan.
    /// Data are read from the file on first use.
    /// </summary>
    public class MassDiffIdentifications {
        /// <summary>
        /// File behind these results; Read and Write both use it, and Write replaces any file
        /// already there.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Row i of all seven arrays describes the same explained multiplet, and index must stay
        /// ascending for the binary search in GetRowByIndex.
        /// </summary>
        public int[] index;
        public ushort[] mods;
        public double[] deltaMass;
        public double[] deltaTs;
        public AndromedaPeptide[] peptide;
        public object[] fixedModifications;
        public int[] baseScanNumber;

        public MassDiffIdentifications(string path) {
            this.path = path;
        }

        /// <summary>
        /// The search uses this to hand over finished arrays ready for Write; the path-only
        /// constructor instead leaves every array null, so the first Count or lookup loads them.
        /// </summary>
        public MassDiffIdentifications(string path, int[] index, ushort[] mods, double[] deltaMass, double[] deltaTs,
            AndromedaPeptide[] peptide, object[] fixedModifications, int[] baseScanNumber) : this(path) {
            this.index = index;
            this.mods = mods;
            this.deltaMass = deltaMass;
            this.deltaTs = deltaTs;
            this.peptide = peptide;
            this.fixedModifications = fixedModifications;
            this.baseScanNumber = baseScanNumber;
        }

        public int Count {
            get {
                // A null index means nothing is loaded yet, either after the path-only constructor
                // or after Dispose.
                if (index == null) {
                    Read();
                }
                return index.Length;
            }
        }

        /// <summary>
        /// The row of a multiplet, or -1 when the search found no explanation for it.
        /// </summary>
        public int GetRowByIndex(int multipletIndex) {
            if (index == null) {
                Read();
            }
            // BinarySearch returns a negative complement when the value is absent, e.g. searching
            // 7 in {3, 5, 9} gives ~2, which is mapped to -1.
            int row = Array.BinarySearch(index, multipletIndex);
            return row < 0 ? -1 : row;
        }

        public string[] GetProteinIds(CombinedData cdata, int ind, ProteinSet proteinSet) {
            // peptide is not loaded here, so Count, GetRowByIndex or Read must already have run;
            // the protein indices of Peptide1 are turned into names one by one, in their stored
            // order.
            int[] protInds = peptide[ind].Peptide1.ProteinIndex;
            string[] result = new string[protInds.Length];
            for (int i = 0; i < result.Length; i++) {
                result[i] = proteinSet.GetName(protInds[i]);
            }
            return result;
        }

        public string[] GetProteinNames(CombinedData cdata, int ind, ProteinSet proteinSet) {
            return GetAnnotations(cdata, ind, proteinSet, true);
        }

        public string[] GetGeneNames(CombinedData cdata, int ind, ProteinSet proteinSet) {
            return GetAnnotations(cdata, ind, proteinSet, false);
        }

        private string[] GetAnnotations(CombinedData cdata, int ind, ProteinSet proteinSet, bool proteinNames) {
            // The SortedSet drops names shared by several proteins and returns the rest in sorted
            // order.
            SortedSet<string> names = new SortedSet<string>();
            foreach (string id in GetProteinIds(cdata, ind, proteinSet)) {
                Protein prot = proteinSet.Get(id);
                // Ids the ProteinSet cannot resolve are skipped rather than failing the whole row.
                if (prot == null) {
                    continue;
                }
                ProteinAnnotation ann = new ProteinAnnotation(prot.Accession, prot.Description);
                string name = proteinNames ? ann.ProteinName : ann.GeneName;
                // Empty or null names add nothing, so a row whose proteins carry no annotation
                // yields an empty array.
                if (!string.IsNullOrEmpty(name)) {
                    names.Add(name);
                }
            }
            return new List<string>(names).ToArray();
        }

        /// <summary>
        /// Layout: row count, then per row the multiplet index, modification index, mass error,
        /// time difference, base peptide, its fixed modifications and base scan number.
        /// </summary>
        public void Write() {
            if (File.Exists(path)) {
                File.Delete(path);
            }
            // The field order here must match Read exactly, and every array must be at least
            // index.Length long.
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(path)) {
                writer.Write(index.Length);
                for (int i = 0; i < index.Length; i++) {
                    writer.Write(index[i]);
                    writer.Write(mods[i]);
                    writer.Write(deltaMass[i]);
                    writer.Write(deltaTs[i]);
                    peptide[i].Write(writer);
                    // Fixed modifications go through the shared Identifications helpers so they
                    // round-trip through ReadFixedMods.
                    Identifications.WriteFixedMods(fixedModifications[i], writer);
                    writer.Write(baseScanNumber[i]);
                }
            }
        }

        /// <summary>
        /// A missing file gives an empty result.
        /// </summary>
        public void Read() {
            // With no file the arrays become empty instead of null, so Count returns 0,
            // GetRowByIndex returns -1, and later calls do not try Read again.
            if (!File.Exists(path)) {
                index = new int[0];
                mods = new ushort[0];
                deltaMass = new double[0];
                deltaTs = new double[0];
                peptide = new AndromedaPeptide[0];
                fixedModifications = new object[0];
                baseScanNumber = new int[0];
                return;
            }
            using (BinaryReader reader = FileUtils.GetBinaryReader(path)) {
                // The leading count sizes every array before the rows are read back in the order
                // Write used.
                int n = reader.ReadInt32();
                index = new int[n];
                mods = new ushort[n];
                deltaMass = new double[n];
                deltaTs = new double[n];
                peptide = new AndromedaPeptide[n];
                fixedModifications = new object[n];
                baseScanNumber = new int[n];
                for (int i = 0; i < n; i++) {
                    index[i] = reader.ReadInt32();
                    mods[i] = reader.ReadUInt16();
                    deltaMass[i] = reader.ReadDouble();
                    deltaTs[i] = reader.ReadDouble();
                    peptide[i] = new AndromedaPeptide(reader);
                    fixedModifications[i] = Identifications.ReadFixedMods(reader);
                    baseScanNumber[i] = reader.ReadInt32();
                }
            }
        }

        /// <summary>
        /// Nulls the arrays to free memory but keeps the path, so any later Count or GetRowByIndex
        /// reloads the data from the file.
        /// </summary>
        public void Dispose() {
            index = null;
            mods = null;
            deltaMass = null;
            deltaTs = null;
            peptide = null;
            fixedModifications = null;
            baseScanNumber = null;
        }
    }
}
