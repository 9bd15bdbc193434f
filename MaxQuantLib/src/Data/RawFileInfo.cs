using System;
using System.IO;

namespace MaxQuantLib.Data {
    /// <summary>
    /// What the raw file table shows of a raw data path: whether it exists, its size in bytes (a folder
    /// counts with all files inside) and its data format, from the extension.
    /// </summary>
    public class RawFileInfo {
        private static readonly string[] fileExtensions = {".raw", ".wiff", ".mzxml", ".mzml", ".mgf", ".baf", ".tdf"};

        public string Path { get; }
        public bool Exists { get; }
        public long Size { get; }
        public string Format { get; }

        public RawFileInfo(string path) {
            Path = path;
            if (File.Exists(path)) {
                Exists = true;
                Size = new FileInfo(path).Length;
            } else if (Directory.Exists(path)) {
                Exists = true;
                long size = 0;
                try {
                    foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) {
                        size += new FileInfo(f).Length;
                    }
                } catch (Exception) {
                    // unreadable subfolders do not count
                }
                Size = size;
            }
            Format = GetFormat(path);
        }

        public static string GetFormat(string path) {
            string ext = System.IO.Path.GetExtension(path.TrimEnd('/', '\\')).ToLowerInvariant();
            switch (ext) {
                case ".raw": return Directory.Exists(path) ? "Waters" : "Thermo";
                case ".d": return "Bruker/Agilent";
                case ".wiff": return "Sciex";
                case ".mzxml": return "mzXML";
                case ".mzml": return "mzML";
                case ".mgf": return "MGF";
                default: return ext.Length > 1 ? ext.Substring(1) : "";
            }
        }

        /// <summary>
        /// Whether the path looks like raw data: a file with a raw file extension or a folder ending in .d
        /// (or .raw).
        /// </summary>
        public static bool IsRawData(string path) {
            string ext = System.IO.Path.GetExtension(path.TrimEnd('/', '\\')).ToLowerInvariant();
            if (Directory.Exists(path)) {
                return ext == ".d" || ext == ".raw";
            }
            return Array.IndexOf(fileExtensions, ext) >= 0;
        }
    }
}
