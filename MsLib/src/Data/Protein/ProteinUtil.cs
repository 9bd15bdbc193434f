/*
 * Splits protein digestion into peptides across nCores workers and provides sequence and file
 * helpers used around it. Digest writes every setting to a parameter file in the work folder and
 * starts a DigestProteins job. DigestImpl reads that file back for one worker index, digests every
 * nCores-th protein and records the names of its peptide temp files in a per-index list file.
 * Digest then reads those lists in index order, deletes them and the parameter file, and finishes
 * the combined PeptideSet. The line order in WriteTmpParameters must match the reads in
 * DigestImpl.
 */
namespace MsLib.Data.Protein
{
    using BaseLibS.Mol;
    using BaseLibS.Util;
    using Data;
    using Data.Peptide;
    using Decoy;
    using MsLib;
    using MsLib.Search;
    using MsLib.Work;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public static class ProteinUtil
    {
        /// <summary>
        /// Constant seed handed to the randomizing decoy strategy, so the seed it receives is the
        /// same on every call.
        /// </summary>
        private const int proteinRandomizationSeed = 9;

        internal static PeptideSet Digest(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int missedCleavages, string folder, int minPepLen, int maxPepLen, string[] fixedMods, int nCores, string searchFolder, string infoFolder, bool externalCalculations, VariationMode variationMode, string variationParseRule, bool discardMd5)
        {
            WriteTmpParameters(TmpParameterPath(folder), fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, missedCleavages, minPepLen, maxPepLen, nCores, searchFolder, fixedMods, variationMode, variationParseRule, discardMd5);

            DigestProteins workDigest = new DigestProteins(infoFolder, nCores, folder, externalCalculations);
            workDigest.Start();
            PeptideSet ps = new PeptideSet(folder);
            // GetTmpFileNames needs a list file for every index from 0 to nCores-1, so all workers
            // must have written theirs by the time Start returns.
            ps.tempFileNames = GetTmpFileNames(folder, nCores);
            File.Delete(TmpParameterPath(folder));
            ps.Finish(nCores, infoFolder, externalCalculations);
            return ps;
        }

        /// <summary>
        /// Reads each worker's list file: a count line, then one temp file name per line. A count
        /// mismatch throws, which catches a truncated list. Names are appended in worker index
        /// order, and each list file is deleted once read.
        /// </summary>
        private static List<string> GetTmpFileNames(string folder, int nCores)
        {
            List<string> res = new List<string>();
            for (int coreIndex = 0; coreIndex < nCores; coreIndex++)
            {
                StreamReader reader = new StreamReader(TmpPeptidePath(folder, coreIndex));
                string line = reader.ReadLine();
                int count = int.Parse(line);
                int actualCount = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    res.Add(line);
                    actualCount++;
                }
                if (actualCount != count)
                {
                    throw new Exception("Wrong number of filenames.");
                }
                reader.Close();
                File.Delete(TmpPeptidePath(folder, coreIndex));
            }
            return res;
        }

        /// <summary>
        /// Writes one value per line, 17 lines in all; DigestImpl reads them back by position.
        /// Array entries are joined with commas and split on commas again, so no entry may contain
        /// a comma.
        /// </summary>
        private static void WriteTmpParameters(string filename, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContaminants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int missedCleavages, int minPepLen, int maxPepLen, int nCores, string searchFolder, string[] fixedMods, VariationMode variationMode, string variationParseRule, bool discardMd5)
        {
            StreamWriter writer = new StreamWriter(filename);
            writer.WriteLine(StringUtils.Concat(",", fastaFiles));
            writer.WriteLine(StringUtils.Concat(",", fastaFilesPg));
            writer.WriteLine(StringUtils.Concat(",", fixedMods));
            writer.WriteLine(AndromedaParams.DecoyModeStringFromStrategy(decoyStrategy));
            writer.WriteLine(AndromedaParams.VariationModeStringFromEnum(variationMode));
            writer.WriteLine(variationParseRule);
            // A null strategy, which GetDecoyStrategy returns for unhandled modes, is written as
            // an empty special amino acid line.
            writer.WriteLine(decoyStrategy != null ? decoyStrategy.SpecialAas : "");
            // Booleans are written as "True" or "False", which bool.Parse in DigestImpl accepts.
            writer.WriteLine(includeContaminants);
            writer.WriteLine(StringUtils.Concat(",", enzymes));
            writer.WriteLine(AndromedaParams.EnzymeModeToString(enzymeMode));
            writer.WriteLine(independentEnzymes);
            writer.WriteLine(missedCleavages);
            writer.WriteLine(minPepLen);
            writer.WriteLine(maxPepLen);
            writer.WriteLine(nCores);
            writer.WriteLine(searchFolder);
            writer.WriteLine(discardMd5);
            writer.Close();
        }

        /// <summary>
        /// Runs the digestion for one worker, where index lies between 0 and nCores-1. It reads the
        /// parameter file written by WriteTmpParameters, builds the protein set, enzymes and fixed
        /// modification masses, digests its share of proteins into a PeptideSet for this index, and
        /// writes the resulting temp file names to the list file for this index.
        /// </summary>
        public static void DigestImpl(int index, string folder)
        {
            double massNterm;
            double massCterm;

            StreamReader reader = new StreamReader(TmpParameterPath(folder));
            string line;
            line = reader.ReadLine().Trim();
            // An empty line gives an empty array instead of an array holding one empty string.
            string[] fastaFiles = line.Length > 0 ? line.Split(new char[] { ',' }) : new string[] { };
            line = reader.ReadLine().Trim();
            string[] fastaFilesPg = line.Length > 0 ? line.Split(new char[] { ',' }) : new string[] { };
            line = reader.ReadLine().Trim();
            string[] fixedModStrs = line.Length > 0 ? line.Split(new char[] { ',' }) : new string[] { };
            DecoyMode decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());
            VariationMode variationMode = AndromedaParams.StringToVariationMode(reader.ReadLine());
            string variationParseRule = reader.ReadLine();
            string specialAas = reader.ReadLine();
            bool includeContaminants = bool.Parse(reader.ReadLine());
            line = reader.ReadLine();
            string[] enzymes = line.Length > 0 ? line.Split(new char[] { ',' }) : new string[] { };
            line = reader.ReadLine();
            EnzymeMode enzymeMode = AndromedaParams.StringToEnzymeMode(line);
            bool independentEnzymes = bool.Parse(reader.ReadLine());
            int missedCleavages = int.Parse(reader.ReadLine());
            int minPepLen = int.Parse(reader.ReadLine());
            int maxPepLen = int.Parse(reader.ReadLine());
            int nCores = int.Parse(reader.ReadLine());
            string searchFolder = reader.ReadLine();
            bool discardMd5 = bool.Parse(reader.ReadLine());
            reader.Close();
            PeptideListController pc = new PeptideListController(searchFolder);
            DecoyStrategy decoyStrategy = GetDecoyStrategy(decoyMode, specialAas);
            ProteinSet ps = pc.GetProteinSet(fastaFiles, fastaFilesPg, decoyStrategy, includeContaminants, discardMd5);
            Enzyme[] enzs = Tables.ToEnzymes(enzymes);
            PeptideSet pcs = new PeptideSet(folder, index);
            Modification2[] fmods = Modification2.FromStrings(fixedModStrs);
            Dictionary<char, double> fixedModMasses = GetModMasses(fmods, out massNterm, out massCterm);
            // Strided split of the proteins. With nCores 4, worker 1 takes proteins 1, 5, 9 and so
            // on, so the workers cover every protein exactly once.
            for (int ind = index; ind < ps.Count; ind += nCores)
            {
                // A for-loop variable is shared by all iterations in C#, so the lambda captures
                // this per-iteration copy instead of ind.
                int proteinInd = ind;
                Protein pr = ps.Get(ind);
                // Called for each peptide the digestion produces. The names argument is ignored,
                // and the protein's decoy and proteogenomic flags and the terminal masses are
                // added to every peptide.
                Action<string, bool, bool, byte, string[], string> dm = (sequence, isNterm, isCterm, isMutated, names, basePep) => pcs.Add(sequence, proteinInd, isNterm, isCterm, isMutated, basePep, pr.Decoy, massNterm, massCterm, fixedModMasses, decoyStrategy, pr.Proteogenomic);
                pr.Digest(enzymeMode, minPepLen, maxPepLen, missedCleavages, enzs, independentEnzymes, dm, variationMode, variationParseRule, false);
            }
            pcs.Finish2();
            StreamWriter peptideFileWriter = new StreamWriter(TmpPeptidePath(folder, index));
            // The count line lets GetTmpFileNames check that the list was written in full.
            peptideFileWriter.WriteLine(pcs.tempFileNames.Count);
            foreach (string tmpFile in pcs.tempFileNames)
            {
                peptideFileWriter.WriteLine(tmpFile);
            }
            peptideFileWriter.Flush();
            peptideFileWriter.Close();
            Thread.Sleep(500);
        }

        /// <summary>
        /// Folds fixed modifications into per-residue and terminal masses. Internal modifications
        /// map each of their residues to the delta mass. N-terminal deltas are summed, as are
        /// C-terminal ones, so two N-terminal mods of 42.0 and 1.0 give nterm 43.0. Any
        /// modification that is neither internal nor N-terminal is counted as C-terminal.
        /// </summary>
        private static Dictionary<char, double> GetModMasses(IEnumerable<Modification2> fmods, out double nterm, out double cterm)
        {
            nterm = 0;
            cterm = 0;
            Dictionary<char, double> res = new Dictionary<char, double>();
            foreach (var mod in fmods)
            {
                if (mod.IsProteinTerminal)
                {
                    throw new Exception("Protein terminal fixed modifications are not supported.");
                }
                else if (mod.IsInternal)
                {
                    for (int i = 0; i < mod.AaCount; i++)
                    {
                        // One residue carrying two internal fixed modifications cannot be given a
                        // single mass, so it throws.
                        if (res.ContainsKey(mod.GetAaAt(i)))
                        {
                            throw new Exception("Conflicting fixed modifications.");
                        }
                        res.Add(mod.GetAaAt(i), mod.DeltaMass);
                    }
                }
                else if (mod.IsNterminal)
                {
                    nterm += mod.DeltaMass;
                }
                else
                {
                    cterm += mod.DeltaMass;
                }
            }
            return res;
        }

        /// <summary>
        /// True only if every character is a standard single-letter amino acid; an empty string
        /// gives true.
        /// </summary>
        internal static bool ValidSequence(string s)
        {
            foreach (char c in s)
            {
                if (AminoAcids.StandardSingleLetterAas.IndexOf(c) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Narrows a substitution to the differing region. With before "ACDEF", after "ACKEF" and
        /// pos 10, the prefix "AC" is removed and pos becomes 12. Then the suffix "EF" is removed,
        /// leaving "D" and "K". The prefix goes first, so the suffix is measured on the remainders
        /// and cannot overlap it. Identical strings become two empty strings.
        /// </summary>
        internal static void RemoveRedundantPrefixAndSuffix(ref string before, ref string after, ref int pos)
        {
            int commonPrefixLength = StringUtils.GetCommonPrefixLength(new[] { before, after });
            if (commonPrefixLength > 0)
            {
                before = before.Substring(commonPrefixLength);
                after = after.Substring(commonPrefixLength);
                pos += commonPrefixLength;
            }
            int commonSuffixLength = StringUtils.GetCommonSuffixLength(new[] { before, after });
            if (commonSuffixLength > 0)
            {
                before = before.Substring(0, before.Length - commonSuffixLength);
                after = after.Substring(0, after.Length - commonSuffixLength);
            }
        }

        /// <summary>
        /// Returns -1 when no character is a digit; char.IsDigit also accepts non-ASCII Unicode
        /// decimal digits.
        /// </summary>
        internal static int GetFirstDigitPosition(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsDigit(s[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scans from the end and returns -1 when there is no digit.
        /// </summary>
        internal static int GetLastDigitPosition(string s)
        {
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(s[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Translates in reading frame 0. An 8-base input runs the loop for i = 0 and 3, so the
        /// last two bases are ignored. Translation stops at the first stop codon, which is left
        /// out. Codons missing from the table, including those with lowercase letters, become 'X'
        /// with codon index 0.
        /// </summary>
        internal static string Translate(string baseSequence, out byte[] codonInds)
        {
            List<char> translatedSeqList = new List<char>();
            List<byte> codonIndList = new List<byte>();
            for (int i = 0; i < baseSequence.Length - 2; i += 3)
            {
                string codon = baseSequence.Substring(i, 3);
                if (AminoAcids.CodonToAa.ContainsKey(codon))
                {
                    char aa = AminoAcids.CodonToAa[codon];
                    byte codonInd = AminoAcids.CodonToInd[codon];
                    if (aa == '*')
                    {
                        break;
                    }
                    translatedSeqList.Add(aa);
                    codonIndList.Add(codonInd);
                }
                else
                {
                    translatedSeqList.Add('X');
                    codonIndList.Add(0);
                }
            }
            codonInds = codonIndList.ToArray();
            return new string(translatedSeqList.ToArray());
        }

        internal static string TmpParameterPath(string folder)
        {
            return Path.Combine(folder, "tmpParameters");
        }

        /// <summary>
        /// One list file per worker index: tmpPeptideFiles0, tmpPeptideFiles1 and so on.
        /// </summary>
        internal static string TmpPeptidePath(string folder, int index)
        {
            return Path.Combine(folder, "tmpPeptideFiles" + index);
        }

        /// <summary>
        /// Returns null for any mode not handled by the switch; WriteTmpParameters and DigestImpl
        /// both allow for a null strategy.
        /// </summary>
        public static DecoyStrategy GetDecoyStrategy(DecoyMode decoyMode, string specialAas)
        {
            switch (decoyMode)
            {
                case DecoyMode.Randomize:
                    return new DecoyStrategyRandomize(specialAas, proteinRandomizationSeed);
                case DecoyMode.Revert:
                    return new DecoyStrategyRevert(specialAas);
                case DecoyMode.Reward:
                    return new DecoyStrategyReward(specialAas);
            }
            return null;
        }

        /// <summary>
        /// Samples the sequence lines, skipping blank lines and lines starting with '#' or '&gt;',
        /// until more than 1000 characters are gathered. It returns true if all of them are in A,
        /// C, G, T, U or N. Whole lines are appended, so the sample can pass 1000. A file with no
        /// sequence lines gives true.
        /// </summary>
        internal static bool CheckIfCodons(string fastaFileName)
        {
            StreamReader reader = new StreamReader(fastaFileName);
            string line;
            StringBuilder faString = new StringBuilder();
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith(">"))
                {
                    continue;
                }
                faString.Append(line.Trim().ToUpper());
                if (faString.Length > 1000)
                {
                    break;
                }
            }
            reader.Close();
            HashSet<char> nucleotides = new HashSet<char>() { 'A', 'C', 'G', 'T', 'U', 'N' };
            string s = faString.ToString().ToUpper();
            foreach (char c in s)
            {
                if (!nucleotides.Contains(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the index of the smallest non-null string under invariant-culture comparison, or
        /// -1 if the list is empty or all null. Ties keep the earliest index because only a
        /// strictly smaller string replaces the minimum.
        /// </summary>
        internal static int GetSmallestInd(IList<string> strings)
        {
            int ind = -1;
            string minString = null;
            for (int i = 0; i < strings.Count; i++)
            {
                if (strings[i] == null)
                {
                    continue;
                }
                if (minString == null)
                {
                    minString = strings[i];
                    ind = i;
                }
                else
                {
                    if (String.Compare(strings[i], minString, StringComparison.InvariantCulture) < 0)
                    {
                        minString = strings[i];
                        ind = i;
                    }
                }
            }
            return ind;
        }

        /// <summary>
        /// Reads one protein record in the order name, length, decoy flag, file position. At end of
        /// stream, including a record cut short, it returns a null name and maximum values, so the
        /// position sorts after every real record.
        /// </summary>
        internal static void Read(BinaryReader reader, out long proteinFilePos, out int proteinLength, out bool proteinDecoy, out string proteinName)
        {
            try
            {
                proteinName = reader.ReadString();
                proteinLength = reader.ReadInt32();
                proteinDecoy = reader.ReadBoolean();
                proteinFilePos = reader.ReadInt64();
            }
            catch (EndOfStreamException)
            {
                proteinFilePos = long.MaxValue;
                proteinLength = int.MaxValue;
                proteinDecoy = false;
                proteinName = null;
            }
        }
    }
}
