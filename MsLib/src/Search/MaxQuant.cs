/*
 * Turns peak-list files into a finished search: Start converts any mzML inputs to apl files in
 * place, checks or creates a "search" folder beside the first file, puts the apl and parameter
 * files into one shared order, runs a Searcher and can then assemble proteins. The Searcher is
 * kept in a field so that Stop can abort a running search. ConvertMzmlFile and GetOrder write each
 * MS2 spectrum as one apl block per candidate charge, in the order given by GetOrder. SortKeyMass3
 * orders entries by m/z alone, and BasicCombinedData derives the serialization folder and the
 * mqpar.xml path from one folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using MsLib.Work;
using BaseLibS.Num;
using BaseLibS.Util;
using BaseLibS.Mol;

namespace MsLib.Search
{
    /// <summary>
    /// Class aimed at performing the searches in a stand-alone manner.
    /// </summary>
    public class SearchFileStandalone
    {
        private Searcher searcher;
        public void Start(int nthreads, IList<string> msmFiles, IList<string> parFiles, string fixedSearchFolder, bool proteinSummary, double scoreThreshold, Action<string> status, Action<string> errMessage, bool externalCalculations)
        {
            if (msmFiles == null || msmFiles.Count == 0)
                return;
            // parFiles is read by the same index as msmFiles, so it needs at least as many
            // entries, and each one must be non-null.
            for (var i = 0; i < msmFiles.Count; i++)
            {
                if (parFiles[i] == null)
                    throw new Exception("No valid parameter file is configured for " + msmFiles[i]);
                if (Path.GetExtension(msmFiles[i]).ToLower() == ".mzml")
                {
                    (status)?.Invoke("Convert mzml to apl: " + msmFiles[i]);
                    // The caller's list is overwritten with the path of the new apl file, so
                    // everything later sees only apl paths.
                    msmFiles[i] = ConvertMzmlFile(msmFiles[i]);
                }
                else if (Path.GetExtension(msmFiles[i]).ToLower() != ".apl")
                    throw new Exception("Wrong peaklist format. Supported file formats: *.mzml and *.apl.");
            }

            var workingFolder = Path.GetDirectoryName(msmFiles[0]);
            // The default search folder is always "search" next to the first peak list, and
            // Prepare handles it even when fixedSearchFolder is given.
            var folder = Path.Combine(Path.GetDirectoryName(msmFiles[0]), "search");
            Prepare(folder, errMessage);

            var azParFiles = parFiles.ToArray();
            var azMsmFiles = msmFiles.ToArray();
            int[] order = null;
            try
            {
                // If sorting throws, the exception is discarded and the files keep their input
                // order.
                order = AndromedaAnalysis.SortAplFiles(azMsmFiles);
            }
            catch (Exception)
            { }
            if (order != null)
            {
                // The same permutation goes to both arrays, so each peak list stays paired with
                // its parameter file.
                azParFiles = ArrayUtils.SubArray(azParFiles, order);
                azMsmFiles = ArrayUtils.SubArray(azMsmFiles, order);
            }

            var searchFolder = fixedSearchFolder == null ? folder : fixedSearchFolder;
            (status)?.Invoke("Start Search.");
            searcher = new Searcher(nthreads, searchFolder, azParFiles, azMsmFiles, null, externalCalculations);
            searcher.Start();

            if (proteinSummary)
            {
                (status)?.Invoke("Assembling proteins");
                // This gets the unsorted list, which holds the apl paths written during
                // conversion.
                AndromedaAnalysis.AssembleProteins(workingFolder, msmFiles, scoreThreshold);
            }

            (status)?.Invoke("Done.");
        }

        public void Stop()
        {
            searcher?.Abort();
        }

        private static void Prepare(string folder, Action<string> errMessage)
        {
            if (Directory.Exists(folder))
            {
                AndromedaAnalysis.CheckSearchFolder(folder);
            }
            // Existence is tested again after CheckSearchFolder, so the folder is created if it is
            // absent at that point; a creation failure is only reported through errMessage.
            if (!Directory.Exists(folder))
            {
                try
                {
                    Directory.CreateDirectory(folder);
                }
                catch (Exception e)
                {
                    errMessage(e.Message);
                }
            }
        }

        private static string ConvertMzmlFile(string mzmlFile)
        {
            var mzml = new MzMl(mzmlFile);

            // The extension is appended rather than replaced, so "run.mzML" becomes
            // "run.mzML.apl".
            var outFileName = mzmlFile + ".apl";
            var basename = Path.GetFileName(mzmlFile);

            using (var sw = new StreamWriter(outFileName))
            {
                var g_buffer = new AplBuffer();

                var order = GetOrder(mzml);
                for (var i = 0; i < order.Length; i++)
                {
                    var k = order[i];
                    var head = "RawFile: " + basename + " Index: " + k.Ind + " Precursor: " + 0;
                    var spectrum = mzml.GetSpectrumFromScanNum(k.Ind);
                    AplParser.WriteBlock(g_buffer, k.Mz, k.FragType, k.Charge, head, spectrum.Masses, spectrum.Intensities);

                    // Blocks collect in the buffer and are written every 1000 spectra (at i =
                    // 1000, 2000, …); i > 0 skips the flush on the first spectrum, and the flush
                    // after the loop writes the rest.
                    if (i % 1000 == 0 && i > 0)
                    {
                        g_buffer.Flush(sw);
                    }
                }
                g_buffer.Flush(sw);
                sw.Flush();
            }

            return outFileName;
        }

        private static SortKeyMass[] GetOrder(MzMl mzml)
        {
            var aar = new List<SortKeyMass>();
            // Every scan number from first to last inclusive is visited, and only MS2 scans with a
            // nonzero precursor m/z are kept.
            for (var scanNum = mzml.GetFirstSpectrumNumber(); scanNum <= mzml.GetLastSpectrumNumber(); scanNum++)
            {
                var scanHeader = mzml.GetScanHeader(scanNum);

                if (scanHeader.ScanType != ScanType.Ms2)
                    continue;

                var precursorMass = scanHeader.PrecursorMz;
                if (precursorMass == 0)
                    continue;

                var fragType = scanHeader.FragmentationType;
                var z = scanHeader.PrecursorCharge;

                // With an unknown charge (zero or below), the spectrum gets two entries, for
                // charge 2 and charge 3, so it is written twice to the apl file.
                if (z <= 0)
                {
                    aar.Add(new SortKeyMass { Mz = precursorMass, Mass = 2 * (precursorMass - Molecule.massProton), Charge = 2, FragType = fragType, Ind = scanNum });
                    aar.Add(new SortKeyMass { Mz = precursorMass, Mass = 3 * (precursorMass - Molecule.massProton), Charge = 3, FragType = fragType, Ind = scanNum });
                }
                else
                {
                    // Neutral mass is z·(m/z − proton mass); for example, m/z 500.5 at z = 2 gives
                    // 2·(500.5 − 1.00728) ≈ 998.99.
                    aar.Add(new SortKeyMass { Mz = precursorMass, Mass = (z) * (precursorMass - Molecule.massProton), Charge = z, FragType = fragType, Ind = scanNum });
                }
            }
            var ar = aar.ToArray();
            // The order comes from SortKeyMass's own comparison.
            Array.Sort(ar);
            return ar;
        }
    }

    public class SortKeyMass3 : IComparable<SortKeyMass3>
    {
        public double Mz { get; set; }
        public int Ind { get; set; }
        public FragmentationTypeEnum FragType { get; set; }

        public int CompareTo(SortKeyMass3 other)
        {
            // Only Mz is compared, so entries with equal m/z count as equal whatever their index
            // or fragmentation type.
            return Mz.CompareTo(other.Mz);
        }
    }

    public abstract class BasicCombinedData
    {
        public string Folder { get; }
        public string SerFolder => Path.Combine(Folder, "ser");
        
        protected BasicCombinedData(string folder)
        {
            Folder = folder;
        }
        public string GetMqParamsFile()
        {
            string parentFolder = Path.GetDirectoryName(Folder);
            // The parameter file sits in the parent of Folder; for example, Folder "/d/combined"
            // gives "/d/mqpar.xml".
            return Path.Combine(parentFolder, "mqpar.xml");
        }

    }    

}
