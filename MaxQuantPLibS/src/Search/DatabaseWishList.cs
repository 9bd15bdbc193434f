/*
 * Gathers the distinct protein, peptide and modified-peptide database descriptions that a first
 * search and a main search need, all derived from the run parameters, then creates those files or
 * reports their paths. Each Add method builds one wish-list entry from its arguments and stores it
 * only when no stored entry compares equal, so repeated parameter combinations are kept once.
 * CreateProteinFilesImpl rebuilds the whole list from a parameter file on every call and uses the
 * call's index to take a strided share of the protein entries. GetPaths merges the paths of all
 * three sets into one distinct array.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Work;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MaxQuantPLibS.Search
{
    public class DatabaseWishList
    {
        /// <summary>
        /// One set per kind of database file; entries are checked with Equals against every stored
        /// entry before insertion, so identical parameter combinations from different groups or raw
        /// files collapse into one entry.
        /// </summary>
        private readonly HashSet<WishListProtein> proteins = new HashSet<WishListProtein>();
        private readonly HashSet<WishListPeptide> peptides = new HashSet<WishListPeptide>();
        private readonly HashSet<WishListModPeptide> modPeptides = new HashSet<WishListModPeptide>();

        /// <summary>
        /// Builds a protein database entry from the main and proteogenomics FASTA lists, decoy
        /// strategy, contaminant flag and checksum flag, and keeps it only if it is new.
        /// </summary>
        internal void AddProteinSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, bool disableMd5)
        {
            var p = new WishListProtein(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, disableMd5);
            if (IsNewProtein(p))
            {
                proteins.Add(p);
            }
        }

        /// <summary>
        /// Same pattern for unmodified peptide databases, whose identity also covers enzymes,
        /// missed cleavages, fixed modifications, unspecific length limits and variation settings.
        /// </summary>
        internal void AddPeptideSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode variationMode, string variationParseRule, bool disableMd5)
        {
            var p = new WishListPeptide(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, minPepLenNoEnzyme, maxPepLenNoEnzyme, variationMode, variationParseRule, disableMd5);
            if (IsNewPeptide(p))
            {
                peptides.Add(p);
            }
        }

        /// <summary>
        /// Same pattern for modified-peptide databases, which add variable, multi, label and
        /// protein-specific additional modifications plus the mass and modification-count limits.
        /// </summary>
        internal void AddModPeptideSet(FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy, bool includeContamiants, string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages,
            string[] fixedMods, string[] variableMods, string[] multiMods, string[][] labelMods, 
            bool hasAddtlVarMods, string[][] addtlVarMods, string[][] addtlVarModProteins,
            double maxPeptideMass, int maxNmods, int minPepLenNoEnzyme, int maxPepLenNoEnzyme, VariationMode mutationMode, string variationParseRule, bool disableMd5)
        {
            var p = new WishListModPeptide(fastaFiles, fastaFilesPg, decoyStrategy, includeContamiants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods, variableMods, multiMods, labelMods,
                hasAddtlVarMods, addtlVarMods, addtlVarModProteins, maxPeptideMass, maxNmods, minPepLenNoEnzyme, maxPepLenNoEnzyme, mutationMode, variationParseRule, disableMd5);
            if (IsNewModPeptide(p))
            {
                modPeptides.Add(p);
            }
        }

        /// <summary>
        /// Linear Equals scan over the stored entries; an empty set yields true, so the first entry
        /// of each kind is always accepted.
        /// </summary>
        private bool IsNewProtein(WishListProtein wlp)
        {
            foreach (WishListProtein p in proteins)
            {
                if (p.Equals(wlp))
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsNewPeptide(WishListPeptide wlp)
        {
            foreach (WishListPeptide p in peptides)
            {
                if (p.Equals(wlp))
                {
                    return false;
                }
            }
            return true;
        }

        private bool IsNewModPeptide(WishListModPeptide wlp)
        {
            foreach (WishListModPeptide p in modPeptides)
            {
                if (p.Equals(wlp))
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Passes folders, parameter file, core count and platform flags to a ProteinFileCreator;
        /// the sets held by this instance are not handed over, so the parameter file alone drives
        /// which protein files are made.
        /// </summary>
        public void CreateProteinFiles(string searchFolder, string mqparFile, int nCores, string infoFolder, CalculationType calculationType, bool dotNetCore)
        {
            ProteinFileCreator pfc = new ProteinFileCreator(infoFolder, nCores, searchFolder, mqparFile, calculationType, dotNetCore);
            pfc.Start();
        }

        /// <summary>
        /// Runs as one of nCores cooperating calls, each with its own index, and writes only the
        /// protein entries that fall on its stride.
        /// </summary>
        public static void CreateProteinFilesImpl(string searchFolder, string mqparFile, int nCores, int index)
        {
            // Staggers start-up by 100 ms per index, e.g. index 3 waits 300 ms before reading the
            // parameter file.
            Thread.Sleep(100 * index);
            MaxQuantParams par = MaxQuantParams.Read(mqparFile);
            DatabaseWishList wishList;
            wishList = new DatabaseWishList();
            // First search then main search, matching the order used elsewhere; the striding below
            // assumes every call sees the protein entries in the same order.
            wishList.AddPeptideFilesFirstSearch(par);
            wishList.AddPeptideFilesMainSearch(par);
            var peptideListController = new PeptideListController(searchFolder);
            var peptideLists = ArrayUtils.ToArray(wishList.proteins);
            // Stride example: nCores 4 and index 1 handle entries 1, 5, 9 and so on; an index at
            // or beyond the entry count does nothing.
            for (int i = index; i < peptideLists.Length; i+=nCores)
            {
                peptideLists[i].CreateFile(peptideListController, par);
            }
        }

        /// <summary>
        /// Creates the peptide and modified-peptide files; protein files are made through
        /// CreateProteinFiles, not here. Each entry gets the core count, platform flag and
        /// calculation type from the parameters.
        /// </summary>
        public void CreateFiles(string searchFolder, MaxQuantParams mqpar, int nCores, string infoFolder)
        {
            var peptideListController = new PeptideListController(searchFolder);
            foreach (var p in peptides)
            {
                p.CreateFile(peptideListController, mqpar, nCores, searchFolder, infoFolder, mqpar.useDotNetCore, mqpar.CalculationType);
            }
            foreach (var p in modPeptides)
            {
                p.CreateFile(peptideListController, mqpar, nCores, searchFolder, infoFolder, mqpar.useDotNetCore, mqpar.CalculationType);
            }
        }

        /// <summary>
        /// A set collects the paths because different entries may resolve to the same file; the
        /// returned order is not defined.
        /// </summary>
        public string[] GetPaths(string searchFolder, MaxQuantParams mqpar)
        {
            var peptideListController = new PeptideListController(searchFolder);
            HashSet<string> absPaths = new HashSet<string>();
            foreach (var p in proteins)
            {
                absPaths.Add(p.GetPath(peptideListController));
            }
            foreach (var p in peptides)
            {
                absPaths.Add(p.GetPath(peptideListController));
            }
            foreach (var p in modPeptides)
            {
                absPaths.Add(p.GetPath(peptideListController));
            }
            return ArrayUtils.ToArray(absPaths);
        }


        public void AddPeptideFilesMainSearch(MaxQuantParams mqpar)
        {
            // Main-search proteins use the configured decoy mode and include the proteogenomics
            // FASTA files.
            AddProteinSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContamiants, mqpar.disableMd5);

            foreach (GroupParams gp in mqpar.groups)
            {
                // One unmodified peptide set per label list, with that list appended to the
                // group's fixed modifications, so each labelled state gets its own digest.
                foreach (string[] modList in gp.GetLabels())
                {
                    this.AddPeptideSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
                        ArrayUtils.Concat(gp.fixedModifications, modList), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
                }
                // For multiplexed groups, if GetLabels returns two lists, three modified-peptide
                // sets are requested: one carrying both lists as label modifications and one per
                // list with that list folded into the fixed modifications and no label
                // modifications.
                if (gp.Multiplicity > 1)
                {
                    this.AddModPeptideSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
                        gp.fixedModifications, gp.variableModifications, gp.MultiModifications, gp.GetLabels(), gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
                        mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
                    foreach (string[] modList in gp.GetLabels())
                    {
                        this.AddModPeptideSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
                            ArrayUtils.Concat(gp.fixedModifications, modList), gp.variableModifications, gp.MultiModifications, new string[0][], gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
                            mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
                    }
                }
                else
                {
                    // Unlabelled groups need only one modified-peptide set with an empty label
                    // array.
                    this.AddModPeptideSet(mqpar.FastaFiles, mqpar.FastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages,
                        gp.fixedModifications, gp.variableModifications, gp.MultiModifications, new string[0][], gp.hasAdditionalVariableModifications, gp.additionalVariableModifications, gp.additionalVariableModificationProteins,
                        mqpar.maxPeptideMass, gp.maxNmods, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
                }
            }
        }

        public void AddPeptideFilesFirstSearch(MaxQuantParams mqpar)
        {
            // The first search uses only its own FASTA files, no proteogenomics files and a
            // reverted decoy database regardless of the configured decoy mode.
            AddProteinSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[0], ProteinUtil.GetDecoyStrategy(DecoyMode.Revert, mqpar.SpecialAas), mqpar.includeContamiants, mqpar.disableMd5); // decoy db first search 
            // Parameters are resolved per raw file, so several files in the same group produce
            // equal entries that the Add methods discard.
            for (int f = 0; f < mqpar.FilePaths.Length; f++)
            {
                GroupParams gp = mqpar.GetGroupParamsForFile(f);
                string[] varModsFirst = gp.variableModifications;
                // Non-specific enzyme modes drop all variable modifications for the first search;
                // otherwise an explicit first-search variable modification list replaces the
                // group's list when enabled.
                if (gp.enzymeMode != EnzymeMode.Specific)
                {
                    varModsFirst = new string[0];
                }
                else if (gp.useVariableModificationsFirstSearch)
                {
                    varModsFirst = gp.variableModificationsFirstSearch;
                }
                string[] enzymesFirstSearch = gp.enzymes;
                EnzymeMode enzymeModeFirstSearch = gp.enzymeMode;
                // Enzymes and enzyme mode can be overridden together for the first search.
                if (gp.useEnzymeFirstSearch)
                {
                    enzymesFirstSearch = gp.enzymesFirstSearch;
                    enzymeModeFirstSearch = gp.enzymeModeFirstSearch;
                }
                foreach (string[] modList in gp.GetLabels())
                {
                    // First-search peptide sets never apply sequence variation, using
                    // VariationMode.None with an empty parse rule.
                    this.AddPeptideSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[0], ProteinUtil.GetDecoyStrategy(DecoyMode.Revert, mqpar.SpecialAas), mqpar.includeContamiants, enzymesFirstSearch, enzymeModeFirstSearch, mqpar.independentEnzymes, gp.maxMissedCleavages, //decoy
                        ArrayUtils.Concat(gp.fixedModifications, modList), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, MsLib.Search.VariationMode.None, "", mqpar.disableMd5);
                }
                foreach (string[] modList in gp.GetLabels())
                {
                    // First-search modified peptides carry no multi, label or additional variable
                    // modifications and tighter limits: a maxPeptideMass of 4600 becomes 4000 and
                    // a maxNmods of 5 becomes 2, while smaller values pass through unchanged.
                    this.AddModPeptideSet(mqpar.FastaFilesFirstSearch, new FastaFileInfo[0], ProteinUtil.GetDecoyStrategy(DecoyMode.Revert, mqpar.SpecialAas), mqpar.includeContamiants, enzymesFirstSearch, enzymeModeFirstSearch, mqpar.independentEnzymes, gp.maxMissedCleavages,//decoy
                        ArrayUtils.Concat(gp.fixedModifications, modList), varModsFirst, new string[0], new string[0][], 
                        false, new string[0][], new string[0][],
                        Math.Min(4000, mqpar.maxPeptideMass), Math.Min(gp.maxNmods, 2), mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch, MsLib.Search.VariationMode.None, "", mqpar.disableMd5);
                }
            }
        }
    }
}
