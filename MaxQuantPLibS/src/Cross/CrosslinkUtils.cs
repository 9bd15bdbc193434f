/*
 * Builds a cross-link search database from a finished MaxQuant run and then searches spectra
 * against it with Andromeda. PrepareSearch reads the parameter file and picks the single parameter
 * group that has cross-link search switched on. It can collect sequences carrying a cleaved linker
 * modification from the combined results. It then writes a peptide set under combined/clsearch/pep
 * holding the linear digest plus linker singles and pairs chosen by the crosslink mode, and
 * expands that set with variable modifications into combined/clsearch/modpep. SearchFileCrosslink
 * later opens both folders for each apl file its job owns, so PrepareSearch has to run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Num;
using BaseLibS.Util;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Decoy;
using MsLib.Search;
using MsLib.Util;

namespace MaxQuantPLibS.Cross
{
    /// <summary>
    /// Has no static fields; every method passes folders and parameter objects explicitly, so
    /// separate calls share data only through files on disk.
    /// </summary>
    static class CrosslinkUtils
    {
        /// <summary>
        /// Splits the apl files among parallel jobs by striding. With jobCount 3 and jobIndex 1
        /// over 7 files, this job searches indices 1 and 4. The apar and apl arrays are indexed
        /// together, so entry i of each must describe the same file.
        /// </summary>
        internal static void SearchFileCrosslink(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, CalculationType calculationType)
        {
            // Prepares searchFolder, which each SearchFile call later hands to a
            // PeptideListController to build the protein set.
            AndromedaAnalysis.EnsureFolder(searchFolder);
            var andromedaFolder = Path.Combine(combinedFolder, "andromeda2");
            // The apar/apl pairs are read from combined/andromeda2/aplfiles.
            var folder = Path.Combine(andromedaFolder, "aplfiles");
            AndromedaAnalysis.GetAparAplFiles(folder, out var aparFilesAll, out var aplFilesAll);
            for (var i = jobIndex; i < aparFilesAll.Length; i += jobCount)
            {
                // Staggers jobs. With a positive delay, SearchFile sleeps again, so each file
                // waits twice the delay before its search starts.
                Thread.Sleep(delay);
                SearchFile(searchFolder, aparFilesAll[i], aplFilesAll[i], delay, combinedFolder);
            }
        }

        /// <summary>
        /// Loads the Andromeda parameters from the par file, then runs the overload that takes the
        /// parsed object.
        /// </summary>
        private static void SearchFile(string searchFolder, string parFile, string aplFile, int delay,
            string combinedFolder)
        {
            SearchFile(searchFolder, new AndromedaParams(parFile), aplFile, delay, combinedFolder);
        }

        private static void SearchFile(string searchFolder, AndromedaParams param, string aplFile, int delay, string combinedFolder)
        {
            // Fixed modifications are checked before any database is opened or any time is spent
            // sleeping.
            AndromedaAnalysis.CheckFixedModifications(param.FixedModifications);

            if (delay > 0)
            {
                Thread.Sleep(delay);
            }

            // The controller is rooted at searchFolder, so the protein set comes from there. The
            // peptide data comes from the clsearch folders under combinedFolder.
            var plc = new PeptideListController(searchFolder);
            GoProtein(param, aplFile, plc, combinedFolder);
        }


        /// <summary>
        /// Opens the protein set described by the parameter FASTA lists, plus the peptide and
        /// modified-peptide sets that PrepareSearch wrote, searches one apl file against them, and
        /// then disposes all three.
        /// </summary>
        private static void GoProtein(AndromedaParams sp, string aplFileName, PeptideListController plc, string combinedFolder)
        {
            var proteinSet = plc.GetProteinSet(
                FastaFileInfo.ToInfo(sp.FastaFiles),
                FastaFileInfo.ToInfo(sp.FastaFilesPg),
                ProteinUtil.GetDecoyStrategy(sp.DecoyModeEnum, sp.SpecialAas),
                sp.IncludeContaminants, sp.DisableMd5);
            var peptideSet = new PeptideSet(GetPeptideSetFolder(combinedFolder));
            // Both sets are opened from existing folders and initialised before SearchAplFile
            // reads them. If PrepareSearch has not written these folders, there is nothing to
            // load.
            peptideSet.Init();
            var modifiedPeptideSet = new ModifiedPeptideSet(GetModPeptideSetFolder(combinedFolder));
            modifiedPeptideSet.Init();

            AndromedaAnalysis.SearchAplFile(aplFileName, peptideSet, modifiedPeptideSet, sp, proteinSet, false);

            // Disposal happens only after the search returns, because SearchAplFile reads from all
            // three sets.
            proteinSet.Dispose();
            peptideSet.Dispose();
            modifiedPeptideSet.Dispose();
        }

        /// <summary>
        /// Does nothing when no group has crosslinkSearch set, and throws when more than one does.
        /// The steps depend on each other: the modification-carrying peptides feed the peptide set,
        /// and that finished set is the input for the variable-modification expansion.
        /// </summary>
        internal static void PrepareSearch(string mqparFile, string combinedFolder, int nCores, string infoFolder, string searchFolder)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var combinedData = new CombinedData(combinedFolder);

            var groupParams = mqpar.groups;
            var groupInds = GetCrosslinkGroupInds(groupParams);
            if (groupInds.Length == 0)
            {
                // No cross-link group: no clsearch folders are created or changed.
                return;
            }
            if (groupInds.Length != 1)
            {
                throw new Exception("Currently only a single parameter group with cross link search is supported.");
            }
            var ind = groupInds[0];

            var gp = groupParams[ind];
            var mode = gp.CrosslinkMode;

            // Returns null unless the mode pairs peptides that carry the cleaved linker
            // modification.
            var modPeps = GetModPeps(gp, combinedData, mqpar, nCores, infoFolder);
            var peptideSet = GetPeptideSet(mode, mqpar, combinedData, combinedFolder, modPeps, nCores, infoFolder, searchFolder, gp);
            // The peptide set returned here is already finished and written, and is reread from
            // its start for modification expansion.
            ApplyVariableModificationsCross(mqpar, gp, GetModPeptideSetFolder(combinedFolder), peptideSet, nCores, infoFolder);
        }

        /// <summary>
        /// Root of the cross-link database, combined/clsearch. FillConventionalPeptides deletes and
        /// recreates this folder.
        /// </summary>
        private static string GetCrosslinkFolder(string combinedFolder)
        {
            return Path.Combine(combinedFolder, "clsearch");
        }

        private static string GetPeptideSetFolder(string combinedFolder)
        {
            return Path.Combine(GetCrosslinkFolder(combinedFolder), "pep");
        }

        private static string GetModPeptideSetFolder(string combinedFolder)
        {
            return Path.Combine(GetCrosslinkFolder(combinedFolder), "modpep");
        }

        /// <summary>
        /// Streams every peptide pair out of peptideSet in stored order and expands it with
        /// variable, multi and label modifications. Each expanded form whose mass is at or below
        /// maxPeptideMass is fed to a ModifiedPeptideSetCreator writing temporary files named
        /// tmpModPeptides. Those files are then merged and turned into the final ModifiedPeptideSet
        /// in the same folder.
        /// </summary>
        private static void ApplyVariableModificationsCross(MaxQuantParams mqpar, GroupParams gp, string folder, PeptideSet peptideSet,
            int nCores, string infoFolder)
        {
            GetParametersModPepSet(mqpar, gp,
                out var vvMods, out var hasAddtlVarMods, out var addlVmods, out var additionalProteinIndices,
                out var vMods, out var mMods, out var lMods, out var hasDependentMods, out var dependentMods,
                out var maxMods, out var fixedMasses, out var fixedNtermMod, out var fixedCtermMod, out var maxPepMass);

            var msmc = new ModifiedPeptideSetCreator(folder, "tmpModPeptides");
            // The set was just written by GetPeptideSet, so the reader is rewound to the first
            // entry before sequential reads.
            peptideSet.PositionAt(0);
            for (long i = 0; i < peptideSet.Count; i++)
            {
                var databasePeptidePair = DatabasePeptidePair.Read(peptideSet.dataReader);
                // The loop counter i is passed as the peptide's index, so the modified forms refer
                // back to entry i of the peptide set. This is why reads must stay sequential from
                // position 0.
                var mods = databasePeptidePair.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods,
                    additionalProteinIndices, vMods, mMods, lMods, i, hasDependentMods, dependentMods, maxMods,
                    fixedMasses, fixedNtermMod, fixedCtermMod);
                // Filters by mass. With maxPeptideMass 4600, a form of 4650 is dropped even when
                // the unmodified peptide fits.
                foreach (var modPeptide in mods.Where(m => m.mass <= maxPepMass))
                {
                    msmc.Add(modPeptide);
                }
            }
            // The creator must be finished before its file names are written, because
            // ReduceTmpFilesBins reads the files listed in folder.
            msmc.Finish();
            ModPepUtil.WriteFileNames(folder, 0, msmc);

            // The file names returned from merging the temporary files are what the final set's
            // Finish consumes.
            var fileNames = ModPepUtil.ReduceTmpFilesBins(1, 1, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, folder);
            var mps = new ModifiedPeptideSet(folder);
            mps.Finish(nCores, infoFolder, fileNames);
            mps.Write();
        }

        /// <summary>
        /// Resolves the group's modification names into the argument bundle ApplyVarMods expects.
        /// Unknown variable or multi modification names throw with the name.
        /// additionalProteinIndices and addlVmods stay null unless hasAddtlVarMods is set. Missing
        /// labels give an empty label array.
        /// </summary>
        private static void GetParametersModPepSet(MaxQuantParams mqpar, GroupParams gp, out Modification[] vvMods, 
            out bool hasAddtlVarMods, out Modification[][] addlVmods,
            out int[][] additionalProteinIndices, out Modification[] vMods, out Modification[] mMods,
            out Modification2[][] lMods, out bool hasDependentMods, out Modification2[][][] dependentMods,
            out int maxMods, out Dictionary<char, double> fixedMasses, out Modification fixedNtermMod,
            out Modification fixedCtermMod, out double maxPepMass)
        {
            var mvMods = gp.variableModifications;
            var mmMods = gp.multiModifications;
            var mLabels = gp.GetLabels();
            maxMods = gp.maxNmods;
            maxPepMass = mqpar.maxPeptideMass;
            hasAddtlVarMods = gp.hasAdditionalVariableModifications;
            var mAddlVmods = gp.additionalVariableModifications;
            var mAddlVmodAas = gp.additionalVariableModificationProteins;
            var mFixedModss = gp.fixedModifications;
            // This is the MaxQuant search folder, not the clsearch folder; the protein set for
            // additional modifications is built here.
            var folder = mqpar.GetSearchFolder();
            var mFastaFiles = mqpar.FastaFiles;
            var decoyMode = mqpar.DecoyMode;
            var specialAas = mqpar.SpecialAas;
            var contaminants = mqpar.includeContamiants;
            var mDisableMd5 = mqpar.disableMd5;

            fixedMasses = MolUtil.GetConflictingModMasses(mFixedModss);
            // Fixed terminal modifications are returned through out parameters, separate from the
            // residue masses above.
            MolUtil.GetTerminalModifications(mFixedModss, out fixedNtermMod, out fixedCtermMod);

            additionalProteinIndices = null;
            vMods = new Modification[mvMods.Length];
            for (var i = 0; i < vMods.Length; i++)
            {
                if (!Tables.Modifications.ContainsKey(mvMods[i]))
                {
                    throw new Exception("Cannot find the variable modification: " + mvMods[i]);
                }
                vMods[i] = Tables.Modifications[mvMods[i]];
            }
            mMods = new Modification[mmMods.Length];
            for (var i = 0; i < mMods.Length; i++)
            {
                if (!Tables.Modifications.ContainsKey(mmMods[i]))
                {
                    throw new Exception("Cannot find the variable modification: " + mmMods[i]);
                }
                mMods[i] = Tables.Modifications[mmMods[i]];
            }
            addlVmods = null;
            var plc = new PeptideListController(folder);

            // A protein set is built only when additional variable modifications exist, because
            // only they are restricted to listed proteins. Each protein list becomes indices into
            // that set.
            if (hasAddtlVarMods)
            {
                var proteinSet = plc.GetProteinSet(mFastaFiles, new FastaFileInfo[0],
                    ProteinUtil.GetDecoyStrategy(decoyMode, specialAas), contaminants, mDisableMd5);
                additionalProteinIndices = new int[mAddlVmodAas.Length][];
                for (var i = 0; i < additionalProteinIndices.Length; i++)
                {
                    additionalProteinIndices[i] = ModPepUtil.GetProteinIndices(mAddlVmodAas[i], proteinSet);
                }
                addlVmods = new Modification[mAddlVmods.Length][];
                for (var i = 0; i < addlVmods.Length; i++)
                {
                    addlVmods[i] = new Modification[mAddlVmods[i].Length];
                    for (var j = 0; j < mAddlVmods[i].Length; j++)
                    {
                        addlVmods[i][j] = Tables.Modifications[mAddlVmods[i][j]];
                    }
                }
            }

            // With null labels, lMods is empty and the loop body never runs, so dependent
            // modifications are derived from an empty label list.
            lMods = mLabels == null ? new Modification2[0][] : new Modification2[mLabels.Length][];
            for (var i = 0; i < lMods.Length; i++)
            {
                lMods[i] = new Modification2[mLabels[i].Length];
                for (var j = 0; j < lMods[i].Length; j++)
                {
                    lMods[i][j] = new Modification2(mLabels[i][j]);
                }
            }
            // vMods come first and mMods after them, so index k in vvMods is a variable
            // modification when k < vMods.Length, and a multi modification otherwise.
            vvMods = ArrayUtils.Concat(vMods, mMods);
            (dependentMods, hasDependentMods) = AndromedaAnalysis.CreateDependentMods(lMods, vvMods);
        }

        /// <summary>
        /// Used only by the three PeptidesWithMod modes; other modes get null. It collects
        /// distinct, non-contaminant sequences of modification-specific peptides that carry at
        /// least one cleaved linker modification, then looks those sequences up in a fresh digest.
        /// </summary>
        private static DatabasePeptide[] GetModPeps(GroupParams gp, CombinedData combinedData, MaxQuantParams mqpar, int nCores, string infoFolder)
        {
            var mode = gp.CrosslinkMode;
            var hasMod = mode == CrosslinkMode.PeptidesWithModXPeptidesWithMod || mode == CrosslinkMode.PeptidesWithModXIdentifiedProteins ||
                         mode == CrosslinkMode.PeptidesWithModXAllProteins;
            DatabasePeptide[] modPeps = null;
            if (hasMod)
            {
                var clcMods = gp.crosslinkCleaveModifications;
                // These modes need at least one cleaved linker modification to select peptides.
                if (clcMods.Length == 0)
                {
                    throw new Exception("No cleaved linker modifications are specified.");
                }

                var modInds = new ushort[clcMods.Length];
                for (var i = 0; i < modInds.Length; i++)
                {
                    // Modification names are turned into table indices because ContainsMod counts
                    // modifications by index.
                    modInds[i] = Tables.Modifications[clcMods[i]].Index;
                }

                var modSeps = new HashSet<string>();
                for (var i = 0; i < combinedData.ModSpecificPeptideCount; i++)
                {
                    var modifiedPeptide = combinedData.GetModifiedPeptideAt(i, out var peptide);
                    // A peptide qualifies if any one of the listed modifications occurs at least
                    // once, and it is not a contaminant.
                    if (ContainsMod(modifiedPeptide, modInds) && !peptide.Contaminant)
                    {
                        if (!modSeps.Contains(peptide.Sequence))
                        {
                            modSeps.Add(peptide.Sequence);
                        }
                    }
                }

                modPeps = GetPeptidesWithMod(modSeps, mqpar, gp, nCores, infoFolder);
            }
            return modPeps;
        }

        /// <summary>
        /// Identified protein indices are computed only for the three modes named in hasAll. The
        /// other modes pass null together with false flags, so the identified-protein test is never
        /// reached for them. After the mode-specific singles and pairs are added, the set is
        /// finished, written with statistics, and returned.
        /// </summary>
        private static PeptideSet GetPeptideSet(CrosslinkMode mode, MaxQuantParams mqpar, CombinedData combinedData,
            string combinedFolder, IList<DatabasePeptide> modPeps, int nCores, string infoFolder, string searchFolder, GroupParams gp)
        {
            var hasAll = mode == CrosslinkMode.IdentifiedProteinsXAllProteins || mode == CrosslinkMode.IdentifiedProteinsXIdentifiedProteins ||
                         mode == CrosslinkMode.PeptidesWithModXIdentifiedProteins;
            HashSet<int> identifiedProteins = null;
            if (hasAll)
            {
                identifiedProteins = GetIdentifiedProteins(combinedData, mqpar);
            }

            // The linear digest goes in first, so every mode starts from all conventional peptides
            // before cross-link entries are appended.
            var ps = FillConventionalPeptides(combinedFolder, searchFolder, mqpar.FastaFiles, mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications, gp.minPepLenXl,
                mqpar.maxPeptideLengthForUnspecificSearch,
                nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            switch (mode)
            {
                // Both partners come from the modification-carrying peptides; no other peptides
                // are paired.
                case CrosslinkMode.PeptidesWithModXPeptidesWithMod: //only peptide dimers
                    ProcessModPepsVsModPeps(ps, modPeps, gp);
                    break;
                case CrosslinkMode.PeptidesWithModXIdentifiedProteins:
                    ProcessModPepsVsAll(ps, modPeps, identifiedProteins, true, mqpar, gp, nCores, infoFolder);
                    break;
                case CrosslinkMode.PeptidesWithModXAllProteins:
                    ProcessModPepsVsAll(ps, modPeps, identifiedProteins, false, mqpar, gp, nCores, infoFolder);
                    break;
                case CrosslinkMode.IdentifiedProteinsXIdentifiedProteins:
                    ProcessAllVsAll(mqpar, gp, ps, identifiedProteins, true, true, nCores, infoFolder);
                    break;
                case CrosslinkMode.IdentifiedProteinsXAllProteins:
                    ProcessAllVsAll(mqpar, gp, ps, identifiedProteins, true, false, nCores, infoFolder);
                    break;
                case CrosslinkMode.AllProteinsXAllProteins:
                    ProcessAllVsAll(mqpar, gp, ps, identifiedProteins, false, false, nCores, infoFolder);
                    break;
                default:
                    throw new Exception("Never get here.");
            }
            // Finish runs before Write and WriteStatistics, and the returned set is reread by
            // ApplyVariableModificationsCross.
            ps.Finish(nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore);
            ps.Write();
            ps.WriteStatistics();
            return ps;
        }

        /// <summary>
        /// Digests the FASTA files in searchFolder with minPepLenXl as the minimum length. It then
        /// wipes and recreates the clsearch tree and copies the first peptide of each digest pair
        /// into a new PeptideSet in clsearch/pep. Any earlier cross-link output under
        /// combinedFolder is lost here.
        /// </summary>
        private static PeptideSet FillConventionalPeptides(string combinedFolder, string searchFolder,
            FastaFileInfo[] fastaFiles, DecoyStrategy decoyStrategy, bool includeContaminants,
            string[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, int maxMissedCleavages, string[] fixedMods, int minPepLenXl,
            int maxPepLenNoEnzyme, int nCores, string infoFolder, CalculationType calculationType, bool useDotNetCore,
            VariationMode variationMode, string variationParseRule, bool disableMd5)
        {
            var plc = new PeptideListController(searchFolder);
            var peptideSet = plc.GetPeptideSetXl(searchFolder, fastaFiles, new FastaFileInfo[0],
                decoyStrategy, includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages,
                fixedMods, minPepLenXl, maxPepLenNoEnzyme, null, nCores, infoFolder, calculationType, useDotNetCore, variationMode, variationParseRule, disableMd5);
            // The digest is rewound before it is streamed with HasNext/Next.
            peptideSet.Reset();

            var crosslinkFolder = GetCrosslinkFolder(combinedFolder);
            // The folder is removed and rebuilt so old pep and modpep files cannot mix with the
            // new ones.
            if (Directory.Exists(crosslinkFolder))
            {
                FileUtils.Rmdir(crosslinkFolder);
            }
            Directory.CreateDirectory(crosslinkFolder);
            Directory.CreateDirectory(GetPeptideSetFolder(combinedFolder));
            Directory.CreateDirectory(GetModPeptideSetFolder(combinedFolder));

            var ps = new PeptideSet(GetPeptideSetFolder(combinedFolder));
            while (peptideSet.HasNext())
            {
                var dbpepPair = peptideSet.Next();
                // Only Peptide1 of each pair is copied into the new set.
                ps.Add(dbpepPair.Peptide1);
            }
            peptideSet.Dispose();
            return ps;
        }

        /// <summary>
        /// Returns the protein-set index of every protein id in every non-contaminant protein group
        /// of the combined results. Duplicate ids collapse in the set.
        /// </summary>
        private static HashSet<int> GetIdentifiedProteins(CombinedData cdata, MaxQuantParams mqpar)
        {
            var folder = mqpar.GetSearchFolder();
            var plc = new PeptideListController(folder);
            var proteinSet = plc.GetProteinSet(mqpar.FastaFiles, new FastaFileInfo[0],
                ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas), mqpar.includeContamiants, mqpar.disableMd5);
            var set = new HashSet<int>();
            for (var i = 0; i < cdata.ProteinGroupCount; i++)
            {
                var pg = cdata.GetProteinGroupAt(i);
                if (pg.IsContaminant)
                {
                    continue;
                }
                var proteins = pg.ProteinIds;
                foreach (var protein in proteins)
                {
                    var ind = proteinSet.GetIndex(protein);
                    set.Add(ind);
                }
            }
            return set;
        }

        /// <summary>
        /// Runs a full digest using the unspecific-search minimum and maximum lengths rather than
        /// minPepLenXl. It keeps every digest peptide whose sequence is in the given collection, in
        /// digest order.
        /// </summary>
        private static DatabasePeptide[] GetPeptidesWithMod(ICollection<string> peptides, MaxQuantParams mqpar, GroupParams gp, int nCores, string infoFolder)
        {
            var folder = mqpar.GetSearchFolder();
            var plc = new PeptideListController(folder);
            var peptideSet = plc.GetPeptideSet(folder, mqpar.FastaFiles, new FastaFileInfo[0], mqpar.GetDecoyStrategy(), mqpar.includeContamiants,
                gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes, gp.maxMissedCleavages, gp.fixedModifications, mqpar.minPeptideLengthForUnspecificSearch, mqpar.maxPeptideLengthForUnspecificSearch,
                nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            peptideSet.Reset();
            var list = new List<DatabasePeptide>();
            while (peptideSet.HasNext())
            {
                var pair = peptideSet.Next();
                var pep = pair.Peptide1;
                if (peptides.Contains(pep.Sequence))
                {
                    list.Add(pep);
                }
            }
            peptideSet.Dispose();
            return list.ToArray();
        }

        /// <summary>
        /// Every peptide gets linker singles for specificity1, and also for specificity2 when the
        /// specificity strings differ. The inner loop runs j from 0 to i, so each unordered pair
        /// and each self pair is added once. With 3 peptides that is pairs 0-0, 1-0, 1-1, 2-0, 2-1
        /// and 2-2, six calls, before the intra-protein filter. Finish2 closes the cross-link part.
        /// </summary>
        private static void ProcessModPepsVsModPeps(PeptideSet ps, IList<DatabasePeptide> peptides, GroupParams gp)
        {
            var linker = Tables.CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            for (var i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides[i];
                ps.AddCrosslinkSingle(peptide, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated,
                    specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                // This compares the strings, so the same residues in a different order count as a
                // different specificity here.
                if (!linker.Specificity1.Equals(linker.Specificity2))
                {
                    ps.AddCrosslinkSingle(peptide, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated,
                        specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                }
                for (var j = 0; j <= i; j++)
                {
                    var peptide2 = peptides[j];
                    // With the intra-protein option, pairs are kept only if the two peptides share
                    // at least one protein index.
                    if (gp.crosslinkOnlyIntraProtein && !SameProtein(peptide, peptide2))
                    {
                        continue;
                    }
                    ps.AddCrosslinkPair(peptide, peptide2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated,
                        specificity1, specificity2);
                }
            }
            ps.Finish2();
        }

        /// <summary>
        /// Returns true as soon as any protein index of p1 is also in p2. It returns false if p1
        /// has no indices.
        /// </summary>
        private static bool SameProtein(DatabasePeptide p1, DatabasePeptide p2)
        {
            foreach (var protein in p1.ProteinIndices)
            {
                if (p2.ContainsProteinIndex(protein))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs its own cross-link digest and walks it once. For each peptide it adds singles, a
        /// self pair, and pairs with every later peptide through AddAllAll. This is quadratic in
        /// the digest size. onlyIdentified1 filters the first partner and onlyIdentified2 filters
        /// the second: IdentifiedXIdentified passes true/true, IdentifiedXAll passes true/false,
        /// and AllXAll passes false/false with a null set.
        /// </summary>
        private static void ProcessAllVsAll(MaxQuantParams mqpar, GroupParams gp, PeptideSet ps, HashSet<int> identifiedProteinIndices,
            bool onlyIdentified1, bool onlyIdentified2, int nCores, string infoFolder)
        {
            var folder = mqpar.GetSearchFolder();
            var plc = new PeptideListController(folder);
            var proteinSet = plc.GetProteinSet(mqpar.FastaFiles, new FastaFileInfo[0],
                mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.disableMd5);
            var peptideSet = plc.GetPeptideSetXl(folder, mqpar.FastaFiles, new FastaFileInfo[0],
                mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes,
                gp.maxMissedCleavages, gp.fixedModifications, gp.minPepLenXl,
                mqpar.maxPeptideLengthForUnspecificSearch, null, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            peptideSet.Reset();

            var linker = Tables.CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            while (peptideSet.HasNext())
            {
                var pair = peptideSet.Next();
                var dp1 = pair.Peptide1;
                // A peptide counts as a contaminant by its first protein index only.
                var protein = proteinSet.Get(dp1.ProteinIndices[0]);
                if (protein.Contaminant)
                {
                    continue;
                }
                if (onlyIdentified1 && !Contains(dp1.ProteinIndices, identifiedProteinIndices))
                {
                    continue;
                }

                ps.AddCrosslinkSingle(dp1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity1,
                    linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                // This compares sets, so specificities with the same residues in a different order
                // count as equal.
                if (!specificity2.SetEquals(specificity1))
                {
                    ps.AddCrosslinkSingle(dp1, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated, specificity2,
                        linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                }
                // The self pair only requires the paired minimum length, minPairedPepLenXl.
                if (dp1.Sequence.Length >= gp.minPairedPepLenXl)
                {
                    ps.AddCrosslinkPair(dp1, dp1, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1,
                        specificity2);
                }
                // AddAllAll reads ahead on the same reader and restores it, so the outer loop
                // continues at the next peptide.
                AddAllAll(peptideSet, ps, proteinSet, dp1, linker, gp, specificity1, specificity2, onlyIdentified2, identifiedProteinIndices);
            }
            peptideSet.Dispose();
            ps.Finish2();
        }

        /// <summary>
        /// Pairs dp1 with each peptide after the current reader position, so each unordered pair of
        /// distinct digest entries is visited once across the outer loop. The same contaminant,
        /// identified-protein and intra-protein filters apply to the partner. When the two
        /// specificities differ, both orientations are added with the specificity order swapped as
        /// well.
        /// </summary>
        private static void AddAllAll(PeptideSet peptideSet, PeptideSet ps, ProteinSet proteinSet, DatabasePeptide dp1,
            CrossLinker linker, GroupParams gp, HashSet<char> specificity1, HashSet<char> specificity2, bool onlyIdentified2,
            HashSet<int> identifiedProteinIndices)
        {
            // Both position members are saved because the scan below moves the shared reader to
            // the end.
            var pos = peptideSet.Position;
            var position = peptideSet.position;
            while (peptideSet.HasNext())
            {
                var pair = peptideSet.Next();
                var dp = pair.Peptide1;

                var protein = proteinSet.Get(dp.ProteinIndices[0]);
                if (protein.Contaminant)
                {
                    continue;
                }
                if (onlyIdentified2 && !Contains(dp.ProteinIndices, identifiedProteinIndices))
                {
                    continue;
                }

                if (gp.crosslinkOnlyIntraProtein && !SameProtein(dp1, dp))
                {
                    continue;
                }

                // && binds tighter than ||: one peptide must reach minPepLenXl and the other
                // minPairedPepLenXl, in either order. With limits 6 and 3, lengths 7 and 4 pass,
                // but 5 and 5 fail.
                if (dp1.Sequence.Length >= gp.minPepLenXl && dp.Sequence.Length >= gp.minPairedPepLenXl ||
                    dp.Sequence.Length >= gp.minPepLenXl && dp1.Sequence.Length >= gp.minPairedPepLenXl)
                {
                    ps.AddCrosslinkPair(dp1, dp, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                    if (!specificity1.SetEquals(specificity2))
                    {
                        ps.AddCrosslinkPair(dp, dp1, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity2, specificity1);
                    }
                }

            }
            // Restoring both members puts the reader back just after dp1 for the caller's next
            // read.
            peptideSet.Position = pos;
            peptideSet.position = position;
        }

        /// <summary>
        /// First pairs the modification-carrying peptides among themselves, adding specificity1
        /// singles and pairs with j up to i. It then walks a fresh unspecific-length digest. Each
        /// non-contaminant peptide that is not among the modification-carrying peptides, and that
        /// passes the identified filter when onlyIdentified is set, gets a specificity2 single and
        /// is paired with every modification-carrying peptide.
        /// </summary>
        private static void ProcessModPepsVsAll(PeptideSet ps, IList<DatabasePeptide> peptides, HashSet<int> identifiedProteinIndices,
            bool onlyIdentified, MaxQuantParams mqpar, GroupParams gp, int nCores, string infoFolder)
        {
            var folder = mqpar.GetSearchFolder();

            var linker = Tables.CrossLinkers[gp.crossLinker];
            var specificity1 = new HashSet<char>(linker.Specificity1.ToCharArray());
            var specificity2 = new HashSet<char>(linker.Specificity2.ToCharArray());
            for (var i = 0; i < peptides.Count; i++)
            {
                var peptide = peptides[i];
                ps.AddCrosslinkSingle(peptide, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated,
                    specificity1, linker.DoesCrosslinkProteinNterm1, linker.DoesCrosslinkProteinCterm1);
                for (var j = 0; j <= i; j++)
                {
                    var peptide2 = peptides[j];
                    if (gp.crosslinkOnlyIntraProtein && !SameProtein(peptide, peptide2))
                    {
                        continue;
                    }
                    ps.AddCrosslinkPair(peptide, peptide2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated,
                    specificity1, specificity2);
                }
            }

            var plc = new PeptideListController(folder);
            var proteinSet = plc.GetProteinSet(mqpar.FastaFiles, new FastaFileInfo[0],
                mqpar.GetDecoyStrategy(), mqpar.includeContamiants, mqpar.disableMd5);
            var peptideSet = plc.GetPeptideSet(folder, mqpar.FastaFiles, new FastaFileInfo[0],
                mqpar.GetDecoyStrategy(), mqpar.includeContamiants, gp.enzymes, gp.enzymeMode, mqpar.independentEnzymes,
                gp.maxMissedCleavages, gp.fixedModifications, mqpar.minPeptideLengthForUnspecificSearch,
                mqpar.maxPeptideLengthForUnspecificSearch, nCores, infoFolder, mqpar.CalculationType, mqpar.useDotNetCore, mqpar.variationMode, mqpar.variationParseRule, mqpar.disableMd5);
            peptideSet.Reset();
            // Digest peptides whose sequence is already among the modification-carrying peptides
            // are skipped, since their pairings were added in the first loop.
            var allSequences = GetAllSequences(peptides);
            while (peptideSet.HasNext())
            {
                var pair = peptideSet.Next();
                var dp = pair.Peptide1;
                var protein = proteinSet.Get(dp.ProteinIndices[0]);
                if (protein.Contaminant)
                {
                    continue;
                }
                if (allSequences.Contains(dp.Sequence))
                {
                    continue;
                }
                if (onlyIdentified && !Contains(dp.ProteinIndices, identifiedProteinIndices))
                {
                    continue;
                }
                ps.AddCrosslinkSingle(dp, linker, gp.crosslinkMaxMonoUnsaturated, gp.crosslinkMaxMonoSaturated,
                    specificity2, linker.DoesCrosslinkProteinNterm2, linker.DoesCrosslinkProteinCterm2);
                // The null identifiedProteinIndices from PeptidesWithModXAllProteins is never
                // touched because onlyIdentified is false there.
                AddAll(ps, dp, peptides, linker, gp, specificity1, specificity2);
            }
            peptideSet.Dispose();
            ps.Finish2();
        }

        /// <summary>
        /// Collects distinct sequences; duplicates collapse.
        /// </summary>
        private static HashSet<string> GetAllSequences(IEnumerable<DatabasePeptide> peptides)
        {
            var set = new HashSet<string>();
            foreach (var peptide in peptides)
            {
                set.Add(peptide.Sequence);
            }
            return set;
        }

        /// <summary>
        /// Adds one pair of dp with each peptide, subject to the intra-protein option. When the
        /// specificities differ, a second pair is added with the peptides in reverse order while
        /// keeping specificity1 before specificity2.
        /// </summary>
        private static void AddAll(PeptideSet ps, DatabasePeptide dp, IEnumerable<DatabasePeptide> peptides, CrossLinker linker,
            GroupParams gp, HashSet<char> specificity1, HashSet<char> specificity2)
        {
            foreach (var peptide2 in peptides)
            {
                if (gp.crosslinkOnlyIntraProtein && !SameProtein(dp, peptide2))
                {
                    continue;
                }
                ps.AddCrosslinkPair(dp, peptide2, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                if (!specificity1.SetEquals(specificity2))
                {
                    ps.AddCrosslinkPair(peptide2, dp, linker, gp.crosslinkMaxDiUnsaturated, gp.crosslinkMaxDiSaturated, specificity1, specificity2);
                }
            }
        }

        /// <summary>
        /// Returns true if any index is in the set, and false for an empty index list. The set is
        /// consulted only when there is at least one index.
        /// </summary>
        private static bool Contains(IEnumerable<int> proteinIndices, HashSet<int> identifiedProteinIndices)
        {
            foreach (var ind in proteinIndices)
            {
                if (identifiedProteinIndices.Contains(ind))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true on the first modification index with a count above zero, and false for an
        /// empty index list.
        /// </summary>
        private static bool ContainsMod(ModificationSpecificPeptide modPeptide, IEnumerable<ushort> umods)
        {
            foreach (var umod in umods)
            {
                if (modPeptide.GetModCount(umod) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the positions of all groups with crosslinkSearch set, in ascending order.
        /// PrepareSearch accepts exactly zero or one of them.
        /// </summary>
        private static int[] GetCrosslinkGroupInds(IList<GroupParams> gp)
        {
            var list = new List<int>();
            for (var i = 0; i < gp.Count; i++)
            {
                if (gp[i].crosslinkSearch)
                {
                    list.Add(i);
                }
            }
            return list.ToArray();
        }

    }
}
