/*
 * Static helpers used while building the peptide database. ApplyVariableModifications is the main
 * path: it writes two parameter files, counts peptides with GetNpep, splits the index range with
 * GetStartEnds, runs ModifyPeptides, deletes the parameter files, reduces the temporary files and
 * returns a finished ModifiedPeptideSet. MergeFilesPeptide merges two binary files of
 * DatabasePeptidePair records, each sorted by Key. GetNextPeptide buffers the reads, and Combine
 * pools the protein lists of records whose keys are equal. The Get*String methods turn input files
 * and settings into fingerprint strings, and the smaller helpers cover modification sites,
 * duplicate removal, missed-cleavage tables and choosing small temporary files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BaseLibS.Data;
using MsLib.Search;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Data.ModPep;
using BaseLibS.Util;
using MsLib.Decoy;
using MsLib.Work;

namespace MsLib.Data.Peptide
{
    public static class PeptideUtil
    {
        /// <summary>
        /// In Full enzyme mode, the fingerprint strings use these two constants in place of the
        /// no-enzyme length limits.
        /// </summary>
        public const int minPepLen = 6;
        public const int maxPepLen = 65535;


        /// <summary>
        /// Appends one encoding per file with no separator. An empty array gives an empty string.
        /// </summary>
        public static string EncodeFilenames(string[] filenames, bool disableMd5)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var filename in filenames)
            {
                sb.Append(EncodeFilename(filename, disableMd5));
            }
            return sb.ToString();
        }
        /// <summary>
        /// With disableMd5 the result depends only on the path text, through string.GetHashCode.
        /// Otherwise it is the MD5 of the file contents, so an edited file changes the result.
        /// </summary>
        public static string EncodeFilename(string filename, bool disableMd5)
        {
            return disableMd5 ? filename.GetHashCode().ToString() : FileUtils.GetMd5HashFromFile(filename);
        }

        /// <summary>
        /// Precondition: both files are sorted ascending by Key. A two-way merge then yields one
        /// sorted file in which equal keys from the two inputs become one record. The output goes
        /// to folderName/tempi&lt;index&gt;, both inputs are deleted, and the output then takes
        /// name1's path.
        /// </summary>
        public static void MergeFilesPeptide(string name1, string name2, string folderName, int index)
        {
            // Each counter is the cursor into its 2,000,000-record buffer. It starts at -1 so that
            // the first GetNextPeptide call fills the buffer.
            int eofCount1 = -1, eofCount2 = -1;
            var list1 = new List<DatabasePeptidePair>();
            var list2 = new List<DatabasePeptidePair>();
            var reader1 = FileUtils.GetBinaryReader(name1);
            var reader2 = FileUtils.GetBinaryReader(name2);
            var name = folderName + Path.DirectorySeparatorChar + "tempi" + index;
            var writer = FileUtils.GetBinaryWriter(name);
            var pep1 = GetNextPeptide(reader1, list1, ref eofCount1, 2000000);
            var pep2 = GetNextPeptide(reader2, list2, ref eofCount2, 2000000);
            try
            {
                while (true)
                {
                    if (pep1 == null && pep2 == null)
                    {
                        break;
                    }
                    if (pep1 == null)
                    {
                        pep2.Write(writer);
                        pep2 = GetNextPeptide(reader2, list2, ref eofCount2, 2000000);
                        continue;
                    }
                    if (pep2 == null)
                    {
                        pep1.Write(writer);
                        pep1 = GetNextPeptide(reader1, list1, ref eofCount1, 2000000);
                        continue;
                    }
                    // Equal keys mean the same masses, sequences and link counts. The two records
                    // are folded into pep1, their protein indices are re-sorted, and both inputs
                    // advance.
                    if (pep1.Key.Equals(pep2.Key))
                    {
                        var p = Combine(new[] { pep1, pep2 });
                        p.SortProteinIndices();
                        p.Write(writer);
                        pep1 = GetNextPeptide(reader1, list1, ref eofCount1, 2000000);
                        pep2 = GetNextPeptide(reader2, list2, ref eofCount2, 2000000);
                        continue;
                    }
                    // Otherwise the smaller key is written first, which keeps the output in
                    // ascending order.
                    if (pep1.Key.CompareTo(pep2.Key) < 0)
                    {
                        pep1.Write(writer);
                        pep1 = GetNextPeptide(reader1, list1, ref eofCount1, 2000000);
                        continue;
                    }
                    pep2.Write(writer);
                    pep2 = GetNextPeptide(reader2, list2, ref eofCount2, 2000000);
                }
            }
            catch (OutOfMemoryException)
            {
                // Running out of memory here is rethrown as a plain Exception with advice about
                // minimum peptide length. The writer and readers are only closed on the normal
                // path.
                throw new Exception("Too many positions for a peptide in the proteome. Consider increasing the minimum peptide length.");
            }
            // Every stream is closed before deletion is attempted, because a file that is still
            // open may not be deletable.
            writer.Close();
            reader1.Close();
            reader2.Close();
            // Deletion is retried every 200 ms until the file is gone, and errors are ignored.
            // This blocks for as long as the file stays locked.
            while (File.Exists(name1))
            {
                try
                {
                    File.Delete(name1);
                }
                catch (Exception)
                {
					// ignored
                }
                Thread.Sleep(200);
            }
            while (File.Exists(name2))
            {
                try
                {
                    File.Delete(name2);
                }
                catch (Exception)
                {
					// ignored
                }
                Thread.Sleep(200);
            }
            // Only succeeds once name1 no longer exists, which the loop above waits for.
            File.Move(name, name1);
        }

        /// <summary>
        /// The first element is changed in place and returned. Only the protein entries of Peptide1
        /// are appended from the later elements.
        /// </summary>
        private static DatabasePeptidePair Combine(IList<DatabasePeptidePair> peptides)
        {
            if (peptides.Count == 1)
            {
                return peptides[0];
            }
            var result = peptides[0];
            for (int i = 1; i < peptides.Count; i++)
            {
                var pep = peptides[i];
                for (int j = 0; j < pep.Peptide1.ProteinIndices.Count; j++)
                {
                    byte isMutated = pep.Peptide1.IsMutated[j];
                    string basePeptide = null;
                    // A base peptide is passed only when the entry is mutated (flag > 0) and the
                    // source has BasePeptides. In every other case null is passed.
                    if (isMutated > 0)
                    {
                        if (pep.Peptide1.BasePeptides != null)
                        {

                            basePeptide = pep.Peptide1.BasePeptides[j];
                        }
                    }
                    // Each appended entry takes its terminal flags and Proteogenomic value from
                    // the peptide it came from, not from the result.
                    result.Peptide1.AddProtein(pep.Peptide1.ProteinIndices[j], pep.Peptide1.IsProteinNterm, pep.Peptide1.IsProteinCterm,
                        isMutated, basePeptide, pep.Peptide1.Proteogenomic);
                }
            }
            return result;
        }

        /// <summary>
        /// Serves records from the list one by one and refills it in blocks of at most max. For
        /// example, with 3 records buffered, index goes 0, 1, 2. The next call finds index 3 out of
        /// range, clears the list, reads a new block and resets index to 0.
        /// </summary>
        private static DatabasePeptidePair GetNextPeptide(BinaryReader reader, IList<DatabasePeptidePair> list, ref int index, int max)
        {
            index++;
            if (index < list.Count)
            {
                return list[index];
            }
            list.Clear();
            while (list.Count < max)
            {
                var pep = DatabasePeptidePair.Read(reader);
                if (pep == null)
                {
                    break;
                }
                list.Add(pep);
            }
            if (list.Count > 0)
            {
                index = 0;
                return list[0];
            }
            // index returns to -1 and null is returned once no record could be read, and every
            // later call repeats this.
            index = -1;
            return null;
        }


        /// <summary>
        /// True if any site's residue is '-' or equals c. A modification with no sites never fits.
        /// </summary>
        internal static bool FitsTerm(Modification modification, char c)
        {
            foreach (var site in modification.Sites)
            {
                if (site.Aa == '-')
                {
                    return true;
                }
                if (site.Aa == c)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the first peptide seen for each distinct ProjectToCounts value, so peptides with
        /// the same modification counts collapse to one.
        /// </summary>
        internal static IList<ModifiedPeptide> FilterEqualMods(IEnumerable<ModifiedPeptide> peptides)
        {
            var all = new Dictionary<PeptideModificationCounts, ModifiedPeptide>();
            foreach (var peptide in peptides)
            {
                var d = peptide.modifications.ProjectToCounts();
                if (!all.ContainsKey(d))
                {
                    all.Add(d, peptide);
                }
            }
            return all.Values.ToArray();
        }
        /// <summary>
        /// Every peptide gets the same index, its own mass and the hash code of its modifications.
        /// </summary>
        internal static IList<DatabaseModifiedPeptidePair> ConvertToDatabasePeptides(IEnumerable<ModifiedPeptide> wholePeptides, long index)
        {
            var result = new List<DatabaseModifiedPeptidePair>();
            foreach (var peptide in wholePeptides)
            {
                result.Add(new DatabaseModifiedPeptidePair(index, peptide.mass, peptide.modifications.GetHashCode()));
            }
            return result;
        }

        /// <summary>
        /// Array.BinarySearch requires proteinIndices to be sorted ascending. Returns on the first
        /// index found, and an empty indices gives false.
        /// </summary>
        internal static bool ProteinMatch(IEnumerable<int> indices, int[] proteinIndices)
        {
            foreach (var index in indices)
            {
                if (Array.BinarySearch(proteinIndices, index) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Layout: an Int32 entry count, then for each entry a string array and an Int32 value. A
        /// repeated key makes Dictionary.Add throw.
        /// </summary>
        internal static Dictionary<EquatableArray<string>, int> ReadMissedCleavages(BinaryReader reader)
        {
            var size = reader.ReadInt32();
            var result = new Dictionary<EquatableArray<string>, int>();
            for (int i = 0; i < size; i++)
            {
                var key = new EquatableArray<string>((FileUtils.ReadStringArray(reader)));
                var value = reader.ReadInt32();
                result.Add(key, value);
            }
            return result;
        }

        /// <summary>
        /// Writes the layout that ReadMissedCleavages reads back.
        /// </summary>
        internal static void WriteMissedCleavages(Dictionary<EquatableArray<string>, int> x, BinaryWriter writer)
        {
            writer.Write(x.Count);
            foreach (var key in x.Keys)
            {
                FileUtils.Write(key.Array, writer);
                writer.Write(x[key]);
            }
        }

        internal static ModifiedPeptideSet ApplyVariableModifications(string[] variableMods, string[] multiMods, string[][] labelMods,
            string folder, int maxMods, double maxPepMass, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            string[] fixedMods, int nCores, string searchFolder, string infoFolder, string[] fastaFiles, string[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            bool externalCalculations, VariationMode variationMode, string variationParseRule, bool discardMd5)
        {

            // A null multiMods becomes empty, so the parameter file and the nVarMods count below
            // can use its length.
            if (multiMods == null)
            {
                multiMods = new string[0];
            }
            // Both parameter files are written into folder before ModifyPeptides starts. They are
            // deleted once wd.Start() returns.
            WriteTmpParametersPep(folder + Path.DirectorySeparatorChar + "tmpParametersPep", fixedMods, nCores, searchFolder, infoFolder,
                fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, minPepLenNoEnzyme, maxPepLenNoEnzyme,
                variationMode, variationParseRule, discardMd5);
            WriteTmpParametersModPep(folder + Path.DirectorySeparatorChar + "tmpParametersModPep", variableMods, multiMods, labelMods, maxMods, maxPepMass,
                hasAddtlVarMods, addtlVarMods, addtlVarModProteins, fixedMods, searchFolder, fastaFiles, fastaFilesPg,
                decoyStrategy, includeContaminants, discardMd5);
            var npep = GetNpep(searchFolder, infoFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, externalCalculations, variationMode, variationParseRule, nCores, discardMd5);
            // At least 1, so with no variable or multi mods the split still produces nCores
            // ranges.
            int nVarMods = Math.Max(1, variableMods.Length + multiMods.Length);
            long[] startInds, endInds;
            // Splits peptide indices [0, npep) into up to nVarMods * nCores ranges, passed in as
            // the method's nCores argument.
            GetStartEnds(out startInds, out endInds, nVarMods * nCores, npep);
            // Both arrays are passed through the same call, so start i and end i still describe
            // the same range afterwards.
            ArrayUtils.Revert(startInds);
            ArrayUtils.Revert(endInds);
            var wd = new ModifyPeptides(infoFolder, startInds, endInds, folder, externalCalculations, nCores);
            wd.Start();
            File.Delete(folder + Path.DirectorySeparatorChar + "tmpParametersPep");
            File.Delete(folder + Path.DirectorySeparatorChar + "tmpParametersModPep");
            // Uses nCores and nVarMods to reduce the temporary outputs, and the resulting names go
            // to mps.Finish.
            var tempFileNames = ModPepUtil.ReduceTmpFilesBins(nCores, nVarMods, infoFolder, externalCalculations, folder);

            var mps = new ModifiedPeptideSet(folder);
            mps.Finish(nCores, infoFolder, externalCalculations, tempFileNames);

            return mps;
        }

        /// <summary>
        /// Builds the peptide set with the same settings as the fingerprint strings and returns
        /// only its count.
        /// </summary>
        private static long GetNpep(string searchFolder, string infoFolder, string[] fastaFiles, string[] fastaFilesPg,
            DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            bool externalCalculations, VariationMode variationMode, string variationParseRule, int nCores, bool disableMd5)
        {
            var plc = new PeptideListController(searchFolder);
            var peptides = plc.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, externalCalculations, variationMode, variationParseRule, disableMd5);
            return peptides.Count;
        }

        /// <summary>
        /// Writes one value per line in a fixed order, so whatever reads this file must use that
        /// same order. A null decoyStrategy gives an empty SpecialAas line.
        /// </summary>
        private static void WriteTmpParametersPep(string filename, string[] fixedMods, int nCores, string searchFolder, string infoFolder,
            string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool discardMd5)
        {
            var sw = new StreamWriter(filename);
            sw.WriteLine(StringUtils.Concat(",", fixedMods));
            sw.WriteLine(nCores);
            sw.WriteLine(searchFolder);
            sw.WriteLine(infoFolder);
            sw.WriteLine(StringUtils.Concat(",", fastaFiles));
            sw.WriteLine(StringUtils.Concat(",", fastaFilesPg));
            sw.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            sw.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            sw.WriteLine(includeContaminants);
            sw.WriteLine(StringUtils.Concat(",", enzymes));
            sw.WriteLine(AndromedaParams.EnzymeModeToString(enzymeMode));
            sw.WriteLine(independentEnzymes);
            sw.WriteLine(AndromedaParams.VariationModeStringFromEnum(variationMode));
            sw.WriteLine(variationParseRule);
            sw.WriteLine(maxMissedCleavages);
            sw.WriteLine(minPepLenNoEnzyme);
            sw.WriteLine(maxPepLenNoEnzyme);
            sw.WriteLine(discardMd5);
            sw.Close();
        }
        /// <summary>
        /// Like WriteTmpParametersPep, one value per line in a fixed order. Variable, multi and
        /// label mods come first, and the protein and decoy fields follow.
        /// </summary>
        private static void WriteTmpParametersModPep(string filename, string[] variableMods, string[] multiMods, string[][] labelMods, int maxMods, double maxPepMass,
            bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            string[] fixedMods, string searchFolder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            bool discardMd5)
        {
            // An empty array is written as the literal line "null", the same as a null one. Nested
            // arrays are joined with ';' and ','.
            if (labelMods.Length == 0)
            {
                labelMods = null;
            }
            if (addtlVarMods.Length == 0)
            {
                addtlVarMods = null;
            }
            if (addtlVarModProteins.Length == 0)
            {
                addtlVarModProteins = null;
            }

            var sw = new StreamWriter(filename);
            sw.WriteLine(StringUtils.Concat(",", variableMods));
            sw.WriteLine(StringUtils.Concat(",", multiMods));
            sw.WriteLine(labelMods != null ? StringUtils.Concat(";", ",", labelMods) : "null");
            sw.WriteLine(maxMods);
            sw.WriteLine(maxPepMass);
            sw.WriteLine(hasAddtlVarMods);
            sw.WriteLine(addtlVarMods != null ? StringUtils.Concat(";", ",", addtlVarMods) : "null");
            sw.WriteLine(addtlVarModProteins != null ? StringUtils.Concat(";", ",", addtlVarModProteins) : "null");
            sw.WriteLine(StringUtils.Concat(",", fixedMods));
            sw.WriteLine(searchFolder);
            sw.WriteLine(StringUtils.Concat(",", fastaFiles));
            sw.WriteLine(StringUtils.Concat(",", fastaFilesPg));
            sw.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            sw.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            sw.WriteLine(includeContaminants);
            sw.WriteLine(discardMd5);
            sw.Close();
        }

        /// <summary>
        /// If count ≤ nCores, each index gets its own range of width 1, and count 0 gives empty
        /// arrays. Otherwise the ranges are near-equal and adjacent, because end i and start i+1
        /// use the same expression.
        /// </summary>
        private static void GetStartEnds(out long[] startInds, out long[] endInds, int nCores, long count)
        {
            if (count <= nCores)
            {
                startInds = new long[count];
                endInds = new long[count];
                for (int i = 0; i < count; i++)
                {
                    startInds[i] = i;
                    endInds[i] = i + 1;
                }
            }
            else
            {
                startInds = new long[nCores];
                endInds = new long[nCores];
                for (int i = 0; i < nCores; i++)
                {
                    // Math.Round rounds halves to even. With nCores 4 and count 10, starts are 0,
                    // 2, 5, 8 and ends are 2, 5, 8, 10.
                    startInds[i] = (long)Math.Round(((double)i) / nCores * count);
                    endInds[i] = (long)Math.Round((i + 1.0) / nCores * count);
                }
            }
        }

        /// <summary>
        /// Fingerprint of the protein inputs: the FASTA files, the contaminant file, the decoy
        /// strategy, the identifier parse rules and the contaminant setting, concatenated with no
        /// separators.
        /// </summary>
        public static string GetProteinString(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, bool disableMd5)
        {
            var idRules = Tables.GetIdentifierParseRules(fastaFiles);
            var idRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            var contaminantFile = FileUtils.GetContaminantFilePath();
            var contParseRule = FileUtils.GetContaminantParseRule();
            return EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5) + EncodeFilename(contaminantFile, disableMd5) +
                GetString(decoyStrategy) + StringUtils.Concat("x", idRules) + StringUtils.Concat("x", idRulesPg) + contParseRule + includeContaminants;
        }
        /// <summary>
        /// Extends the protein fingerprint with the digestion settings, the fixed mods, the length
        /// limits and the variation settings. A change to any of these gives a different string.
        /// </summary>
        public static string GetPeptideString(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5)
        {
            var idRules = Tables.GetIdentifierParseRules(fastaFiles);
            var idRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            var contaminantFile = FileUtils.GetContaminantFilePath();
            var contParseRule = FileUtils.GetContaminantParseRule();
            // In Full enzyme mode the constants minPepLen and maxPepLen are used, so the no-enzyme
            // limits do not affect the string.
            return EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5) + EncodeFilename(contaminantFile, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", idRules) + StringUtils.Concat("x", idRulesPg) + contParseRule + includeContaminants.ToString() +
                StringUtils.Concat("x", enzymes) + enzymeMode + independentEnzymes.ToString() + maxMissedCleavages +
                StringUtils.Concat("_", fixedMods) + (enzymeMode == EnzymeMode.Full ? minPepLen : minPepLenNoEnzyme) + (enzymeMode == EnzymeMode.Full ? maxPepLen : maxPepLenNoEnzyme) + AndromedaParams.VariationModeStringFromEnum(variationMode) + variationParseRule;
        }
        /// <summary>
        /// Extends the peptide fingerprint with the variable, multi and label mods and the maximum
        /// peptide mass. The additional mods and their proteins are included only when
        /// hasAddtlVarMods is set.
        /// </summary>
        public static string GetModPeptideString(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods,
            string[] varMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            double maxPeptideMass, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5)
        {
            var idRules = Tables.GetIdentifierParseRules(fastaFiles);
            var idRulesPg = Tables.GetIdentifierParseRules(fastaFilesPg);
            var contaminantFile = FileUtils.GetContaminantFilePath();
            var contParseRule = FileUtils.GetContaminantParseRule();
            var result = EncodeFilenames(fastaFiles, disableMd5) + EncodeFilenames(fastaFilesPg, disableMd5) + EncodeFilename(contaminantFile, disableMd5) + GetString(decoyStrategy) +
                StringUtils.Concat("x", idRules) + StringUtils.Concat("x", idRulesPg) + contParseRule + includeContaminants.ToString() +
                 StringUtils.Concat("x", enzymes) + enzymeMode + independentEnzymes.ToString() + maxMissedCleavages +
                StringUtils.Concat("_", fixedMods) + StringUtils.Concat("_", varMods) + StringUtils.Concat("_", multiMods) + StringUtils.Concat("_", "_", labelMods) + hasAddtlVarMods +
                 maxPeptideMass + (enzymeMode == EnzymeMode.Full ? minPepLen : minPepLenNoEnzyme) + (enzymeMode == EnzymeMode.Full ? maxPepLen : maxPepLenNoEnzyme) + AndromedaParams.VariationModeStringFromEnum(variationMode) + variationParseRule;
            if (hasAddtlVarMods)
            {
                result += StringUtils.Concat("_", addtlVarMods) + StringUtils.Concat("_", addtlVarModProteins);
            }
            return result;
        }

        /// <summary>
        /// The decoy strategy's hash code in invariant culture, or the literal "null" when there is
        /// no strategy.
        /// </summary>
        internal static string GetString(DecoyStrategy decoyStrategy)
        {
            return decoyStrategy != null ? decoyStrategy.GetHashCode().ToString(CultureInfo.InvariantCulture) : "null";
        }

        /// <summary>
        /// Sizes are ordered with ArrayUtils.Order. At most 2 * nCores indices are kept, and the
        /// count is then made even so they form pairs: nCores 4 with 11 files gives 8, and 5 files
        /// gives 4.
        /// </summary>
        internal static int[] GetSmallestFiles(int nCores, List<string> tempFileNames1)
        {
            long[] lens = GetFileSizes(tempFileNames1);
            int[] inds = ArrayUtils.Order(lens);
            
            if (inds.Length > 2 * nCores) inds = ArrayUtils.SubArray(inds, 2 * nCores); 
            if (inds.Length % 2 == 1) inds = ArrayUtils.SubArray(inds, inds.Length - 1); 
            return inds;
        }

        /// <summary>
        /// Each file is read through FileInfo.Length, so a missing file throws.
        /// </summary>
        private static long[] GetFileSizes(IList<string> tempFileNames1)
        {
            var result = new long[tempFileNames1.Count];
            for (int i = 0; i < result.Length; i++)
            {
                var fi = new FileInfo(tempFileNames1[i]);
                result[i] = fi.Length;
            }
            return result;
        }
    }
}
