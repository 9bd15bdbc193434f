/*
 * Recompresses FASTA archives and prepares per-species genome inputs from a fixed set of
 * annotation release folders. Genome creation lists every GTF file under each folder's "gtf" tree,
 * derives the sibling fasta, regulation and variation folders from its path, and builds a
 * GenomeInfo into an output folder per division and species, spreading files over a
 * ThreadDistributor. Rezipping collects every ".fa.gz" file recursively and groups the files by
 * folder. Each worker gets one group and unzips and rezips each file in place. When unzipping in
 * place throws, it does the same work on a copy in a randomly named temporary subfolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;
using Utils.Util;

namespace Utils.Parser.Genome
{
    public static class GenomeParsing
    {
        /// <summary>
        /// Division root folders used by both entry points. Each one must contain a "gtf" subfolder
        /// for genome creation, and they are the default roots for rezipping when no base folders
        /// are given.
        /// </summary>
        private static readonly string[] mainFolders = new[]
            {
                @"\\annotation-share.example\annotation\AnnotationData\ensemblgenomes\release-23\bacteria",
                @"\\annotation-share.example\annotation\AnnotationData\ensemblgenomes\release-23\fungi",
                @"\\annotation-share.example\annotation\AnnotationData\ensemblgenomes\release-23\metazoa",
                @"\\annotation-share.example\annotation\AnnotationData\ensemblgenomes\release-23\plants",
                @"\\annotation-share.example\annotation\AnnotationData\ensemblgenomes\release-23\protists"
            };

        /// <summary>
        /// Species folder names allowed when CreateAllGenomes(true, ...) is called. Each name is
        /// compared exactly, with case, to the name of the folder holding each GTF file.
        /// </summary>
        private static readonly HashSet<string> defaultRestrictedSpeciesSet = new HashSet<string>(new[]
            {
                "homo_sapiens", "mus_musculus"
            });

        private const string outFolder = @"d:\out";

        /// <summary>
        /// Passing false sends null, which CreateGenomeImpl treats as no restriction, so every
        /// species found is processed.
        /// </summary>
        public static void CreateAllGenomes(bool restrictSpecies, int nthreads)
        {
            CreateAllGenomes(restrictSpecies ? defaultRestrictedSpeciesSet : null, nthreads);
        }

        /// <summary>
        /// Makes sure the output root exists, then handles the division folders in array order,
        /// each with its own ThreadDistributor.
        /// </summary>
        public static void CreateAllGenomes(HashSet<string> restrictedSpeciesSet, int nthreads)
        {
            if (!System.IO.Directory.Exists(outFolder))
            {
                System.IO.Directory.CreateDirectory(outFolder);
            }

            foreach (var folder in mainFolders)
            {
                CreateAllGenomes(folder, outFolder, restrictedSpeciesSet, nthreads);
            }
        }

        /// <summary>
        /// Output goes under a subfolder named after the division folder's last path segment; for a
        /// root ending in "\fungi" that is outFolderPath\fungi.
        /// </summary>
        private static void CreateAllGenomes(string folder, string outFolderPath, ICollection<string> restrictedSpeciesSet, int nthreads)
        {
            var folderName = System.IO.Path.GetFileName(folder);
            string outPath = System.IO.Path.Combine(outFolderPath, folderName);
            if (!System.IO.Directory.Exists(outPath))
            {
                System.IO.Directory.CreateDirectory(outPath);
            }

            var gtfFiles = GetAllGtfFiles(folder);

            // The callback's index selects the GTF file, so the distributor is given
            // gtfFiles.Count as its item count to keep indices within the list.
            var td = new ThreadDistributor(nthreads, gtfFiles.Count,
                i => { CreateGenomeImpl(gtfFiles[i], outPath, restrictedSpeciesSet); });

            td.Start();
        }

        /// <summary>
        /// A species outside a non-null restriction set is skipped before any output folder is
        /// created for it.
        /// </summary>
        private static void CreateGenomeImpl(string gtfFile, string outPath, ICollection<string> restrictedSpeciesSet)
        {
            string speciesName = GetSpeciesName(gtfFile);
            if (restrictedSpeciesSet != null && !restrictedSpeciesSet.Contains(speciesName))
            {
                return;
            }

            outPath = System.IO.Path.Combine(outPath, speciesName);
            if (!System.IO.Directory.Exists(outPath))
            {
                System.IO.Directory.CreateDirectory(outPath);
            }

            // The sibling folders come from replacing "\gtf\" in the GTF file's directory. For
            // X\gtf\mus_musculus this gives X\fasta\mus_musculus, X\regulation\mus_musculus and
            // X\variation\gvf\mus_musculus.
            var gtfPath = System.IO.Path.GetDirectoryName(gtfFile);
            var fastaFolder = StringUtils.Replace(gtfPath, "\\gtf\\", "\\fasta\\");
            var regulationFolder = StringUtils.Replace(gtfPath, "\\gtf\\", "\\regulation\\");
            var variationFolder = StringUtils.Replace(gtfPath, "\\gtf\\", "\\variation\\gvf\\");

            var dnaFolder = System.IO.Path.Combine(fastaFolder, "dna");
            var pepFolder = System.IO.Path.Combine(fastaFolder, "pep");
            var cdnaFolder = System.IO.Path.Combine(fastaFolder, "cdna");
            var ncrnaFolder = System.IO.Path.Combine(fastaFolder, "ncrna");
            // The soft-masked toplevel DNA file is the only required input and its absence throws.
            // The other single-file lookups may return null, but Directory.GetFiles throws if the
            // dna, pep, cdna or ncrna folder itself is missing.
            var dnaFile = GetFileWithSuffix(dnaFolder, "sm.toplevel.fa.gz");
            if (string.IsNullOrEmpty(dnaFile))
            {
                throw new Exception("Dna File does not exist for: " + dnaFolder);
            }
            var allPepFile = GetFileWithSuffix(pepFolder, "pep.all.fa.gz");
            var abinitioPepFile = GetFileWithSuffix(pepFolder, "pep.abinitio.fa.gz");
            var allRnaFile = GetFileWithSuffix(cdnaFolder, "cdna.all.fa.gz");
            var abinitioRnaFile = GetFileWithSuffix(cdnaFolder, "cdna.abinitio.fa.gz");
            var allNocodingRnaFile = GetFileWithSuffix(ncrnaFolder, "ncrna.fa.gz");
            // Regulation and variation data are optional, so missing folders give empty arrays
            // instead of an exception.
            var gffFiles = System.IO.Directory.Exists(regulationFolder)
                ? GetFilesWithSuffix(regulationFolder, "gff.gz")
                : new string[0];
            var gvfFiles = System.IO.Directory.Exists(variationFolder)
                ? GetFilesWithSuffix(variationFolder, "gvf.gz")
                : new string[0];

            GenomeInfo gInfo = new GenomeInfo(gtfFile, dnaFile, allPepFile, abinitioPepFile, allRnaFile,
                abinitioRnaFile, allNocodingRnaFile, gffFiles, gvfFiles, outPath);
        }

        /// <summary>
        /// Matches the suffix case-sensitively against the full path and keeps the order returned
        /// by Directory.GetFiles.
        /// </summary>
        private static string[] GetFilesWithSuffix(string folder, string suffix)
        {
            var files = System.IO.Directory.GetFiles(folder);
            List<string> result = new List<string>();
            foreach (var file in files)
            {
                if (file.EndsWith(suffix))
                {
                    result.Add(file);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the first path ending with the suffix, or null when none does. If several files
        /// match, the one chosen depends on Directory.GetFiles order.
        /// </summary>
        private static string GetFileWithSuffix(string folder, string suffix)
        {
            var files = System.IO.Directory.GetFiles(folder);
            foreach (var file in files)
            {
                if (file.EndsWith(suffix))
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>
        /// The species name is the GTF file's parent folder name; for ...\gtf\mus_musculus\a.gtf.gz
        /// it is "mus_musculus".
        /// </summary>
        private static string GetSpeciesName(string gtfFile)
        {
            var gtfParent = System.IO.Path.GetDirectoryName(gtfFile);
            return System.IO.Path.GetFileName(gtfParent);
        }

        /// <summary>
        /// The usual layout is gtf\&lt;species&gt;\files. The bacteria layout has an extra grouping
        /// level, gtf\&lt;group&gt;\&lt;species&gt;\files, so it is walked one level deeper. Files
        /// sitting directly under gtf or a grouping folder are ignored.
        /// </summary>
        private static IList<string> GetAllGtfFiles(string folder)
        {
            var gtf = System.IO.Path.Combine(folder, "gtf");

            List<string> result = new List<string>();
            if (IsBacteria(gtf))
            {
                var subFolders = System.IO.Directory.GetDirectories(gtf);
                foreach (var subFolder in subFolders)
                {
                    var subsubFolders = System.IO.Directory.GetDirectories(subFolder);
                    foreach (var subsubFolder in subsubFolders)
                    {
                        var files = System.IO.Directory.GetFiles(subsubFolder);
                        foreach (var s in files)
                        {
                            if (IsGtf(s))
                            {
                                result.Add(s);
                            }
                        }
                    }
                }
            }
            else
            {
                var subFolders = System.IO.Directory.GetDirectories(gtf);
                foreach (var subFolder in subFolders)
                {
                    var files = System.IO.Directory.GetFiles(subFolder);
                    foreach (var s in files)
                    {
                        if (IsGtf(s))
                        {
                            result.Add(s);
                        }
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// The match ignores case and accepts both plain and gzip-compressed files. It checks only
        /// the ending, so any name ending in "gtf" qualifies.
        /// </summary>
        private static bool IsGtf(string s)
        {
            var ls = s.ToLower();
            return ls.EndsWith("gtf") || ls.EndsWith("gtf.gz");
        }

        /// <summary>
        /// The bacteria layout is recognised by a subfolder whose path ends with
        /// "bacteria_1_collection", not by the division folder's own name.
        /// </summary>
        private static bool IsBacteria(string mainFolder)
        {
            var subFolders = System.IO.Directory.GetDirectories(mainFolder);
            foreach (var subFolder in subFolders)
            {
                if (subFolder.EndsWith("bacteria_1_collection"))
                {
                    return true;
                }
            }

            return false;
        }

        public static void RezipFastaFiles(int nthreads)
        {
            RezipFastaFiles(nthreads, mainFolders);
        }

        /// <summary>
        /// A null baseFolders falls back to the division roots.
        /// </summary>
        public static void RezipFastaFiles(int nthreads, string[] baseFolders)
        {
            var allFastaFiles = GetAllFastaFiles(baseFolders ?? mainFolders);

            var separateLists = GroupByFolder(allFastaFiles);

            var td = new ThreadDistributor(nthreads, separateLists.Length,
                i => { RezipFastaFile(separateLists[i]); });

            td.Start();
        }

        /// <summary>
        /// Each returned array holds the files of one directory. This gives every worker its own
        /// folder, which matters because rezipping inspects the subfolders of the file's directory
        /// after unzipping. Group order follows dictionary enumeration.
        /// </summary>
        private static string[][] GroupByFolder(IEnumerable<string> filePaths)
        {
            Dictionary<string, List<string>> fileFolderDic = new Dictionary<string, List<string>>();

            foreach (var filePath in filePaths)
            {
                var folder = System.IO.Path.GetDirectoryName(filePath);
                if (!fileFolderDic.ContainsKey(folder))
                {
                    fileFolderDic.Add(folder, new List<string>());
                }

                fileFolderDic[folder].Add(filePath);
            }

            List<string[]> result = new List<string[]>();
            foreach (var files in fileFolderDic.Values)
            {
                result.Add(files.ToArray());
            }

            return result.ToArray();
        }

        private static IEnumerable<string> GetAllFastaFiles(IEnumerable<string> baseFolders)
        {
            List<string> result = new List<string>();
            foreach (var baseFolder in baseFolders)
            {
                result.AddRange(GetAllFastaFiles(baseFolder));
            }

            return result;
        }

        /// <summary>
        /// Collects files depth-first, adding each folder's own files before descending into its
        /// subfolders.
        /// </summary>
        private static IEnumerable<string> GetAllFastaFiles(string baseFolder)
        {
            List<string> result = new List<string>();

            AddFolder(baseFolder, result);
            return result;
        }

        private static void AddFolder(string folder, ICollection<string> result)
        {
            var files = System.IO.Directory.GetFiles(folder);
            foreach (var file in files)
            {
                // The extension check ignores case, so ".FA.GZ" is also collected.
                if (file.ToLower().EndsWith(".fa.gz"))
                {
                    result.Add(file);
                }
            }

            var subFolders = System.IO.Directory.GetDirectories(folder);
            foreach (var subFolder in subFolders)
            {
                AddFolder(subFolder, result);
            }
        }

        /// <summary>
        /// For each file it unzips in place and deletes the archive. It then either pulls the
        /// extracted file out of a subfolder or, when there is none, zips the path with its last
        /// three characters (".gz") removed, so a.fa.gz gives a.fa.
        /// </summary>
        private static void RezipFastaFile(IEnumerable<string> filePaths)
        {
            // The seed differs per call, so concurrent calls try different temporary folder names.
            // GetNextAvailableSubFolder skips any name that already exists.
            var rand = new Random(Guid.NewGuid().GetHashCode());
            foreach (var filePath in filePaths)
            {
                try
                {
                    ZipUtil.UnzipFile(filePath);
                }
                catch (Exception)
                {
                    // The fallback handles the file completely, so continue skips the in-place
                    // steps that would otherwise delete the original.
                    RezipWithTmpFolder(filePath, tmpFolder, rand);
                    continue;
                }

                System.IO.File.Delete(filePath);
                var folder = System.IO.Path.GetDirectoryName(filePath);
                // Any subfolder of the directory counts here, and only the first one returned is
                // used. Its first file found by GetFastaFile is moved beside the archive and
                // zipped, and then the whole subfolder is removed.
                var folders = System.IO.Directory.GetDirectories(folder);

                if (folders.Length != 0)
                {
                    var folder1 = folders[0];
                    var fastaFile = GetFastaFile(folder1);
                    if (fastaFile != null)
                    {
                        var fileName = System.IO.Path.GetFileName(fastaFile);
                        var filePath1 = System.IO.Path.Combine(folder, fileName);
                        System.IO.File.Move(fastaFile, filePath1);
                        ZipUtil.ZipFile(filePath1);
                    }

                    FileUtils.Rmdir(folder1);
                }
                else
                {
                    ZipUtil.ZipFile(filePath.Substring(0, filePath.Length - 3));
                }
            }
        }

        /// <summary>
        /// Root for the fallback's temporary subfolders; it is created on first use.
        /// </summary>
        private const string tmpFolder = @"d:\t";

        /// <summary>
        /// Repeats the in-place sequence on a copy inside a fresh subfolder, so the only subfolders
        /// found are ones created by unzipping the copy. The final move expects zipping to have
        /// recreated filePath1 under its original name. That rezipped copy then replaces the
        /// original file, and the temporary subfolder is removed.
        /// </summary>
        private static void RezipWithTmpFolder(string filePath, string tmpFolder1, Random rand)
        {
            if (!System.IO.Directory.Exists(tmpFolder1))
            {
                System.IO.Directory.CreateDirectory(tmpFolder1);
            }

            string subFolder = GetNextAvailableSubFolder(tmpFolder1, rand);
            System.IO.Directory.CreateDirectory(subFolder);

            string filePath1 = System.IO.Path.Combine(subFolder, System.IO.Path.GetFileName(filePath));
            System.IO.File.Copy(filePath, filePath1);
            ZipUtil.UnzipFile(filePath1);
            System.IO.File.Delete(filePath1);

            var folder = System.IO.Path.GetDirectoryName(filePath1);
            var folders = System.IO.Directory.GetDirectories(folder);

            if (folders.Length != 0)
            {
                var folder1 = folders[0];
                var fastaFile = GetFastaFile(folder1);
                if (fastaFile != null)
                {
                    var fileName = System.IO.Path.GetFileName(fastaFile);
                    var filePath2 = System.IO.Path.Combine(folder, fileName);
                    System.IO.File.Move(fastaFile, filePath2);
                    ZipUtil.ZipFile(filePath2);
                }

                FileUtils.Rmdir(folder1);
            }
            else
            {
                // The last three characters are the ".gz" extension, so this zips the unzipped
                // copy under its own name.
                ZipUtil.ZipFile(filePath1.Substring(0, filePath1.Length - 3));
            }
            
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }

            System.IO.File.Move(filePath1, filePath);

            FileUtils.Rmdir(subFolder);
        }

        /// <summary>
        /// Names are "T" followed by a non-negative random integer, and new ones are drawn until no
        /// directory of that name exists. The caller creates the chosen folder.
        /// </summary>
        private static string GetNextAvailableSubFolder(string tmpFolder1, Random rand)
        {
            string subFolderPath = System.IO.Path.Combine(tmpFolder1, "T" + rand.Next());
            while (System.IO.Directory.Exists(subFolderPath))
            {
                subFolderPath = System.IO.Path.Combine(tmpFolder1, "T" + rand.Next());
            }

            return subFolderPath;
        }

        /// <summary>
        /// Returns the first file of the folder if there is one. Otherwise it follows only the
        /// first subfolder at each level, so sub\a\b\x.fa is found when sub and a hold no files. It
        /// returns null when that chain ends without a file.
        /// </summary>
        private static string GetFastaFile(string folder1)
        {
            var files = System.IO.Directory.GetFiles(folder1);
            if (files.Length != 0)
            {
                return files[0];
            }

            var folders = System.IO.Directory.GetDirectories(folder1);
            if (folders.Length != 0)
            {
                return GetFastaFile(folders[0]);
            }

            return null;
        }
    }
}
