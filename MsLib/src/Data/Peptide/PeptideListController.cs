/*
 * Builds or reopens cached protein, peptide and modified-peptide sets, each stored in its own
 * folder under a base folder and named from a hash of a string that describes its settings. Each
 * Get*Set method works the same way: it derives the folder path, locks it, tries to open an
 * existing set, and if that fails it builds, writes and returns a new one. When a temp folder is
 * given, the set is built there and its files are then moved into the cache folder. GetData runs
 * the three kinds in order: protein set, then peptide set, then modified-peptide set.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

using BaseLibS.Util;
using BaseLibS.Mol;

using MsLib.Data.Protein;
using MsLib.Data.ModPep;
using MsLib.Search;
using MsLib.Decoy;
using MsLib.Data.Peptide;
using MsLib.Util;

namespace MsLib.Data.Peptide {
    public partial class PeptideListController {        
        /// <summary>
        /// Root folder for every cache folder produced by Encode and for the version file written
        /// by WriteVersion.
        /// </summary>
        private readonly string baseFolder;

        public PeptideListController(string baseFolder) {
            this.baseFolder = baseFolder;
        }

        /// <summary>
        /// Each of the three sets is built with its own call to GetDecoyStrategy, all from the same
        /// parameters. None of the calls is given a temp or info folder, so each set is opened or
        /// built directly in its cache folder. Each call takes and releases its own lock, so the
        /// three folders are never locked at the same time.
        /// </summary>
        public void GetData(out ProteinSet proteinSet, out PeptideSet peptideSet, out ModifiedPeptideSet modPepSet, AndromedaParams sp, int nCores, string searchFolder, bool externalCalculations) {
            proteinSet = GetProteinSet(sp.FastaFiles, sp.FastaFilesPg, ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.DisableMd5);
            peptideSet = GetPeptideSet(searchFolder, sp.FastaFiles, sp.FastaFilesPg, ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, 
                sp.Enzymes, sp.EnzymeModeEnum, sp.IndependentEnzymes, sp.MaxMissedCleavages, sp.FixedModifications, sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme,
                nCores, null, externalCalculations, sp.VariationModeEnum, sp.VariationParseRule, sp.DisableMd5);
            modPepSet = GetModPeptideSet(searchFolder, sp.FastaFiles, sp.FastaFilesPg, ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.Enzymes, sp.EnzymeModeEnum,
                sp.IndependentEnzymes, sp.MaxMissedCleavages, sp.FixedModifications,
                sp.VariableModifications, sp.MultiModifications, sp.GetLabelModifications(),
                sp.HasAdditionalVariableModifications, sp.AdditionalVariableModifications, sp.AdditionalVariableModificationProteins,
                sp.MaxPeptideMass, sp.MaxNmods,
                sp.MinPepLenNoEnzyme, sp.MaxPepLenNoEnzyme,
                nCores, null, externalCalculations, sp.VariationModeEnum, sp.VariationParseRule, sp.DisableMd5);
        }

        public ProteinSet GetProteinSet(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5) {
            // Passing no temp folder and false for keepInTmpFolder means the set is opened, or
            // else built, in the cache folder itself.
            return GetProteinSet(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, null, false, disableMd5);
        }

        public ProteinSet GetProteinSet(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string tmpFolder, bool keepInTmpFolder, bool disableMd5) {
            string proteinFolder = GetProteinPath(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, disableMd5);
            // The lock is taken before any read or write of the folder. The finally block releases
            // it on every exit, including the returns inside the try.
            LockFile lockFile = new LockFile(proteinFolder);
            lockFile.Lock();
            try {
                // Any exception while opening the existing set or copying it is swallowed. Control
                // then falls through to the build steps below, so a missing or unreadable folder
                // leads to a rebuild.
                try {
                    if (tmpFolder == null) return new ProteinSet(proteinFolder);
                    if (keepInTmpFolder) {
                        // Files ending in ".lock" are skipped, so a lock file in the cache folder
                        // is not copied into the temp folder.
                        List<string> fileInTmpFolder = Directory.GetFiles(proteinFolder).Where(file => !file.EndsWith(".lock")).ToList();
                        foreach (string file in fileInTmpFolder) {
                            FileUtils.Copy(file, tmpFolder);
                        }
                        return new ProteinSet(tmpFolder);
                    }
                } catch (Exception) {
                }
                // Without a temp folder the set is built and its index, statistics and duplicates
                // files are written straight into the cache folder.
                if (tmpFolder == null) {
                    var packed = new ProteinSet(proteinFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants);
                    packed.WriteShortIndex();
                    packed.WriteStatistics();
                    packed.WriteDuplicates();
                    // Records the version string in the base folder whenever a protein set has
                    // just been built.
                    WriteVersion();
                    return packed;
                }

                // build new ProteinSet then move
                var pset = new ProteinSet(tmpFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants);
                // Same write sequence as the in-place branch, but the files land in the temp
                // folder.
                pset.WriteShortIndex();
                pset.WriteStatistics();
                pset.WriteDuplicates();
                WriteVersion();
                if (keepInTmpFolder) {
                    // With keepInTmpFolder the caller gets the set living in the temp folder, and
                    // the cache folder is not filled.
                    return pset;
                }

                // The built set is disposed first. Its files are then moved, the temp folder is
                // removed, and a fresh set is opened from the cache folder.
                pset.Dispose();
                //move tmp to ordinary
                foreach (string f in Directory.GetFiles(tmpFolder)) {
                    FileUtils.Move(f, proteinFolder);
                }
                FileUtils.Rmdir(tmpFolder);
                return new ProteinSet(proteinFolder);
            } catch (Exception) {
            } finally {
                lockFile.Release();
            }
            // Reached only when the outer try throws, so callers such as GetData get null instead
            // of an exception.
            return null;
        }

        public string GetProteinPath(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5) {
            // Identical settings give the identical protein string, and therefore the same hashed
            // folder. This is what lets later calls reopen the cached set.
            return Encode(PeptideUtil.GetProteinString(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, disableMd5));
        }

        /// <summary>
        /// The fixed seed 7 makes the sequence of retry delays the same in every run.
        /// </summary>
        private static readonly Random randy = new Random(7);

        /// <summary>
        /// Up to 100 attempts, each preceded by a random sleep of 0 to 499 ms; an exception from
        /// the write triggers the next attempt. In the worst case the retries wait about 100 × 499
        /// ms, roughly 50 seconds, before one final unguarded write whose exception reaches the
        /// caller.
        /// </summary>
        private void WriteVersion() {
            for (int i = 0; i < 100;i++) {
                Thread.Sleep(randy.Next(500));
                try {
                    // Overwrites the file named by Suffix.ver in the base folder with the version
                    // string.
                    using (StreamWriter sw = new StreamWriter(Path.Combine(baseFolder, Suffix.ver))) {
                        sw.WriteLine(AndromedaAnalysis.andromedaVersion);
                    }
                    return;
                } catch {
                    continue;
                }
            }
            using (StreamWriter sw2 = new StreamWriter(Path.Combine(baseFolder, Suffix.ver))) {
                sw2.WriteLine(AndromedaAnalysis.andromedaVersion);
            }
        }

        public PeptideSet GetPeptideSet(string searchFolder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores, string infoFolder, bool externalCalculations, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // Overload that passes a null temp folder, so any new digest is written directly into
            // the cache folder.
            return GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, null, nCores, infoFolder, externalCalculations, variationMode, variationParseRule, disableMd5);
        }

        public PeptideSet GetPeptideSet(string searchFolder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, string tmpFolder, int nCores, string infoFolder, bool externalCalculations, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // The path includes the no-enzyme length limits even for a specific enzyme, so
            // changing them moves the cache folder although the digest below ignores them in that
            // mode.
            string peptidesPath = GetPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5);
            LockFile lockFile = new LockFile(peptidesPath);
            lockFile.Lock();
            try {
                try {
                    // Opening an existing set comes first. Any failure is only logged with
                    // Debug.WriteLine and leads to a fresh digest.
                    var packed = new PeptideSet(peptidesPath);
                    packed.Init();
                    return packed;
                } catch (Exception x1) {
                    Debug.WriteLine(x1);
                }
                if (tmpFolder == null) {
                    // For EnzymeMode.Specific the length limits are fixed at 6 and ushort.MaxValue
                    // (65535). For example, a specific digest with minPepLenNoEnzyme 8 still keeps
                    // peptides of length 6 and 7.
                    var peptideSet = ProteinUtil.Digest(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, peptidesPath,
                        enzymeMode != EnzymeMode.Specific ? minPepLenNoEnzyme : 6, enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : ushort.MaxValue, fixedMods, nCores, searchFolder,
                        infoFolder,
                        externalCalculations,
                        variationMode, variationParseRule, disableMd5);
                    peptideSet.Write();
                    peptideSet.WriteStatistics();
                    return peptideSet;
                }
                // Temp-folder variant: the same digest goes into tmpFolder and its files are moved
                // afterwards.
                var pset = ProteinUtil.Digest(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, tmpFolder,
                    enzymeMode != EnzymeMode.Specific ? minPepLenNoEnzyme : 6, enzymeMode != EnzymeMode.Specific ? maxPepLenNoEnzyme : ushort.MaxValue, fixedMods, nCores, searchFolder, infoFolder,
                    externalCalculations,
                    variationMode, variationParseRule, disableMd5);
                pset.Write();
                pset.WriteStatistics();
                // Disposed before the move; the returned set is reopened from the cache folder and
                // initialized.
                pset.Dispose();
                //move tmp to ordinary
                foreach (string f in Directory.GetFiles(tmpFolder)) {
                    FileUtils.Move(f, peptidesPath);
                }
                FileUtils.Rmdir(tmpFolder);
                var packed2 = new PeptideSet(peptidesPath);
                packed2.Init();
                return packed2;
            } catch (Exception x) {
                Debug.WriteLine(x);
                // Unlike GetProteinSet, failures here are not swallowed. They are rethrown wrapped
                // in a new exception whose message joins the original message, stack trace and
                // Data, plus the same three from the inner exception when there is one.
                string msg = "GetPeptideSet ended unexpectedly. \n" + x.Message + "\t" + x.StackTrace + "\t" + StringUtils.ToString(x.Data);
                if (x.InnerException != null) {
                    msg = msg + x.InnerException.Message + "\t" + x.InnerException.StackTrace + "\t" + StringUtils.ToString(x.InnerException.Data);
                }
                throw new Exception(msg, x);
            } finally {
                // Runs after the rethrow is prepared, so the lock is released on failure as well
                // as on success.
                lockFile.Release();
            }
        }

        public string GetPeptidePath(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // Same pattern as GetProteinPath, with the digestion settings added to the hashed
            // string.
            return Encode(PeptideUtil.GetPeptideString(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5));
        }


        public ModifiedPeptideSet GetModPeptideSet(string searchFolder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, int nCores, string infoFolder, bool externalCalculations, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // Overload with a null temp folder, so opening the existing set is tried before any
            // rebuild.
            return GetModPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, varMods, multiMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, null, nCores, infoFolder, externalCalculations, variationMode, variationParseRule, disableMd5);
        }

        /// <summary>
        /// Returns the modified peptide set for these settings.
        /// </summary>
        public ModifiedPeptideSet GetModPeptideSet(string searchFolder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, string tmpFolder, int nCores, string infoFolder, bool externalCalculations, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // Null additional-modification arrays become empty jagged arrays, so the sorting and
            // path steps below always work with arrays.
            if (addtlVarMods == null) addtlVarMods = new string[0][];
            if (addtlVarModProteins == null) addtlVarModProteins = new string[0][];
            // Sorting puts the additional modification arrays into a fixed order before the path
            // is derived, so the same settings given in another order reach the same cache folder.
            // Array.Sort works on the caller's arrays in place. It sorts jagged arrays by
            // comparing the inner arrays element by element.
            if (hasAddtlVarMods) { Array.Sort(addtlVarMods, CompareStringArrays); Array.Sort(addtlVarModProteins, CompareStringArrays); }
            // Derived after the sort, so the path reflects the sorted order.
            string modPeptidesPath = GetModPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, varMods, multiMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5);
            LockFile lockFile = new LockFile(modPeptidesPath);
            lockFile.Lock();
            try {
                try {
                    // An existing set is only opened when no temp folder is given. With a temp
                    // folder the set is always rebuilt, even if the cache folder already holds
                    // one.
                    if (tmpFolder == null) {
                        var mpset = new ModifiedPeptideSet(modPeptidesPath);
                        mpset.Init();
                        return mpset;
                    }
                } catch (Exception x1) {
                    Debug.WriteLine(x1);
                }
                if (tmpFolder == null) {
                    // Applies the variable, multi and label modifications and writes the result
                    // directly into the cache folder.
                    var off = PeptideUtil.ApplyVariableModifications(varMods, multiMods, labelMods, modPeptidesPath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme, externalCalculations, variationMode, variationParseRule, disableMd5);
                    off.Write();
                    // The statistics call receives the full settings along with the cache path.
                    // Both branches pass modPeptidesPath here, not the temp folder.
                    off.WriteStatistics(varMods, multiMods, labelMods, modPeptidesPath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);
                    return off;
                }
                // Temp-folder build. Its files are moved into the cache folder after writing and
                // disposing.
                var set = PeptideUtil.ApplyVariableModifications(varMods, multiMods, labelMods, tmpFolder, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme, externalCalculations, variationMode, variationParseRule, disableMd5);
                set.Write();
                set.WriteStatistics(varMods, multiMods, labelMods, modPeptidesPath, maxNmods, maxPeptideMass, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, nCores, searchFolder, infoFolder, fastaFiles, decoyStrategy, includeContaminants, enzymes, enzymeMode, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme);
                set.Dispose();
                //move tmp to ordinary
                foreach (string f in Directory.GetFiles(tmpFolder)) {
                    FileUtils.Move(f, modPeptidesPath);
                }
                FileUtils.Rmdir(tmpFolder);
                // Reopened from the cache folder after the move, so the returned set refers to its
                // final location.
                var moved = new ModifiedPeptideSet(modPeptidesPath);
                moved.Init();
                return moved;
            } catch (Exception) {
                // Rethrows the original exception unchanged; the finally block still releases the
                // lock.
                throw;
            }
            finally {
                lockFile.Release();
            }
        }

        public string GetModPeptidePath(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, string[] varMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5) {
            // maxNmods is appended to the descriptive string before hashing. For example, a string
            // "S" with maxNmods 5 is hashed as "S5", so a different modification limit gives a
            // different folder.
            return Encode(PeptideUtil.GetModPeptideString(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, varMods, multiMods, labelMods, hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5) + maxNmods);
        }

        /// <summary>
        /// Compares inner arrays element by element with ordinal string order, and the first
        /// difference decides. If one array is a prefix of the other, the shorter sorts first: for
        /// {"A"} against {"A","B"}, n is 1, the elements match, and 1.CompareTo(2) gives -1.
        /// </summary>
        private static int CompareStringArrays(string[] a, string[] b) {
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) {
                int c = string.CompareOrdinal(a[i], b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        private string Encode(string x) {
            // The folder name is "a" followed by the string's hash code, which can be negative. A
            // hash of -12345 gives the folder "a-12345" under the base folder.
            return baseFolder + Path.DirectorySeparatorChar + "a"+x.GetHashCode();
        }
    }
}
