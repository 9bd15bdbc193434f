/*
 * Runs peptide database searches over peak-list files and later assembles proteins from the stored
 * results. The job entry points read a table of peak-list and parameter file pairs and take every
 * jobCount-th pair. For each pair they load the protein, peptide and modified-peptide sets. They
 * then sweep spectra, which must come in ascending precursor mass, against modified peptides read
 * in mass order. Each spectrum is scored against the peptides inside its tolerance window, and the
 * result lines are buffered into a result file named after the peak-list file. Afterwards the
 * result files can be read back into a protein-to-peptide table, proteins with identical or subset
 * peptide lists are merged, and a tab-separated protein summary is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Util;

namespace MsLib.Search
{
    public static partial class AndromedaAnalysis
    {
        /// <summary>
        /// Expected value on the first line of a search folder's version file; CheckSearchFolder
        /// deletes any folder whose version file holds a different number or none.
        /// </summary>
        public static int andromedaVersion = 23;
        public static int andromedaCacheSize = 350000;

        /// <summary>
        /// Job entry point: reads the pairs listed in the andromeda subfolder of combinedFolder and
        /// handles only indices jobIndex, jobIndex + jobCount, and so on. For example, jobIndex 1
        /// with jobCount 3 searches pairs 1, 4, 7.
        /// </summary>
        public static void SearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, bool firstSearch, bool externalCalculations)
        {
            EnsureFolder(searchFolder);
            string[] parFiles, aplFiles;
            string aplFolder = Path.Combine(combinedFolder, "andromeda");
            string aplfile = Path.Combine(aplFolder, "aplfiles");

            // Pairs come back in SortAplFiles order, so each job's share depends on that order and
            // not on line order in the list file.
            GetAparAplFiles(aplfile, out parFiles, out aplFiles);

            for (int i = jobIndex; i < parFiles.Length; i += jobCount)
            {
                // Waits before each pair; the overload taking AndromedaParams waits again when
                // delay is positive, so each file is preceded by two waits.
                Thread.Sleep(delay);
                SearchFile(searchFolder, parFiles[i], aplFiles[i], delay, firstSearch, externalCalculations);
            }
        }

        /// <summary>
        /// Same round-robin split as SearchFile, but over the pairs in the secpepFiles list, and
        /// always with firstSearch false, so the 3800 mass cap in the loops never applies.
        /// </summary>
        public static void SecpepSearchFile(string searchFolder, string combinedFolder, int jobIndex, int jobCount, int delay, bool externalCalculations)
        {
            List<string> aplFiles, parFiles;
            ReadSecpepAplFiles(combinedFolder, out aplFiles, out parFiles);

            for (int i = jobIndex; i < parFiles.Count; i += jobCount)
            {
                Thread.Sleep(delay);
                SearchFile(searchFolder, parFiles[i], aplFiles[i], delay, false, externalCalculations);
            }
        }

        public static void EnsureFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Parses the parameter file into AndromedaParams and delegates the search.
        /// </summary>
        public static void SearchFile(string searchFolder, string parFile, string aplFile, int delay, bool firstSearch, bool externalCalculations)
        {
            var param = new AndromedaParams(parFile);
            SearchFile(searchFolder, param, aplFile, delay, firstSearch, externalCalculations);
        }

        public static void SearchFileCrosslink(string folder, string parFile, string aplFile, int delay, bool externalCalculations)
        {
        }

        /// <summary>
        /// Validates fixed modifications before any sleep or data loading, so a bad configuration
        /// fails fast, before the peptide lists for searchFolder are opened.
        /// </summary>
        public static void SearchFile(string searchFolder, AndromedaParams param, string aplFile, int delay, bool firstSearch, bool externalCalculations)
        {
            CheckFixedModifications(param.FixedModifications);
            if (delay > 0)
            {
                Thread.Sleep(delay);
            }
            var plc = new PeptideListController(searchFolder);
            GoProtein(param, aplFile, plc, firstSearch, searchFolder, externalCalculations);
        }

        /// <summary>
        /// Rejects configurations where one amino acid receives more than one fixed modification.
        /// Every site of every named modification goes into a single dictionary keyed by residue.
        /// </summary>
        public static void CheckFixedModifications(IEnumerable<string> fixedModifications)
        {
            var dict = new Dictionary<char, Modification2>();
            foreach (string modName in fixedModifications)
            {
                var mod = new Modification2(modName);
                for (int i = 0; i < mod.AaCount; i++)
                {
                    char c = mod.GetAaAt(i);
                    // A modification that lists the same residue twice also ends up here, and the
                    // message then names it twice.
                    if (dict.ContainsKey(c))
                    {
                        throw new Exception("There are two fixed modifications for amino acid " + c + ", " + dict[c].Name + " and " + mod.Name + ". This is not supported");
                    }
                    dict.Add(c, mod);
                }
            }
        }

        /// <summary>
        /// Leaves a missing folder alone. An existing folder is removed entirely when its version
        /// file is absent or does not hold andromedaVersion, so stale search data is rebuilt.
        /// </summary>
        public static void CheckSearchFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            string verFile = Path.Combine(folder, Suffix.ver);
            if (!File.Exists(verFile) || WrongVersion(verFile))
            {
                FileUtils.Rmdir(folder);
            }
        }

        /// <summary>
        /// Only the first line is read. An empty file gives a null line, TryParse fails, and the
        /// version counts as wrong.
        /// </summary>
        private static bool WrongVersion(string file)
        {
            var reader = new StreamReader(file);
            string line = reader.ReadLine();
            int ver;
            bool parsable = Int32.TryParse(line, out ver);
            reader.Close();
            return (!(parsable && ver == andromedaVersion));
        }
        /// <summary>
        /// Loads the protein, peptide and modified-peptide sets through the controller, searches
        /// the peak-list file against them, then disposes all three sets. If the search throws, the
        /// disposals are not reached.
        /// </summary>
        public static void GoProtein(AndromedaParams sp, string aplFileName,
                                            PeptideListController plc, bool firstSearch, string searchFolder, bool externalCalculations)
        {
            ProteinSet proteinSet;
            PeptideSet peptideSet;
            ModifiedPeptideSet modifiedPeptideSet;
            plc.GetData(out proteinSet, out peptideSet, out modifiedPeptideSet, sp, 1, searchFolder, externalCalculations);

            SearchAplFile(aplFileName, peptideSet, modifiedPeptideSet, sp, proteinSet, firstSearch);
            proteinSet.Dispose();
            peptideSet.Dispose();
            modifiedPeptideSet.Dispose();
        }

        /// <summary>
        /// Writes the result file for one peak-list file. It builds the label, variable and
        /// dependent modification tables and the caches, then picks the Da or ppm sweep from the
        /// tolerance unit. Result lines collect in a buffer that the sweeps flush every maxLen
        /// lines, and the rest is flushed here at the end.
        /// </summary>
        public static void SearchAplFile(string name, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, bool firstSearch)
        {
            // The result path swaps everything after the last dot for Suffix.res. A name with no
            // dot makes Substring throw before the writer is created.
            string resultName = name.Substring(0, name.LastIndexOf('.')) + Suffix.res;
            var writer = new StreamWriter(resultName);
            var buffer = new List<string>();
            AplParser aplParser = null;
            bool empiricalCorrection = sp.EmpiricalCorrection;
            try
            {
                // These two header lines are skipped by FillP2PTable when results are read back,
                // so their prefixes must stay as they are. ResParser takes the fixed modifications
                // from the first line.
                writer.WriteLine("FixedMods=" + StringUtils.Concat(",", sp.FixedModifications));
                writer.WriteLine("AllIonFrag=" + sp.AllIonFragmentation);

                string[][] labelModsStr = sp.LabelModifications;
                // One row per label state, each holding that state's label modifications; with no
                // label configuration the array is empty and later loops over label states do
                // nothing.
                var lMods = labelModsStr == null ? new Modification2[0][] : new Modification2[labelModsStr.Length][];
                for (int i = 0; i < lMods.Length; i++)
                {
                    lMods[i] = new Modification2[labelModsStr[i].Length];
                    for (int j = 0; j < lMods[i].Length; j++)
                    {
                        lMods[i][j] = new Modification2(labelModsStr[i][j]);
                    }
                }
                Dictionary<char, double>[] lmodShifts = null;
                // Residue-to-mass-shift maps per label state, built only for all-ion fragmentation
                // with at least two label states; otherwise null is passed down.
                if (sp.AllIonFragmentation && lMods.Length > 1)
                {
                    lmodShifts = new Dictionary<char, double>[lMods.Length];
                    for (int i = 0; i < lmodShifts.Length; i++)
                    {
                        lmodShifts[i] = new Dictionary<char, double>();
                        foreach (Modification2 lmod in lMods[i])
                        {
                            for (int j = 0; j < lmod.AaCount; j++)
                            {
                                // Dictionary.Add throws if two labels in one state cover the same
                                // residue.
                                lmodShifts[i].Add(lmod.GetAaAt(j), lmod.DeltaMass);
                            }
                        }
                    }
                }
                Modification[] vmods = Tables.FromStrings(sp.VariableModifications);
                Modification[] mmods = Tables.FromStrings(sp.MultiModifications);
                // The variable and multi modifications are treated as one pool; a mod listed in
                // both appears twice.
                Modification[] allVmods = ArrayUtils.Concat(vmods, mmods);
                bool hasDependentMods;
                // Per label state and label, the variable mods that can sit on the same site as
                // the label; the flag reports whether any such list is non-empty.
                Modification2[][][] dependentMods = CreateDependentMods(lMods, allVmods, out hasDependentMods);
                bool hasAddVmods = sp.HasAdditionalVariableModifications;
                Modification[] allVmods2 = null;
                bool hasAllDependentMods = false;
                Modification2[][][] allDependentMods = null;
                // The additional variable modifications get a second, larger pool with its own
                // dependent-mod table. Without them both stay null and the flag stays false.
                if (hasAddVmods)
                {
                    allVmods2 = ArrayUtils.Concat(allVmods, Tables.FromStrings(sp.AdditionalVariableModifications));
                    allDependentMods = CreateDependentMods(lMods, allVmods2, out hasAllDependentMods);
                }

                // Two caches share the CacheSize limit. The thread-safe one holds mass lists and
                // the plain one holds peptide pairs; both live only for this one file.
                var peptideCache = new ThreadSafeCache<MassListKey, MassListValue> { MaxEntries = sp.CacheSize };
                Dictionary<char, double> fixedMasses = MolUtil.GetConflictingModMasses(sp.FixedModifications);
                char[] fixedMassesAas = fixedMasses.Keys.ToArray();
                Array.Sort(fixedMassesAas);
                // The fixed masses become two parallel arrays ordered by residue. For example,
                // keys {M, C} become ['C','M'], with each residue's mass at the same index.
                double[] fixedMasses2 = new double[fixedMassesAas.Length];
                for (int i = 0; i < fixedMasses2.Length; i++)
                {
                    fixedMasses2[i] = fixedMasses[fixedMassesAas[i]];
                }
                Modification fixedNtermMod;
                Modification fixedCtermMod;
                // Terminal fixed modifications are pulled out separately because they attach to
                // peptide ends, not to residues.
                MolUtil.GetTerminalModifications(sp.FixedModifications, out fixedNtermMod, out fixedCtermMod);
                Enzyme[] enzymes = Tables.ToEnzymes(sp.Enzymes);
                EnzymeMode enzymeMode = sp.EnzymeModeEnum;

                aplParser = new AplParser();
                aplParser.Reset(name);

                // With no spectra, the result file keeps only its two header lines; the finally
                // block still closes the writer.
                if (!aplParser.HasNext())
                {
                    return;
                }

                // A crosslink name that is null, empty or only whitespace means no cross-linker.
                // Any other name is looked up after trimming.
                CrossLinker crossLinker = null;
                string crosslink = sp.Crosslink;
                if (crosslink != null)
                {
                    crosslink = crosslink.Trim();
                }
                if (!String.IsNullOrEmpty(crosslink))
                {
                    crossLinker = Tables.CrossLinkers[crosslink];
                }

                // Number of buffered result lines that triggers a flush to the writer during the
                // sweep.
                int maxLen = 10000;
                var modifiedPeptides = new LinkedList<DatabaseModifiedPeptidePair>();
                var peptideCache2 = new Cache<long, DatabasePeptidePair> {MaxEntries = sp.CacheSize};
                // The unit comparison ignores case. Any unit other than ppm, including an empty
                // one, selects the Da sweep, which scales tolerance by charge.
                bool useppm = sp.PeptideMassTolUnit.ToLower().Equals("ppm");
                if (useppm)
                {
                    LoopPpm(aplParser, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp, proteinSet, lMods, allVmods, hasDependentMods, dependentMods, hasAddVmods, allVmods2, hasAllDependentMods, allDependentMods, lmodShifts, peptideCache2, peptideCache, enzymes, enzymeMode, sp.IndependentEnzymes, empiricalCorrection, fixedMassesAas, fixedMasses2, fixedNtermMod, fixedCtermMod, 2, buffer, writer, maxLen, crossLinker);
                }
                else
                {
                    LoopDa(aplParser, peptideSet, name, firstSearch, modifiedPeptides, modifiedPeptideSet, sp, proteinSet, lMods, allVmods, hasDependentMods, dependentMods, hasAddVmods, allVmods2, hasAllDependentMods, allDependentMods, lmodShifts, peptideCache2, peptideCache, enzymes, enzymeMode, sp.IndependentEnzymes, empiricalCorrection, fixedMassesAas, fixedMasses2, fixedNtermMod, fixedCtermMod, 2, buffer, writer, maxLen, crossLinker);
                }
                // Writes lines still buffered below the maxLen threshold when the sweep returns.
                WriteBuffer(writer, buffer);
                aplParser.Close();
                writer.Close();
            }
            finally
            {
                aplParser?.Close();
                writer.Close();
            }
        }

        /// <summary>
        /// Builds one array of dependent variable mods per label, indexed [label state][label], and
        /// sets hasDependentMods as soon as any array is non-empty. With no label states the result
        /// is empty and the flag is false.
        /// </summary>
        public static Modification2[][][] CreateDependentMods(IList<Modification2[]> lMods, Modification[] vMods, out bool hasDependentMods)
        {
            hasDependentMods = false;
            var result = new Modification2[lMods.Count][][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Modification2[lMods[i].Length][];
                for (int j = 0; j < result[i].Length; j++)
                {
                    result[i][j] = CreateDependentMods(lMods[i][j], vMods);
                    if (result[i][j].Length != 0)
                    {
                        hasDependentMods = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks run in order: isotopic labels never get dependents, then C-terminal, then
        /// N-terminal. A label flagged as both terminals gets only the C-terminal list. Otherwise
        /// the internal mods on the label's first residue are used, and a label with no residues
        /// gets none.
        /// </summary>
        private static Modification2[] CreateDependentMods(Modification2 labelMod, IEnumerable<Modification> varMods)
        {
            if (labelMod.IsIsotopicLabel)
            {
                return new Modification2[0];
            }
            if (labelMod.IsCterminal)
            {
                return GetCterminalMods(varMods);
            }
            if (labelMod.IsNterminal)
            {
                return GetNterminalMods(varMods);
            }
            if (labelMod.AaCount > 0)
            {
                return GetInternalMods(varMods, labelMod.GetAaAt(0));
            }
            return new Modification2[0];
        }

        /// <summary>
        /// Keeps internal, non-isotopic variable mods whose sites include residue aa; each is
        /// wrapped in a new Modification2.
        /// </summary>
        private static Modification2[] GetInternalMods(IEnumerable<Modification> varMods, char aa)
        {
            var list = new List<Modification2>();
            foreach (Modification mod in varMods)
            {
                if (mod.IsInternal && Contains(mod.Sites, aa) && !mod.IsIsotopicMod)
                {
                    list.Add(new Modification2(mod));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Linear scan; true as soon as any site's residue equals aa.
        /// </summary>
        private static bool Contains(IEnumerable<ModificationSite> sites, char aa)
        {
            foreach (ModificationSite site in sites)
            {
                if (site.Aa == aa)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects every N-terminal variable mod, whatever residue it allows.
        /// </summary>
        private static Modification2[] GetNterminalMods(IEnumerable<Modification> varMods)
        {
            var list = new List<Modification2>();
            foreach (Modification mod in varMods)
            {
                if (mod.IsNterminal)
                {
                    list.Add(new Modification2(mod));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Collects every C-terminal variable mod, whatever residue it allows.
        /// </summary>
        private static Modification2[] GetCterminalMods(IEnumerable<Modification> varMods)
        {
            var list = new List<Modification2>();
            foreach (Modification mod in varMods)
            {
                if (mod.IsCterminal)
                {
                    list.Add(new Modification2(mod));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Merge-style sweep of two ascending streams, spectra by precursor mass and modified
        /// peptides by mass. A linked list keeps the peptides within mass ± dx of the current
        /// spectrum. When a peptide heavier than mass + dx arrives, the current spectrum is
        /// complete: it is scored, the next spectrum is read, and peptides below its window are
        /// evicted.
        /// </summary>
        private static void LoopDa(AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch, LinkedList<DatabaseModifiedPeptidePair> modifiedPeptides, ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool empiricalCorrection, char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, List<string> buffer, TextWriter writer, int maxLen, CrossLinker crossLinker)
        {
            AplEntry entry = aplParser.Next();
            double mass = entry.PrecursorMass;
            // dx uses the maximum charge, so the kept window is wide enough for any spectrum; d
            // uses the spectrum's own charge for scoring. For example, tolerance 0.5 and MaxCharge
            // 4 give dx 2; at mass 1000 and charge 2, d is 1, so peptides 998–1002 are kept and
            // 999–1001 are scored.
            double d = sp.PeptideMassTol * entry.PrecursorCharge;
            double dx = sp.PeptideMassTol * sp.MaxCharge;
            double[] min, max;
            // The merged precursor windows of the whole file are computed once and passed to every
            // Score call.
            GetMassRanges(sp, name, out min, out max);
            modifiedPeptideSet.Reset();
            // Positions the peptide stream near the lowest mass the first spectrum can match, so
            // lighter peptides are not read.
            modifiedPeptideSet.MoveToMass(mass - dx);
            while (modifiedPeptideSet.HasNext())
            {
                DatabaseModifiedPeptidePair pair = modifiedPeptideSet.Next();
                if (pair == null)
                {
                    continue;
                }
                // Peptides that come back below the window after positioning are skipped, not
                // kept.
                if (pair.mass < mass - dx)
                {
                    continue;
                }
                // On a first search, peptides above 3800 end the sweep. Since peptides arrive in
                // ascending mass, none after this one could be lower; spectra not yet scored stay
                // without result lines.
                if (firstSearch && pair.mass > 3800)
                {
                    return;
                }
                if (pair.mass > sp.MaxPeptideMass)
                {
                    return;
                }
                bool found = true;
                // A single heavy peptide can close several spectra in turn. The loop keeps scoring
                // and advancing until the peptide falls inside the current window or the spectra
                // run out.
                while (pair.mass > mass + dx)
                {
                    var matched = new List<DatabaseModifiedPeptidePair>();
                    foreach (DatabaseModifiedPeptidePair mp in modifiedPeptides)
                    {
                        // Narrows the shared window to the charge-specific tolerance d before
                        // scoring.
                        if (mp.mass >= mass - d && mp.mass <= mass + d) matched.Add(mp);
                    }
                    Score(entry, matched, peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, lmodShifts, peptideCache, min, max, massListCache, mass, enzymes, enzymeMode, independentEnzymes, empiricalCorrection, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod, nthreads, buffer, crossLinker, sp.Connected, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);
                    if (buffer.Count >= maxLen)
                    {
                        WriteBuffer(writer, buffer);
                    }
                    if (!aplParser.HasNext())
                    {
                        found = false;
                        break;
                    }
                    entry = aplParser.Next();
                    // Masses may tie within 1e-9 but must never decrease; otherwise the window
                    // logic would evict peptides a later spectrum still needs.
                    if (entry.PrecursorMass < mass - 1e-9)
                    {
                        throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");
                    }
                    mass = entry.PrecursorMass;
                    d = sp.PeptideMassTol * entry.PrecursorCharge;
                    dx = sp.PeptideMassTol * sp.MaxCharge;

                    // Evicts from the front only, which is correct because the list is filled in
                    // ascending mass.
                    while ((modifiedPeptides.Count > 0) && (modifiedPeptides.First.Value.mass < mass - dx))
                    {
                        modifiedPeptides.RemoveFirst();
                    }
                    // With nothing left in the window, the stream jumps ahead to the new lower
                    // bound instead of reading every intervening peptide.
                    if (modifiedPeptides.Count == 0)
                    {
                        modifiedPeptideSet.MoveToMass(mass - dx);
                    }
                }
                // The spectra ran out, so nothing remains to match and the sweep ends.
                if (!found)
                {
                    return;
                }
                // After the jump the held peptide may lie below the new window; it is added only
                // if it still qualifies.
                if (pair.mass >= mass - dx)
                {
                    modifiedPeptides.AddLast(pair);
                }
            }
        }

        /// <summary>
        /// Same sweep as LoopDa, but the tolerance is a fraction of the precursor mass and ignores
        /// charge, so one value serves for both keeping and scoring.
        /// </summary>
        private static void LoopPpm(AplParser aplParser, PeptideSet peptideSet, string name, bool firstSearch, LinkedList<DatabaseModifiedPeptidePair> modifiedPeptides, ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet, Modification2[][] lMods, Modification[] vmods, bool hasDependentMods, Modification2[][][] dependentMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods, Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, ICache<MassListKey, MassListValue> massListCache, Enzyme[] enzymes, EnzymeMode enzymeMode, bool independentEnzymes, bool empiricalCorrection, char[] fixedMassesAas, double[] fixedMasses, Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, List<string> buffer, TextWriter writer, int maxLen, CrossLinker crossLinker)
        {
            AplEntry entry = aplParser.Next();
            double mass = entry.PrecursorMass;
            // For example, 10 ppm at 1500 Da gives d = 10 × 1500 × 1e-6 = 0.015.
            double d = sp.PeptideMassTol * mass * 1e-6;
            double[] min, max;
            GetMassRanges(sp, name, out min, out max);
            modifiedPeptideSet.Reset();
            modifiedPeptideSet.MoveToMass(mass - d);
            while (modifiedPeptideSet.HasNext())
            {
                DatabaseModifiedPeptidePair pair = modifiedPeptideSet.Next();
                if (pair == null)
                {
                    continue;
                }
                if (pair.mass < mass - d)
                {
                    continue;
                }
                if (firstSearch && pair.mass > 3800)
                {
                    return;
                }
                if (pair.mass > sp.MaxPeptideMass)
                {
                    return;
                }
                bool found = true;
                while (pair.mass > mass + d)
                {
                    // Unlike the Da sweep, every peptide in the window is scored, because the keep
                    // and score tolerances are the same.
                    Score(entry, modifiedPeptides.ToArray(), peptideSet, modifiedPeptideSet, sp, proteinSet, lMods, vmods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, lmodShifts, peptideCache, min, max, massListCache, mass, enzymes, enzymeMode, independentEnzymes, empiricalCorrection, fixedMassesAas, fixedMasses, fixedNtermMod, fixedCtermMod, 
                          nthreads, buffer, crossLinker, sp.Connected, sp.ConnectedScore0, sp.ConnectedScore1, sp.ConnectedScore2, sp.CacheBinInds, sp.EtdIncludeB);
                    if (buffer.Count >= maxLen)
                    {
                        WriteBuffer(writer, buffer);
                    }
                    if (!aplParser.HasNext())
                    {
                        found = false;
                        break;
                    }
                    entry = aplParser.Next();
                    if (entry.PrecursorMass < mass - 1e-9)
                    {
                        throw new Exception("Error: The APL-file does not contain entries in ascending mass order.");
                    }
                    mass = entry.PrecursorMass;
                    // The window width grows with mass, so it is recomputed for each new spectrum
                    // before eviction.
                    d = sp.PeptideMassTol * mass * 1e-6;

                    while ((modifiedPeptides.Count > 0) && (modifiedPeptides.First.Value.mass < mass - d))
                    {
                        modifiedPeptides.RemoveFirst();
                    }
                    if (modifiedPeptides.Count == 0)
                    {
                        modifiedPeptideSet.MoveToMass(mass - d);
                    }
                }
                if (!found)
                {
                    return;
                }
                if (pair.mass >= mass - d)
                {
                    modifiedPeptides.AddLast(pair);
                }
            }
        }

        /// <summary>
        /// Scores one spectrum against the candidate peptides. The spectrum's amino acid count
        /// string is decoded into residue and count arrays, AndromedaScore.GetBestN is asked for
        /// the best sp.NumberOfCandidates matches with all the modification, cache and cross-link
        /// settings, and the resulting parallel arrays are appended to the buffer as result lines.
        /// </summary>
        private static void Score(AplEntry currentAplEntry, IList<DatabaseModifiedPeptidePair> mps,
                                  PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, AndromedaParams sp, ProteinSet proteinSet,
                                  Modification2[][] lMods, Modification[] vmods, bool hasDependentMods, Modification2[][][] dependentMods,
                                  bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
                                  Dictionary<char, double>[] lmodShifts, Cache<long, DatabasePeptidePair> peptideCache, double[] minMasses, double[] maxMasses,
                                  ICache<MassListKey, MassListValue> massListCache, double currentAplEntryMass, Enzyme[] enzymes,
                                  EnzymeMode enzymeMode, bool independentEnzymes, bool empiricalCorrection, char[] fixedMassesAas, double[] fixedMasses,
                                  Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, ICollection<string> buffer,
                                  CrossLinker crossLinker, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB)
        {
            float[] scores;
            string[] sequence1Array;
            string[] names;
            bool[] proteogenomic1;
            bool[] proteogenomic2;
            ushort[] starts;
            ushort[] lens;
            double[] theorMasses;
            PeptideModificationState[] mods1;
            PeptideModificationState[] mods2;
            string[][] protNameArray;
            byte[][] isMutatedArray;
            string[][] pepArray;
            string[][] protName2Array;
            byte[][] isMutated2Array;
            string[][] pep2Array;
            int[] ints;
            // An empty or null count string gives empty arrays rather than an error.
            char[] aas = ToCounts(currentAplEntry.Aacount, out ints);
            int[] bestProtMods;
            // The parallel output arrays share one index per candidate, and WriteResult relies on
            // that alignment.
            AndromedaScore.GetBestN(mps, peptideSet, modifiedPeptideSet, proteinSet, sp, currentAplEntry.Masses, currentAplEntry.Intensities, currentAplEntry.Weights, currentAplEntry.SilInds, currentAplEntry.Aacounts, null, currentAplEntry.Correlation, currentAplEntry.PrecursorCharge, out scores, out sequence1Array, out names, out proteogenomic1, out proteogenomic2, out starts, out lens, out theorMasses, out mods1, out mods2, out protNameArray, out protName2Array, out isMutatedArray, out isMutated2Array, out pepArray, out pep2Array, out string[] linkInfo, sp.NumberOfCandidates, lMods, hasDependentMods, dependentMods, vmods, lmodShifts, aas, ints, peptideCache, massListCache, Int32.MaxValue, currentAplEntryMass, out bestProtMods, enzymes, enzymeMode, independentEnzymes, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, empiricalCorrection, AndromedaScore.Correction, minMasses, maxMasses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, nthreads, crossLinker, connected, connectedScore0, connectedScore1, connectedScore2, cacheBinInds, etdIncludeB);
            WriteResult(buffer, currentAplEntry, scores, sequence1Array, theorMasses, mods1, protNameArray, isMutatedArray, pepArray, proteogenomic1, names, mods2, protName2Array, isMutated2Array, pep2Array, proteogenomic2, linkInfo);
        }

        /// <summary>
        /// Adds a title line starting with '&gt;' and then one tab-separated line per candidate,
        /// whose column positions FillP2PTable relies on: sequence first, score second and the
        /// quoted protein list sixth.
        /// </summary>
        private static void WriteResult(ICollection<string> buffer, AplEntry entry, IList<float> scores,
                IList<string> sequences1, IList<double> theorMasses, IList<PeptideModificationState> mods1, IList<string[]> protNames1, IList<byte[]> isMutated1, IList<string[]> basePeptides1, bool[] proteogenomic1,
                IList<string> sequences2, IList<PeptideModificationState> mods2, IList<string[]> protNames2, IList<byte[]> isMutated2, IList<string[]> basePeptides2, bool[] proteogenomic2, IList<string> linkInfo)
        {
            buffer.Add(">" + entry.Title);
            for (int i = 0; i < sequences1.Count; i++)
            {
                // Observed minus theoretical mass, narrowed to float. For example, 1000.50 −
                // 1000.49 gives 0.01.
                float precursorDa = (float)(entry.PrecursorMass - theorMasses[i]);
                string line = sequences1[i] + "\t" + scores[i] + "\t" + theorMasses[i] + "\t" + precursorDa + "\t" + mods1[i] + "\t" + GetCombinedString(protNames1[i], isMutated1[i], basePeptides1[i]) + "\t" + entry.PrecursorCharge + "\t" + proteogenomic1[i];
                // Four extra columns for a second peptide are written only when one exists for
                // this candidate.
                if (sequences2 != null && sequences2[i] != null)
                {
                    line += "\t" + sequences2[i] + "\t" + mods2[i] + "\t" + GetCombinedString(protNames2[i], isMutated2[i], basePeptides2[i]) + "\t" + proteogenomic2[i];
                }
                // A scored cross-link candidate adds, after the (possibly empty) second peptide, the
                // matches and partial scores of both peptides and its link pattern.
                if (linkInfo?[i] != null)
                {
                    // Without a second peptide, four empty columns are inserted so the link
                    // information always starts in the same column.
                    line += (sequences2[i] == null ? "\t\t\t\t" : "") + "\t" + linkInfo[i];
                }
                buffer.Add(line);
            }
        }

        /// <summary>
        /// Formats each protein as a quoted name:flag entry and joins the entries with ';'. The
        /// flag is N for unmutated, or M, the mutation byte, '!' and the base peptide. For example,
        /// P1 unmutated gives "P1:N".
        /// </summary>
        private static string GetCombinedString(IList<string> protNames, IList<byte> isMutated, IList<string> basePeptides)
        {
            var combs = new string[protNames.Count];
            for (int i = 0; i < combs.Length; i++)
            {
                string mpString;
                if (isMutated[i] > 0)
                {
                    mpString = "M" + isMutated[i] + "!" + basePeptides[i];
                }
                else
                {
                    mpString = "N";
                }
                combs[i] = "\"" + protNames[i] + ":" + mpString + "\"";
            }
            return StringUtils.Concat(";", combs);
        }

        /// <summary>
        /// Writes every buffered line in order, then empties the buffer so flushed lines are not
        /// written twice.
        /// </summary>
        private static void WriteBuffer(TextWriter writer, ICollection<string> buffer)
        {
            foreach (string line in buffer)
            {
                writer.WriteLine(line);
            }
            buffer.Clear();
        }

        /// <summary>
        /// Splits on ';' and reads each token as one residue character followed by an integer
        /// count. For example, "K2;R1" gives ['K','R'] and [2,1]. An empty token or a non-numeric
        /// count throws.
        /// </summary>
        private static char[] ToCounts(string aacount, out int[] ints)
        {
            if (String.IsNullOrEmpty(aacount))
            {
                ints = new int[0];
                return new char[0];
            }
            string[] strings = aacount.Split(new[] { ';' });
            ints = new int[strings.Length];
            var chars = new char[strings.Length];
            for (int i = 0; i < strings.Length; i++)
            {
                chars[i] = strings[i][0];
                ints[i] = Int32.Parse(strings[i].Substring(1));
            }
            return chars;
        }

        /// <summary>
        /// Parses the whole peak-list file once more to get each spectrum's precursor window, mass
        /// ± the charge-dependent tolerance from sp. It then sorts the windows by lower bound and
        /// merges overlapping ones into disjoint ranges in min/max pairs.
        /// </summary>
        private static void GetMassRanges(AndromedaParams sp, string name, out double[] min, out double[] max)
        {
            var aplParser = new AplParser();
            var mins = new List<double>();
            var maxs = new List<double>();

            #region Parsing Background

            List<double> min2 = mins;
            List<double> max2 = maxs;
            // The handler fills the lists through min2 and max2, which still point to the original
            // lists after mins and maxs are reassigned below.
            aplParser.HandleEntry = entry =>
                                    {
                                        double mass = entry.PrecursorMass;
                                        double peptideDeltaM = sp.GetPeptideDeltaM(mass, entry.PrecursorCharge);
                                        min2.Add(mass - peptideDeltaM);
                                        max2.Add(mass + peptideDeltaM);
                                    };

            #endregion

            var reader = new StreamReader(name);
            aplParser.Parse(reader);
            reader.Close();
            // Both lists are reordered with one permutation so that each lower bound keeps its own
            // upper bound.
            int[] o = ArrayUtils.Order(mins);
            mins = ArrayUtils.SubList(mins, o);
            maxs = ArrayUtils.SubList(maxs, o);
            // Replaces each upper bound with the running maximum, so ReduceMinMax can take the
            // latest upper bound instead of comparing. For example, maxima 101, 100.8, 103 become
            // 101, 101, 103.
            if (maxs.Count > 0)
            {
                double max2_ = maxs[0];
                for (int i = 1; i < maxs.Count; i++)
                {
                    if (maxs[i] < max2_)
                    {
                        maxs[i] = max2_;
                    }
                    max2_ = maxs[i];
                }
            }
            List<double> min1, max1;
            // For example, windows [100,101], [100.5,100.8] and [102,103] merge into [100,101] and
            // [102,103].
            ReduceMinMax(mins, maxs, out min1, out max1);
            min = min1.ToArray();
            max = max1.ToArray();
            // The output is put in ascending order of lower bound once more.
            int[] x = ArrayUtils.Order(min);
            min = ArrayUtils.SubArray(min, x);
            max = ArrayUtils.SubArray(max, x);
        }

        /// <summary>
        /// Merges sorted intervals. If a lower bound falls at or below the last kept upper bound,
        /// that upper bound is replaced. This needs the upper bounds to be non-decreasing, which
        /// GetMassRanges ensures first. Empty input gives empty lists.
        /// </summary>
        private static void ReduceMinMax(IList<double> min1, IList<double> max1, out List<double> resultMin, out List<double> resultMax)
        {
            resultMin = new List<double>();
            resultMax = new List<double>();
            if (min1.Count < 1)
            {
                return;
            }
            resultMin.Add(min1[0]);
            resultMax.Add(max1[0]);
            for (int i = 1; i < min1.Count; i++)
            {
                double fd = min1[i];
                double md = max1[i];
                // Touching intervals, where the lower bound equals the previous upper bound, are
                // merged too.
                if (fd <= resultMax[resultMax.Count - 1])
                {
                    resultMax[resultMax.Count - 1] = md;
                }
                else
                {
                    resultMin.Add(fd);
                    resultMax.Add(md);
                }
            }
        }

        /// <summary>
        /// Each line of the list file holds a peak-list path in its first column and a parameter
        /// path in its second. A line without a tab makes ss[1] throw.
        /// </summary>
        public static void GetAparAplFiles(string filename, out string[] par, out string[] apl)
        {
            var sr = new StreamReader(filename);
            string l;
            var ps = new List<string>();
            var aps = new List<string>();
            while ((l = sr.ReadLine()) != null)
            {
                string[] ss = l.Split('\t');
                ps.Add(ss[0]);
                aps.Add(ss[1]);
            }
            sr.Close();
            // The columns are crossed over here, so par gets the second column and apl the first.
            par = aps.ToArray();
            apl = ps.ToArray();
            // Both arrays are reordered by the peak-list names so that the pairs stay aligned.
            int[] order = SortAplFiles(apl);
            par = ArrayUtils.SubArray(par, order);
            apl = ArrayUtils.SubArray(apl, order);
        }

        /// <summary>
        /// Returns a permutation: first the indices of names containing "iso_", then the rest, each
        /// group ranked by OrderByNumbers.
        /// </summary>
        public static int[] SortAplFiles(string[] apl)
        {
            var mods = new List<int>();
            var notMods = new List<int>();
            for (int i = 0; i < apl.Length; i++)
            {
                if (apl[i].Contains("iso_"))
                {
                    mods.Add(i);
                }
                else
                {
                    notMods.Add(i);
                }
            }
            int[] modArray = mods.ToArray();
            int[] notModArray = notMods.ToArray();
            modArray = ArrayUtils.SubArray(modArray, OrderByNumbers(ArrayUtils.SubArray(apl, modArray)));
            notModArray = ArrayUtils.SubArray(notModArray, OrderByNumbers(ArrayUtils.SubArray(apl, notModArray)));
            return ArrayUtils.Concat(modArray, notModArray);
        }

        /// <summary>
        /// Builds a key from the number between the last '_' and the following '.', minus 10000 per
        /// comma in the whole name, and returns ArrayUtils.Order of those keys. A name without a
        /// '.' after the last '_' makes Substring throw.
        /// </summary>
        private static int[] OrderByNumbers(IList<string> x)
        {
            var k = new int[x.Count];
            for (int i = 0; i < x.Count; i++)
            {
                int countCommas = StringUtils.AllIndicesOf(x[i], ",").Length;
                string number = x[i].Substring(x[i].LastIndexOf('_') + 1);
                number = number.Substring(0, number.IndexOf('.'));
                // For example, "x_12.apl" gives −12 and "a,b_3.apl" gives −10003.
                k[i] = -Int32.Parse(number) - 10000 * countCommas;
            }
            return ArrayUtils.Order(k);
        }

        /// <summary>
        /// Lists the .apl and .apar files of a folder, matching extensions without regard to case,
        /// and pairs each peak-list file with the first parameter file that contains its name stem.
        /// The parameter entry can be null.
        /// </summary>
        public static void GetAparAplFilesOld(string path, out string[] par, out string[] apl)
        {
            var aplFilesList = new List<string>();
            var aparFilesList = new List<string>();
            foreach (string file in Directory.GetFiles(path))
            {
                if (file.ToLower().EndsWith(".apl"))
                {
                    aplFilesList.Add(file);
                }
                if (file.ToLower().EndsWith(".apar"))
                {
                    aparFilesList.Add(file);
                }
            }
            var par2 = new List<string>();
            var apl2 = new List<string>();
            foreach (string aplFile in aplFilesList)
            {
                string aparFile = GetSuitableParFile(aparFilesList, aplFile);
                par2.Add(aparFile);
                apl2.Add(aplFile);
            }
            par = par2.ToArray();
            apl = apl2.ToArray();
        }

        /// <summary>
        /// The stem is the path before the last '_', or "full" if there is none. The first
        /// parameter path containing the stem wins, and null is returned when none does.
        /// </summary>
        private static string GetSuitableParFile(IEnumerable<string> parFiles, string aplFile)
        {
            int pos = aplFile.LastIndexOf('_');
            string shortAplFileEnd = pos >= 0 ? aplFile.Substring(0, pos) : "full";
            foreach (string parFile in parFiles)
            {
                if (parFile.Contains(shortAplFileEnd)) return parFile;
            }
            return null;
        }

        /// <summary>
        /// Groups proteins whose sorted peptide lists are exactly equal, and also whose taxonomy
        /// ids at the given rank match when splitTaxonomy is set. It returns parallel jagged
        /// arrays: one row per group with its protein names, peptides and mutation bytes. For
        /// example, P1 {A,B}, P2 {A,B} and P3 {A} give the groups [P1,P2] and [P3].
        /// </summary>
        public static void CreateProteinAndPeptideLists(Dictionary<string, Dictionary<string, byte>> protein2Pep, out string[][] proteinNames, out string[][] peptideSequences, out byte[][] isMutated, bool splitTaxonomy, TaxonomyRank rank, ProteinSet proteinSet)
        {
            string[] proteinNamesTmp = protein2Pep.Keys.ToArray();
            var peptideSequencesTmp = new string[protein2Pep.Count][];
            var isMutatedTmp = new byte[protein2Pep.Count][];
            for (int i = 0; i < proteinNamesTmp.Length; i++)
            {
                // Sorting each protein's peptides makes the list comparison below independent of
                // insertion order.
                peptideSequencesTmp[i] = protein2Pep[proteinNamesTmp[i]].Keys.ToArray();
                Array.Sort(peptideSequencesTmp[i]);
                isMutatedTmp[i] = new byte[peptideSequencesTmp[i].Length];
                for (int j = 0; j < isMutatedTmp[i].Length; j++)
                {
                    isMutatedTmp[i][j] = protein2Pep[proteinNamesTmp[i]][peptideSequencesTmp[i][j]];
                }
            }
            // Taxonomy is looked up only when splitting, and proteinSet may be null otherwise.
            string[] taxid = null;
            if (splitTaxonomy)
            {
                taxid = new string[proteinNamesTmp.Length];
                for (int i = 0; i < taxid.Length; i++)
                {
                    taxid[i] = TaxonomyItems.GetTaxonomyIdOfRank(proteinSet.Get(proteinNamesTmp[i]).TaxonomyId, rank);
                }
            }
            bool[] forbidden = new bool[proteinNamesTmp.Length];
            var clusters = new List<int[]>();
            // Greedy single pass: each protein not yet used starts a group and claims every later
            // unused protein with an equal list. This takes quadratic time in the number of
            // proteins.
            for (int i = 0; i < forbidden.Length; i++)
            {
                if (forbidden[i])
                {
                    continue;
                }
                var cls = new List<int> { i };
                forbidden[i] = true;
                for (int j = i + 1; j < forbidden.Length; j++)
                {
                    if (forbidden[j])
                    {
                        continue;
                    }
                    if (ArrayUtils.EqualArrays(peptideSequencesTmp[i], peptideSequencesTmp[j]) && (!splitTaxonomy || taxid[i].Equals(taxid[j])))
                    {
                        cls.Add(j);
                        forbidden[j] = true;
                    }
                }
                clusters.Add(cls.ToArray());
            }
            int[][] clusters2 = clusters.ToArray();
            // Members of each group are reordered by protein name.
            for (int i = 0; i < clusters2.Length; i++)
            {
                string[] ptmp = ArrayUtils.SubArray(proteinNamesTmp, clusters2[i]);
                int[] o = ArrayUtils.Order(ptmp);
                clusters2[i] = ArrayUtils.SubArray(clusters2[i], o);
            }
            proteinNames = new string[clusters2.Length][];
            for (int i = 0; i < proteinNames.Length; i++)
            {
                proteinNames[i] = ArrayUtils.SubArray(proteinNamesTmp, clusters2[i]);
                Array.Sort(proteinNames[i]);
            }
            peptideSequences = new string[clusters2.Length][];
            isMutated = new byte[clusters2.Length][];
            for (int i = 0; i < proteinNames.Length; i++)
            {
                // Every member of a group has the same peptide list, so the first member after
                // reordering stands for the group, and its mutation bytes are taken as they are.
                peptideSequences[i] = peptideSequencesTmp[clusters2[i][0]];
                isMutated[i] = isMutatedTmp[clusters2[i][0]];
                int[] o = ArrayUtils.Order(peptideSequences[i]);
                peptideSequences[i] = ArrayUtils.SubArray(peptideSequences[i], o);
                isMutated[i] = ArrayUtils.SubArray(isMutated[i], o);
            }
        }

        /// <summary>
        /// Merges each protein row whose peptide list is contained in another row's list into that
        /// row. The contained row's ids are appended to the container's, and the contained row is
        /// then dropped. For example, row 0 {A,B,C} with ids [P1] and row 1 {A,B} with ids [P2]
        /// become one row {A,B,C} with ids [P1,P2].
        /// </summary>
        public static void ClusterProteins(ref string[][] proteinIds, ref string[][] pepSeqs, ref byte[][] isMutated, bool splitTaxonomy, TaxonomyRank rank, ProteinSet proteinSet)
        {
            int rowCount = proteinIds.Length;
            string[] taxid = null;
            if (splitTaxonomy)
            {
                taxid = new string[proteinIds.Length];
                for (int i = 0; i < taxid.Length; i++)
                {
                    // With splitting on, taxonomy comes from each row's first protein id.
                    taxid[i] = TaxonomyItems.GetTaxonomyIdOfRank(proteinSet.Get(proteinIds[i][0]).TaxonomyId, rank);
                }
            }
            // Peptides and their mutation bytes are reordered together; the binary search in
            // Contains looks up peptides in these reordered rows.
            for (int i = 0; i < rowCount; i++)
            {
                int[] o = ArrayUtils.Order(pepSeqs[i]);
                pepSeqs[i] = ArrayUtils.SubArray(pepSeqs[i], o);
                isMutated[i] = ArrayUtils.SubArray(isMutated[i], o);
            }
            // Cell (i, j) is true when row i's peptides include all of row j's, with the diagonal
            // left false. Rows with equal lists contain each other, so one of them absorbs the
            // other.
            IndexedBitMatrix contains = new IndexedBitMatrix(rowCount, rowCount);
            for (int i = 0; i < rowCount; i++)
                for (int j = 0; j < rowCount; j++)
                {
                    if (i == j)
                        continue;
                    contains.Set(i, j, ((!splitTaxonomy || taxid[i].Equals(taxid[j])) && Contains(pepSeqs[i], pepSeqs[j])));
                }
            int c;
            // Passes repeat until one finds nothing to merge. Within a pass, k moves past each
            // absorbed row so the scan continues forward.
            do
            {
                c = 0;
                int k = 0;
                while (true)
                {
                    int container = -1;
                    int contained = -1;
                    for (int r = k; r < proteinIds.Length; r++)
                    {
                        // A row's container is the lowest-index row that contains it.
                        container = GetContainer(r, contains);
                        if (container != -1)
                        {
                            contained = r;
                            break;
                        }
                    }

                    if (container == -1)
                    {
                        break;
                    }
                    //Clear row and column
                    for (int l = 0; l < rowCount; l++)
                    {
                        // Clearing the absorbed row's row and column stops it from being found
                        // again and from acting as a container for later rows.
                        contains.Set(l, contained, false);
                        contains.Set(contained, l, false);
                    }



                    // An empty peptide list marks the row for removal; the container keeps its own
                    // peptide list, which already covers the absorbed one.
                    pepSeqs[contained] = new string[0];
                    isMutated[contained] = new byte[0];
                    proteinIds[container] = ArrayUtils.Concat(proteinIds[container], proteinIds[contained]);
                    proteinIds[contained] = new string[0];
                    k = contained + 1;
                    c++;
                }
            } while (c > 0);
            // Only rows with peptides survive. Rows that had no peptides at the start are removed
            // too.
            var restRows = new List<int>();
            for (int p = 0; p < rowCount; p++)
            {
                if (pepSeqs[p].Length != 0)
                {
                    restRows.Add(p);
                }
            }
            int[] restRowsArr = restRows.ToArray();
            proteinIds = ArrayUtils.SubArray(proteinIds, restRowsArr);
            pepSeqs = ArrayUtils.SubArray(pepSeqs, restRowsArr);
            isMutated = ArrayUtils.SubArray(isMutated, restRowsArr);
        }

        /// <summary>
        /// Scans the column of row contained from the top and returns the first containing row, or
        /// −1 when none contains it.
        /// </summary>
        private static int GetContainer(int contained, IndexedBitMatrix contains)
        {
            int rows = contains.RowCount;
            for (int i = 0; i < rows; i++)
            {
                if (contains.Get(i, contained))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// True when every entry of p2 is found in p1 by binary search. A p2 longer than p1 is
        /// rejected at once, and an empty p2 is contained in any row.
        /// </summary>
        private static bool Contains(string[] p1, ICollection<String> p2)
        {
            if (p2.Count > p1.Length)
            {
                return false;
            }
            foreach (var p in p2)
            {
                int idx = Array.BinarySearch(p1, p);
                if (idx < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the result files of the given peak-list files, keeps matches scoring at least
        /// scoreThreshold, and groups proteins by identical and then subset peptide lists without
        /// taxonomy splitting. It writes proteinSummary.txt into folder with the quoted ids, the
        /// summed score, the peptide count and the peptides of each group.
        /// </summary>
        public static void AssembleProteins(string folder, IList<string> aplFiles, double scoreThreshold)
        {
            Dictionary<string, Dictionary<string, byte>> protein2Pep = GetProtein2PeptideTable(aplFiles, scoreThreshold, out var pep2Score);
            CreateProteinAndPeptideLists(protein2Pep, out var proteinIds, out var peptideIds, out var isMutated, false, TaxonomyRank.Genus, null);
            ClusterProteins(ref proteinIds, ref peptideIds, ref isMutated, false, TaxonomyRank.Genus, null);
            // The writer sits in a using block, so the summary file is closed even if formatting a
            // row throws.
            using (var sw = new StreamWriter(folder + Path.DirectorySeparatorChar + "proteinSummary.txt"))
            {
                sw.WriteLine("Proteins\tScore\tPeptide count\tPeptides");
                for (int i = 0; i < proteinIds.Length; i++)
                {
                    sw.WriteLine("\"" +
                           StringUtils.Concat("\";\"", proteinIds[i])
                           + "\"" + "\t"
                           + CalcScore(peptideIds[i], pep2Score)
                                 + "\t" + peptideIds[i].Length + "\t" +
                           StringUtils.Concat(";", peptideIds[i]));
                }
            }
        }

        /// <summary>
        /// Adds the best score of each peptide. For example, A at 50 and B at 30 give 80. Each
        /// peptide reaches protein2Pep only after its score is stored in pep2Score, so the lookup
        /// finds every peptide that gets here.
        /// </summary>
        private static float CalcScore(IEnumerable<string> peptides, IDictionary<string, float> pep2Score)
        {
            float score = 0;
            foreach (string peptide in peptides)
            {
                score += pep2Score[peptide];
            }
            return score;
        }

        /// <summary>
        /// Derives each result path from a peak-list path the same way SearchAplFile does, and
        /// accumulates every file into one shared table and one peptide score map.
        /// </summary>
        static Dictionary<string, Dictionary<string, byte>> GetProtein2PeptideTable(IEnumerable<string> aplFiles, double scoreThreshold, out Dictionary<string, float> pep2Score)
        {
            var protein2Pep = new Dictionary<string, Dictionary<string, byte>>();
            pep2Score = new Dictionary<string, float>();
            var resFiles = aplFiles.Select(aplFile => aplFile.Substring(0, aplFile.LastIndexOf('.')) + Suffix.res);
            foreach(string file in resFiles)
                FillP2PTable(file, protein2Pep, pep2Score, scoreThreshold);
            return protein2Pep;
        }

        /// <summary>
        /// Reads one result file and skips title and header lines. For each remaining line it keeps
        /// the highest score per sequence and records the peptide under every protein in the sixth
        /// column.
        /// </summary>
        private static void FillP2PTable(string resFile, IDictionary<string, Dictionary<string, byte>> protein2Pep, IDictionary<string, float> pep2Score, double scoreThreshold)
        {
            var sr = new StreamReader(resFile);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith(">"))
                {
                    continue;
                }
                if (line.StartsWith("AllIonFrag") || line.StartsWith("FixedMods"))
                {
                    continue;
                }
                string[] fields = line.Split('\t');
                // Column 1 is the score, parsed with the current culture, as when it was written;
                // a line with fewer than six columns throws.
                double score = Double.Parse(fields[1]);
                if (score < scoreThreshold)
                {
                    continue;
                }
                string pepSeq = fields[0];
                // A sequence seen in several spectra or files keeps its highest score.
                if (!pep2Score.ContainsKey(pepSeq))
                {
                    pep2Score.Add(pepSeq, (float)score);
                }
                else
                {
                    if (score > pep2Score[pepSeq])
                        pep2Score[pepSeq] = (float)score;
                }
                // Removes the outer quotes and splits on the quote-semicolon-quote separator that
                // GetCombinedString writes.
                string[] protNames = fields[5].Substring(1, fields[5].Length - 2).Split(new[] { "\";\"" }, StringSplitOptions.None);
                var isMutatedArr = new byte[protNames.Length];
                for (int i = 0; i < protNames.Length; i++)
                {
                    string protName = protNames[i];
                    // Only an entry ending in ':' plus a single character is split. An 'M' there
                    // sets the byte to 1, any other character sets 0, and the two characters are
                    // cut off the name; other entries keep their full text with byte 0.
                    if (protName.Length > 2 && protName[protName.Length - 2] == ':')
                    {
                        char isMutatedChar = protName[protName.Length - 1];
                        isMutatedArr[i] = isMutatedChar == 'M' ? (byte)1 : (byte)0;
                        protNames[i] = protName.Substring(0, protName.Length - 2);
                    }
                }
                for (int i = 0; i < protNames.Length; i++)
                {
                    string protName = protNames[i];
                    byte isMutatedTmp = isMutatedArr[i];
                        if (!protein2Pep.ContainsKey(protName))
                        {
                            protein2Pep.Add(protName, new Dictionary<string, byte>());
                        }
                        // When the same peptide is recorded again for a protein, the smaller byte
                        // is kept, so the pair stays flagged only if every occurrence was flagged.
                        if (!protein2Pep[protName].ContainsKey(pepSeq))
                        protein2Pep[protName].Add(pepSeq, isMutatedTmp);
                        else
                        {
                        protein2Pep[protName][pepSeq] = Math.Min(protein2Pep[protName][pepSeq], isMutatedTmp);
                        }

                }
            }
        }

        /// <summary>
        /// Lists the result paths for the files in the andromeda folder's list file, in
        /// SortAplFiles order, or nothing when that list file does not exist.
        /// </summary>
        public static IEnumerable<string> GetResFiles(string andromedaFolder)
        {
            IList<string> aplFiles = new List<string>();
            string aplfile = Path.Combine(andromedaFolder, "aplfiles");
            if (File.Exists(aplfile))
            {
                string[] par, apl;
                GetAparAplFiles(aplfile, out par, out apl);
                foreach (var a in apl)
                    aplFiles.Add(a.Substring(0, a.LastIndexOf('.')) + Suffix.res);
            }
            return aplFiles;
        }

        /// <summary>
        /// Reads secpepFiles in the andromeda subfolder. Each line holds a peak-list path, a tab
        /// and a parameter path. A missing file makes the StreamReader constructor throw.
        /// </summary>
        public static void ReadSecpepAplFiles(string combinedFolder, out List<string> aplFiles, out List<string> parFiles)
        {
            aplFiles = new List<string>();
            parFiles = new List<string>();
            string aplFolder = Path.Combine(combinedFolder, "andromeda");
            StreamReader secpepFilesReader = new StreamReader(aplFolder + Path.DirectorySeparatorChar + "secpepFiles");
            string line;
            while ((line = secpepFilesReader.ReadLine()) != null)
            {
                string[] p = line.Split('\t');
                aplFiles.Add(p[0]);
                parFiles.Add(p[1]);
            }
            secpepFilesReader.Close();
        }
    }
}
