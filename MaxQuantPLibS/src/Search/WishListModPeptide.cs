/*
 * Holds the settings of one modified-peptide list and compares instances by a key string built
 * from those settings. Equal settings therefore give equal instances with equal hash codes, so an
 * instance can serve as a dictionary or set key. The key is the PeptideUtil mod-peptide string
 * with maxNmods appended after a '|'. CreateFile builds the list through the PeptideListController
 * in a new temporary folder taken from the parameters, and GetPath asks the same controller for
 * the list's path from the same settings.
 */
using System;
using BaseLibS.Mol;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MsLib.Data.Peptide;
using MsLib.Decoy;
using MsLib.Search;

namespace MaxQuantPLibS.Search
{
    /// <summary>
    /// Describes one modified-peptide list build by its settings; two instances with equal
    /// settings stand for the same list, so it serves as a key for building each list only once.
    /// The fasta files count by their paths.
    /// </summary>
    public class WishListModPeptide : IEquatable<WishListModPeptide>
    {
        private readonly string[] fastaFiles;
        private readonly string[] fastaFilesPg;
        private readonly DecoyStrategy decoyStrategy;
        private readonly bool includeContamiants;
        /// <summary>
        /// The arrays are stored as the caller passed them, not copied, so changing one afterwards
        /// changes the key and hash code of an instance already stored in a set or dictionary.
        /// </summary>
        private readonly string[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly bool independentEnzymes;
        private readonly int maxMissedCleavages;
        private readonly string[] fixedMods;
        private readonly string[] variableMods;
        private readonly string[] multiMods;
        private readonly string[][] labelMods;
        private readonly bool hasAddtlVarMods;
        private readonly string[][] addtlVarMods;
        private readonly string[][] addtlVarModProteins;
        private readonly double maxPeptideMass;
        private readonly int maxNmods;
        private readonly int minPepLenNoEnzyme;
        private readonly int maxPepLenNoEnzyme;
        private readonly VariationMode variationMode;
        private readonly string variationParseRule;
        private readonly bool disableMd5;

        /// <summary>
        /// Nothing is checked here; every setting is passed on unchanged later, apart from the
        /// fasta infos, which are reduced to paths.
        /// </summary>
        public WishListModPeptide(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
            bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, string[] variableMods, string[] multiMods, string[][] labelMods, bool hasAddtlVarMods,
            string[][] addtlVarMods, string[][] addtlVarModProteins, double maxPeptideMass, int maxNmods,
            int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule,
            bool disableMd5)
        {
            this.fastaFiles = FastaFileInfo.ToPaths(fastaFiles);
            this.fastaFilesPg = FastaFileInfo.ToPaths(fastaFilesPg);
            this.decoyStrategy = decoyStrategy;
            this.includeContamiants = includeContamiants;
            this.enzymes = enzymes;
            this.enzymeMode = enzymeMode;
            this.independentEnzymes = independentEnzymes;
            this.maxMissedCleavages = maxMissedCleavages;
            this.fixedMods = fixedMods;
            this.variableMods = variableMods;
            this.multiMods = multiMods;
            this.labelMods = labelMods;
            this.hasAddtlVarMods = hasAddtlVarMods;
            this.addtlVarMods = addtlVarMods;
            this.addtlVarModProteins = addtlVarModProteins;
            this.maxPeptideMass = maxPeptideMass;
            this.maxNmods = maxNmods;
            this.minPepLenNoEnzyme = minPepLenNoEnzyme;
            this.maxPepLenNoEnzyme = maxPepLenNoEnzyme;
            this.variationMode = variationMode;
            this.variationParseRule = variationParseRule;
            this.disableMd5 = disableMd5;
        }

        /// <summary>
        /// The settings string that also names the list's file; equal settings give equal strings.
        /// </summary>
        private string Key => PeptideUtil.GetModPeptideString(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants,
            enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, variableMods, multiMods, labelMods,
            hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, minPepLenNoEnzyme, maxPepLenNoEnzyme,
            variationMode, variationParseRule, disableMd5) + "|" + maxNmods;

        /// <summary>
        /// Any object that is not a WishListModPeptide, null included, is unequal; the rest go to
        /// the typed overload.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is WishListModPeptide other && Equals(other);
        }

        /// <summary>
        /// Here other == null compares references, as the class defines no == operator.
        /// </summary>
        public bool Equals(WishListModPeptide other)
        {
            if (other == null)
            {
                return false;
            }
            // The same reference skips the string work; otherwise both keys are rebuilt from all
            // settings on each call, because Key is computed and not cached.
            return ReferenceEquals(this, other) || Key == other.Key;
        }

        /// <summary>
        /// Hashes the same string that Equals compares, so equal instances always share a hash
        /// code.
        /// </summary>
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        /// <summary>
        /// Builds the modified-peptide set in a fresh temporary folder of the parameters.
        /// </summary>
        public void CreateFile(PeptideListController plc, MaxQuantParams mqpar, int nCores, string searchFolder,
            string infoFolder, bool dotNetCore, CalculationType calculationType)
        {
            // Each call takes a new temporary folder from mqpar, and the external-process flag is
            // true only for CalculationType.ExternalProcess.
            plc.GetModPeptideSet(searchFolder, fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes,
                enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, variableMods, multiMods, labelMods,
                hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme,
                maxPepLenNoEnzyme, mqpar.GetNextTempFolder(), nCores, infoFolder,
                calculationType == CalculationType.ExternalProcess, variationMode, variationParseRule, disableMd5);
        }

        /// <summary>
        /// Passes the same list settings as CreateFile, maxNmods included, without the folders,
        /// core count and process flag.
        /// </summary>
        public string GetPath(PeptideListController plc)
        {
            return plc.GetModPeptidePath(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes,
                enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, variableMods, multiMods, labelMods,
                hasAddtlVarMods, addtlVarMods, addtlVarModProteins,
                maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5);
        }
    }
}
