/*
 * Prepares spectra for a second-peptide search. For each raw file, it finds the MS/MS scans whose
 * precursor falls inside the m/z and retention-time box of a multiplet that has no identification.
 * If a scan already has an identified peptide, the peaks that peptide explains are removed. The
 * remaining spectra go to .apl files split by fragmentation type, mass analyzer and label state,
 * each with a matching .apar parameter file. AssembleSecondPeptideMsms does this per raw file,
 * optionally working in a temporary folder. SecpepWriteCombinedFiles runs afterwards and reaches
 * the per-file outputs only through the shared name pattern basePath.frag.analyzer.secpep.sil{i}.
 * It copies one .apar set per group of raw files, builds combined-write items and records the
 * returned mapping in a "secpepFiles" table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using MaxQuantPLibS.Basic;
using MaxQuantPLibS.Data;
using BaseLibS.Util;
using BaseLibS.Num;
using BaseLibS.Mol;
using BaseLibS.Ms;
using MaxQuantLibS.Data;
using MsLib.Search;
using MsLib.Data.Protein;
using MsLib.Annot;
using MaxQuantLibS.Base;
using MsLib.Predict;
using MsLib.Fragment;
using MsLib.Analyzer;
using MsLib.Util;
using MaxQuantLibS.Spectrometry;
using RunTypes = MaxQuantPLibS.Data.RunTypes;

namespace MaxQuantPLibS.Search
{
    public static class SecondPeptide
    {
        /// <summary>
        /// Parameter files are copied for every group before any combined .apl data is written. The
        /// final mapping is saved as one "key&lt;TAB&gt;value" line per entry, in the dictionary's
        /// enumeration order.
        /// </summary>
        public static void SecpepWriteCombinedFiles(string combinedFolder, string mqparFile, int nthreads)
        {
            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            Dictionary<string, int[]> nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            foreach (KeyValuePair<string, int[]> pair in nameMapping)
            {
                string baseName = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(pair.Key)));
                int[] inds = pair.Value;
                string[] names = mqpar.FilePaths.SubArray(inds);
                // The label-state count is taken from the first file's group, so every file in a
                // group is expected to share that multiplicity.
                byte dim0 = mqpar.GetGroupParamsForFile(inds[0]).Multiplicity;
                WriteCombinedParameters(names, baseName, dim0);
            }
            var mapping = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
            var names1 = new List<string>();
            var values1 = new List<string>();
            foreach (string name1 in mapping.Keys)
            {
                names1.Add(name1);
                values1.Add(mapping[name1]);
            }
            string fileName = Path.Combine(andromedaFolder, "secpepFiles");
            StreamWriter writer = new StreamWriter(fileName);
            for (int j = 0; j < names1.Count; j++)
            {
                writer.WriteLine(names1[j] + "\t" + values1[j]);
            }
            writer.Close();
        }
        
        /// <summary>
        /// Collects one write item per group, fragmentation type, analyzer and label state, then
        /// hands the whole list to MsmsFileWriting, which returns the name mapping.
        /// </summary>
        static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping, string andromedaFolder, MaxQuantParams mqpar, int nthreads)
        {
            List<CombinedAplWriteData> items = new List<CombinedAplWriteData>();
            foreach (KeyValuePair<string, int[]> pair in nameMapping)
            {
                string baseName = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(pair.Key)));
                int[] inds = pair.Value;
                string[] names = mqpar.FilePaths.SubArray(inds);
                byte dim0 = mqpar.GetGroupParamsForFile(inds[0]).Multiplicity;
                items.AddRange(WriteCombinedFiles(names, baseName, dim0));
            }
            return MsmsFileWriting.WriteCombinedFiles(items, nthreads);
        }

        /// <summary>
        /// Swaps a four-character extension for Suffix.res, so "x.apl" becomes "x" followed by the
        /// res suffix. Each input must be at least four characters long.
        /// </summary>
        public static string[] ToResFiles(string[] aplFiles)
        {
            var res = new string[aplFiles.Length];
            for (int i = 0; i < res.Length; i++)
            {
                res[i] = aplFiles[i].Substring(0, aplFiles[i].Length - 4) + Suffix.res;
            }
            return res;
        }
        /// <summary>
        /// When a temporary folder is configured, the raw file and the file's base folder are
        /// copied there first. The results are moved back afterwards, and the temporary index file
        /// and raw copy are then deleted.
        /// </summary>
        public static void AssembleSecondPeptideMsms(int fileIndex, string mqparFile)
        {
            MaxQuantParams mqpar = MaxQuantParams.Read(mqparFile);
            string rawFilePath = mqpar.RawFilePath(fileIndex);
            if (mqpar.HasTempFolder())
            {
                string folder = mqpar.BaseFolder(fileIndex);
                string tempRawFilePath = mqpar.TempRawFilePath(fileIndex);
                string tempFolder = mqpar.TempBaseFolder(fileIndex);
                // Each retry loop sleeps one second per failure and gives up after 1001 failed
                // attempts, about 17 minutes. Execution then continues whether or not the
                // operation succeeded.
                int counter = 0;
                while (!CopyToLocal(rawFilePath, tempRawFilePath))
                {
                    Thread.Sleep(1000);
                    counter++;
                    if (counter > 1000) break;
                }
                FileUtils.CopyFolder(folder, tempFolder, true);
                AssembleSecondPeptideMsmsImpl(tempRawFilePath, mqparFile, fileIndex);
                // The folder has to be moved back before the temporary raw copy is deleted, or the
                // results would stay only in the temporary location.
                FileUtils.MoveFolder(tempFolder, folder);
                counter = 0;
                while (!DeleteIndexFile(mqpar, fileIndex))
                {
                    Thread.Sleep(1000);
                    counter++;
                    if (counter > 1000) break;
                }
                counter = 0;
                while (!DeleteRawFile(tempRawFilePath))
                {
                    Thread.Sleep(1000);
                    counter++;
                    if (counter > 1000) break;
                }
            }
            else
            {
                AssembleSecondPeptideMsmsImpl(rawFilePath, mqparFile, fileIndex);
            }
        }

        /// <summary>
        /// These helpers turn any exception into false so that the callers' retry loops can try
        /// again.
        /// </summary>
        private static bool DeleteRawFile(string tempRawFilePath)
        {
            try
            {
                File.Delete(tempRawFilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool DeleteIndexFile(BasicParams mqpar, int fileIndex)
        {
            try
            {
                if (File.Exists(mqpar.TempIndexFilePath(fileIndex)))
                {
                    File.Delete(mqpar.TempIndexFilePath(fileIndex));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool CopyToLocal(string rawFilePath, string tempRawFilePath)
        {
            try
            {
                var file = new FileInfo(rawFilePath);
                file.CopyTo(tempRawFilePath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns early for run types other than standard, after disposing the run, so those files
        /// produce no .apl or .apar output.
        /// </summary>
        static void AssembleSecondPeptideMsmsImpl(string fileName, string mqparFile, int fileIndex)
        {
            var mqpar = MaxQuantParams.Read(mqparFile);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            var run = new Run(fileName);
            var posLayer = run.GetPosLayer();
            if (!group.lcmsRunType.Equals(RunTypes.LcmsRunTypes.standard)) { run.DeepDispose(); return; }
            ProteinSet proteinSet = mqpar.GetProteinSet();
            var fragSettings = mqpar.msmsParams;
            var rawFileLayer = posLayer.RawFileLayer;
            var peaklistLayer = posLayer.PeakListLayer;
            var msmsData = posLayer.MsmsData;
            double maxIsoWidth = rawFileLayer.GetMaxMs2IsolationWidth();
            var aplWriterDict = new Dictionary<string, StreamWriter[]>();
            string basePath = posLayer.BasePath;
            var fragTypes = FragmentationType.AllTypes;
            var massAnas = MsmsMassAnalyzer.AllMassAnalyzers;
            // Row counter enumerates fragmentation types in the outer loop and analyzers in the
            // inner loop. The column is the label state. WriteSearchEngineParams walks the same
            // order to pair each .apl with its parameters.
            var multiAplNames = new string[fragTypes.Length * massAnas.Length, group.Multiplicity];
            int counter = 0;
            foreach (var fragType in fragTypes)
            {
                string fragName = fragType.Name;
                foreach (var massAna in massAnas)
                {
                    string maName = massAna.Name;
                    var writers = new StreamWriter[group.Multiplicity];
                    for (int i = 0; i < writers.Length; i++)
                    {
                        multiAplNames[counter, i] = basePath + "." + fragName + "." + maName +
                                                    ".secpep.sil" + i + ".apl";
                        writers[i] = new StreamWriter(multiAplNames[counter, i]);
                    }
                    // The key is the fragmentation name joined directly to the analyzer name.
                    // GetSpectrum's fragType and massAnalyzer strings must concatenate to the same
                    // key, or the lookup below throws.
                    aplWriterDict.Add(fragName + maName, writers);
                    counter++;
                }
            }

            // These three parallel lists hold one entry per label state of every unidentified
            // multiplet. For example, a multiplet of mass 1500.0 with MassDiffs {0, 8.014} adds
            // two entries, 1500.0 and 1508.014, both pointing to the same multiplet index.
            var multiplets = new List<int>();
            var msmsIndMassDiffIndXs = new List<int>();
            var masses = new List<double>();
            for (int i = 0; i < peaklistLayer.MultipletCount; i++)
            {
                int[] ms2Ids;
                bool contained = posLayer.IsMultipletIdentified(i, out ms2Ids, proteinSet);
                if (contained) { continue; }
                var multiplet = peaklistLayer.GetMultiplet(i);
                var massDiffs = multiplet.MassDiffs;
                for (int j = 0; j < massDiffs.Length; j++)
                {
                    double mass = multiplet.Mass + massDiffs[j];
                    multiplets.Add(i);
                    msmsIndMassDiffIndXs.Add(j);
                    masses.Add(mass);
                }
            }
            // Entries are processed in ascending mass order. The sorted multiplet index and the
            // label-state index keep their pairing because both lists are reordered with the same
            // permutation.
            int[] order = masses.Order();
            int[] multSilInds = multiplets.SubArray(order);
            int[] ms2SilMassDiffInds = msmsIndMassDiffIndXs.SubArray(order);
            for (int i = 0; i < multSilInds.Length; i++)
            {
                int[] ms2Ids = peaklistLayer.GetMsmsIdsForMultiplet(multSilInds[i]);
                var isoMult = peaklistLayer.GetMultiplet(multSilInds[i]);
                var inds = isoMult.IsotopeClusterIndices;
                var massDiffs = isoMult.MassDiffs;
                var isoc = peaklistLayer.GetIsotopeCluster(inds[ms2SilMassDiffInds[i]]);
                double mass = isoMult.Mass + massDiffs[ms2SilMassDiffInds[i]];
                int charge = isoc.Charge;
                // Neutral mass is converted to m/z for the cluster's charge. For example, mass
                // 1998.0 at charge 2 gives 999.0 plus the proton mass, about 1000.007.
                double precursorMz = mass / charge + Molecule.massProton;
                // The window is centered on the precursor and is as wide as the largest MS2
                // isolation width in the file. A width of 2 gives roughly 999.007 to 1001.007 in
                // the example above.
                double lowerMz = precursorMz - maxIsoWidth / 2;
                double upperMz = precursorMz + maxIsoWidth / 2;
                double lowerTime = isoc.RetentionTimeMin;
                double upperTime = isoc.RetentionTimeMax;
                List<int> msmsInds = rawFileLayer.GetMs2InRectangle(lowerMz, upperMz, lowerTime, upperTime, mqpar.ms2PrecursorShift);
                // Scans already assigned to this multiplet are dropped, so only co-isolated scans
                // from other precursors are kept.
                msmsInds = Filter(msmsInds, ms2Ids);
                foreach (int index in msmsInds)
                {
                    int scanNumber = rawFileLayer.Ms2ScanNumbers[index];
                    FragmentationTypeEnum ms2FragType = rawFileLayer.GetMs2FragmentationType(index);

                        // This becomes the block's title line, recording the raw file, scan number
                        // and multiplet index for tracing a spectrum back.
                        string msg = "RawFile: " + posLayer.RawFileName + " Index: " + scanNumber + " Silind: " + multSilInds[i];
                        // The charge passed in is the candidate precursor's charge, not the charge
                        // of any peptide already identified in the scan.
                        MsmsSpectrum spec = GetSpectrum(
                            scanNumber,
                            msmsData,
                            proteinSet,
                            posLayer,
                            charge,
                            fragSettings);
                        if (spec == null) continue;
                        // The spectrum's own fragmentation and analyzer pick the file group, and
                        // the label-state index picks the file within it.
                        StreamWriter aplWriter = aplWriterDict[spec.fragType + spec.massAnalyzer][ms2SilMassDiffInds[i]];
                        AplParser.WriteBlock(
                            aplWriter,
                            precursorMz,
                            ms2FragType,
                            charge, msg,
                            spec.masses,
                            spec.intensities);
                }
                  
            }
            // Every writer is closed, including those that received no blocks, so every .apl file
            // exists even if it is empty.
            foreach (var writer in aplWriterDict.Values.SelectMany(w => w))
            {
                writer.Close();
            }
            run.DeepDispose();

            // Parameters are written only after the .apl files are closed. The run is also
            // disposed before this point, so only the parameter objects are used here.
            WriteSearchEngineParams(group.GetSearchEngineParams(false, mqpar), multiAplNames, group.GetLabels(), FragmentationType.AllTypes, MsmsMassAnalyzer.AllMassAnalyzers, mqpar.msmsParams);

        }

        /// <summary>
        /// The counter must advance in the same fragmentation-then-analyzer order used to fill
        /// multiAplNames. Settings are looked up by analyzer name, so a missing analyzer key
        /// throws.
        /// </summary>
        private static void WriteSearchEngineParams(AndromedaParams msh, string[,] multiAplNames,
            IList<string[]> l, IEnumerable<FragmentationType> fragTypes, IEnumerable<MsmsMassAnalyzer> mas,
            IDictionary<string, FragmentSpectrumSettings> msmsParams)
        {
            int counter = 0;
            foreach (var fragType in fragTypes)
            {
                foreach (var ma in mas)
                {
                    var fsd = msmsParams[ma.Name];
                    for (int i = 0; i < multiAplNames.GetLength(1); i++)
                    {
                        // The parameters are cloned for each file because the inner overload adds
                        // fixed modifications. A shared object would collect the labels of every
                        // label state.
                        WriteSearchEngineParams(multiAplNames[counter, i], l[i], (AndromedaParams)msh.Clone(), fragType, fsd);
                    }
                    counter++;
                }
            }
        }

        private static void WriteSearchEngineParams(string aplName, IEnumerable<string> labels, AndromedaParams msh,
            FragmentationType ftype, FragmentSpectrumSettings ftd)
        {
            // This label state's labels are applied as fixed modifications, so each .apar searches
            // only one label state.
            foreach (var label in labels)
            {
                msh.AddFixedModification(label);
            }
            msh.SetFromFragmentationType(ftd, ftype);
            // The peak-count setting is raised to at least 20. A configured value of 8 becomes 20,
            // while 30 stays 30.
            msh.Topx = Math.Max(msh.Topx, 20);
            // The .apar path replaces the four-character ".apl" extension, so it sits next to its
            // spectrum file.
            msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
        }

        /// <summary>
        /// Returns null when the scan number has no stored spectrum. For a scan with no
        /// identification, the spectrum is returned unchanged.
        /// </summary>
        static MsmsSpectrum GetSpectrum(int scanNumber, MsmsData msmsData, ProteinSet proteinSet, RunLayer run,
            int charge, IDictionary<string, FragmentSpectrumSettings> msmsParams)
        {
            var spec1 = msmsData.GetSpectrumFromScanNumber(scanNumber);
            if (spec1 == null) return null;
            var dict = new Dictionary<ushort, Modification2>();
            double[] masses = spec1.masses;
            double[] intensities = spec1.intensities;
            int[] charges = spec1.charges;
            var ftd = msmsParams[spec1.massAnalyzer];
            var typ = FragmentationType.FromName(spec1.fragType);
            string seq;
            PeptideModificationState modState;
            object modif;
            if (run.IsIdentified(scanNumber, out seq, out modState, out modif, proteinSet))
            {
                var fixedModDict = Modification.ToDictionary(Tables.FromIndices((ushort[])modif));
                var pmi = new PeptideModificationInfo(seq, fixedModDict);
                // Theoretical fragment masses are calculated for the identified sequence and its
                // modifications at the candidate precursor charge. Duplicates are removed before
                // matching.
                double[] basePeakMasses = typ.GetQueryMasses(new EmptyIntensityPredictionModel(), seq, null, null, null, null, pmi, modState, typ, charge, false, true, true, true, true, true, true, new double[0], new char[0], null, null, dict, out PeakAnnotation[] _, out _, out _, out _, out _);
                basePeakMasses = basePeakMasses.UniqueValues();
                List<int> sinds = new List<int>();
                // A peak is kept only when a nearest theoretical mass exists and it fails the
                // analyzer's mass tolerance. Matched peaks are removed, and so are all peaks if
                // ClosestIndex returns a negative index.
                for (int k = 0; k < masses.Length; k++)
                {
                    int closest = basePeakMasses.ClosestIndex(masses[k]);
                    if (closest >= 0)
                    {
                        if (!ftd.MassMatch(masses[k], basePeakMasses[closest]))
                        {
                            sinds.Add(k);
                        }
                    }
                }
                int[] inds = sinds.ToArray();
                // Masses, intensities and charges are subset with the same index array so the
                // three stay aligned.
                masses = masses.SubArray(inds);
                intensities = intensities.SubArray(inds);
                charges = charges.SubArray(inds);
            }
            return new MsmsSpectrum(masses, intensities, charges, spec1.massAnalyzer, spec1.fragType);
        }

        /// <summary>
        /// Keeps the indices that do not appear in msmsIds. For example, {3, 7, 9} filtered by {7}
        /// gives {3, 9}. Array.BinarySearch requires msmsIds to be sorted in ascending order.
        /// </summary>
        static List<int> Filter(IEnumerable<int> msmsInds, int[] msmsIds)
        {
            var msmsIndsFilt = new List<int>();
            foreach (int msmsInd in msmsInds)
            {
                if (Array.BinarySearch(msmsIds, msmsInd) < 0)
                {
                    msmsIndsFilt.Add(msmsInd);
                }
            }
            return msmsIndsFilt;
        }

        static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(string[] names, string baseName, int dim0)
        {
            var outList = new List<CombinedAplWriteData>();
            foreach (var fragType in FragmentationType.AllTypes)
            {
                foreach (var massAna in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    // The size limit 52428800 is 50 × 1024 × 1024 and is passed unchanged as
                    // maxSize on every write item.
                    var curItems = WriteCombinedFiles(names, baseName, dim0, 52428800L, fragType.Name, massAna.Name);
                    foreach (var item in curItems)
                    {
                        outList.Add(item);
                    }
                }
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Every fragmentation type and analyzer combination is handled separately, each with its
        /// own set of parameter files.
        /// </summary>
        internal static void WriteCombinedParameters(string[] names, string baseName, int dim0)
        {
            foreach (var fragType in FragmentationType.AllTypes)
            {
                foreach (var massAna in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    WriteCombinedParameters(names, baseName, dim0, fragType.Name, massAna.Name);
                }
            }
        }

        /// <summary>
        /// Produces one item per label state. Each item names the combined .apar and lists every
        /// raw file's .apl path for that state, whether or not the file exists.
        /// </summary>
        private static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(IEnumerable<string> names, string baseName, int dim0, long maxSize, string fragName, string maName)
        {
            string[] aparNames = new string[dim0];
            for (int i = 0; i < dim0; i++)
            {
                string suffix = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                aparNames[i] = baseName + suffix;
            }
            var aplFileNames = new List<string>[dim0];
            for (int i = 0; i < dim0; i++)
            {
                aplFileNames[i] = new List<string>();
            }
            foreach (var name in names)
            {
                var posLayer = new Run(name).GetPosLayer();
                var files = new string[dim0];
                for (int i = 0; i < files.GetLength(0); i++)
                {
                    files[i] = posLayer.BasePath + "." + fragName + "." + maName + ".secpep.sil" + i + ".apl";
                    aplFileNames[i].Add(files[i]);
                }
                posLayer.Dispose();
            }
            
            var outList = new List<CombinedAplWriteData>();
            for (int i = 0; i < dim0; i++)
            {
                // The description ends in an underscore and carries the combined base name,
                // fragmentation, analyzer and label state.
                string description = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + "_";
                outList.Add(new CombinedAplWriteData(description, aparNames[i], aplFileNames[i], maxSize));
            }
            return outList.ToArray();
        }

        /// <summary>
        /// Uses only the first raw file in the group that has a sil0 .apar. Its parameter file for
        /// each label state is copied over any existing combined file, then the method returns. If
        /// no file has one, nothing is written.
        /// </summary>
        private static void WriteCombinedParameters(IEnumerable<string> names, string baseName, int dim0, string fragName, string maName)
        {
            foreach (var name in names)
            {
                var posLayer = new Run(name).GetPosLayer();
                // Each Run position layer is disposed on every path, both when the file is skipped
                // and after copying.
                if (!File.Exists(posLayer.BasePath + "." + fragName + "." + maName + ".secpep.sil0.apar")) { posLayer.Dispose(); continue;}
                    string[] aparNames = new string[dim0];
                    for (int i = 0; i < dim0; i++)
                    {
                        string suffix = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                        aparNames[i] = baseName + suffix;
                        if (File.Exists(aparNames[i]))
                        {
                            File.Delete(aparNames[i]);
                        }
                        File.Copy(posLayer.BasePath + suffix, aparNames[i]);
                    }
                   posLayer.Dispose();
                    return;
            }
        }

    }

}
