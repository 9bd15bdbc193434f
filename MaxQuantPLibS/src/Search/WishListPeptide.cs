/*
 * Describes one requested peptide database by its fasta files, decoy strategy, contaminant flag,
 * digestion settings, fixed modifications, variation parsing and md5 flag. It hands those settings
 * to a PeptideListController, either to build the peptide set or to ask for its path. Equals
 * compares the settings, with arrays compared element by element, and GetHashCode hashes a string
 * built from them, so instances can serve as keys in hash-based collections.
 */
using System;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Parse;
using BaseLibS.Mol;
using MaxQuantLibS.Base;
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Search;
using MsLib.Decoy;
using Utils;

namespace MaxQuantPLibS.Search
{
    class WishListPeptide
    {
        /// <summary>
        /// Fasta file paths; the FastaFileInfo constructor reduces its inputs to paths before they
        /// are stored here.
        /// </summary>
        private readonly string[] fastaFiles;
        private readonly string[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContamiants;
        private readonly string[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly bool independentEnzymes;
        private readonly VariationMode variationMode;
        private readonly string variationParseRule;
        private readonly int maxMissedCleavages;
        private readonly string[] fixedModifications;
        private readonly int minPepLenNoEnzyme;
        private readonly int maxPepLenNoEnzyme;
        private readonly bool disableMd5;

        /// <summary>
        /// The arrays are stored by reference, so changing them after construction changes what
        /// Equals and GetHashCode see.
        /// </summary>
        internal WishListPeptide(string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes,
            EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedModifications,
            int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5)
        {
            this.fastaFiles = fastaFiles;
            this.fastaFilesPg = fastaFilesPg;
            this.decoyStrategy = decoyStrategy;
            this.includeContamiants = includeContamiants;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.independentEnzymes = independentEnzymes;
            this.maxMissedCleavages = maxMissedCleavages;
            this.fixedModifications = fixedModifications;
            this.minPepLenNoEnzyme = minPepLenNoEnzyme;
            this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            this.variationMode = variationMode;
            this.variationParseRule = variationParseRule;
            this.disableMd5 = disableMd5;
        }

        /// <summary>
        /// The fasta files count by their paths.
        /// </summary>
        internal WishListPeptide(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes,
            int maxMissedCleavages, string[] fixedModifications, int minPepLenNoEnzyme, int maxPepLenNoEnzyme,
            VariationMode variationMode, string variationParseRule, bool disableMd5) : this(
            FastaFileInfo.ToPaths(fastaFiles), FastaFileInfo.ToPaths(fastaFilesPg), decoyStrategy, includeContamiants,
            enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme,
            maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5)
        {
        }

        /// <summary>
        /// Requires the exact runtime type WishListPeptide, so an instance of a derived type never
        /// compares equal; a match then defers to the typed overload.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(WishListPeptide))
            {
                return false;
            }
            return Equals((WishListPeptide)obj);
        }

        /// <summary>
        /// All fourteen settings must match. Arrays go through ArrayUtils.EqualArrays,
        /// decoyStrategy through Object.Equals, where two nulls count as equal, and
        /// variationParseRule through the static string.Equals, which also treats two nulls as
        /// equal.
        /// </summary>
        public bool Equals(WishListPeptide other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return ArrayUtils.EqualArrays(other.fastaFiles, fastaFiles)
                   && ArrayUtils.EqualArrays(other.fastaFilesPg, fastaFilesPg)
                && Object.Equals(other.decoyStrategy, decoyStrategy)
                && other.includeContamiants == includeContamiants
                && ArrayUtils.EqualArrays(other.enzymes, enzymes)
                && other.enzymeMode == enzymeMode
                && other.independentEnzymes == independentEnzymes
                && other.maxMissedCleavages == maxMissedCleavages
                && ArrayUtils.EqualArrays(other.fixedModifications, fixedModifications)
                && other.minPepLenNoEnzyme == minPepLenNoEnzyme
                && other.maxPepLenNoEnzyme == maxPepLenNoEnzyme
                && other.variationMode == variationMode
                && string.Equals(other.variationParseRule, variationParseRule)
                && other.disableMd5 == disableMd5;
        }

        /// <summary>
        /// Hashes the string that PeptideUtil.GetPeptideString builds from the stored settings
        /// rather than combining the field hashes directly.
        /// </summary>
        public override int GetHashCode()
        {
            return PeptideUtil.GetPeptideString(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode,
                independentEnzymes, maxMissedCleavages, fixedModifications, maxPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule,
                disableMd5).GetHashCode();
        }

        /// <summary>
        /// Builds the peptide set in a fresh temporary folder from mqpar and marks the build as
        /// external calculations; nCores sets the parallelism.
        /// </summary>
        /// <summary>
        /// As the other CreateFile, with the build running as separate processes when the
        /// calculation type says so.
        /// </summary>
        public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder,
            string infoFolder, bool dotNetCore, BaseLibS.Util.CalculationType calculationType)
        {
            // The external-process flag is true only for CalculationType.ExternalProcess, and each
            // call asks mqpar for its next temp folder.
            plc.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes,
                enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme,
                maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder,
                calculationType == BaseLibS.Util.CalculationType.ExternalProcess, variationMode, variationParseRule,
                disableMd5);
        }

        /// <summary>
        /// Takes the same settings as the other overload but always passes
        /// BuildType.externalCalculations instead of a flag derived from a calculation type.
        /// </summary>
        public void CreateFile(PeptideListController plc, BasicParams mqpar, int nCores, string searchFolder, string infoFolder)
        {
            plc.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder, BuildType.externalCalculations, variationMode, variationParseRule, disableMd5);
        }

        public string GetPath(PeptideListController plc)
        {
            // Passes the same settings as CreateFile but leaves out the search, temp and info
            // folders, the core count and the build mode.
            return plc.GetPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes,
                enzymeMode, independentEnzymes, maxMissedCleavages, fixedModifications, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5);
        }
    }
}
