using System;
using System.IO;
using MaxQuantPLibS.Data.Files;
using BaseLibS.Ms;
using MsLib.Raw;

namespace MaxQuantPLibS.Data {
    /// <summary>
    /// One raw file of the analysis: its location, the reader for its spectra (opened on first
    /// use) and the per-polarity layers that the subclasses hold. Result files of a run live in
    /// the folder named after the raw file beside it.
    /// </summary>
    public abstract class GenericRun : IDisposable {
        private RawFile rawFile;

        protected GenericRun(string path) {
            RawFilePath = path;
            RawFileFolder = Path.GetDirectoryName(path.TrimEnd('/', '\\'));
            RawFileName = Path.GetFileNameWithoutExtension(path.TrimEnd('/', '\\'));
        }

        public string RawFilePath { get; }
        public string RawFileFolder { get; }
        public string RawFileName { get; }

        public RawFile RawFile {
            get {
                if (rawFile == null) {
                    rawFile = RawFileUtil.CreateRawFile(RawFilePath);
                }
                return rawFile;
            }
        }

        public abstract GenericRunLayer GetPosLayerGeneric();

        public virtual void Dispose() {
            rawFile?.Dispose();
        }

        /// <summary>
        /// Also releases the reader itself, so the raw file is reopened on next use.
        /// </summary>
        public virtual void DeepDispose() {
            rawFile?.Dispose();
            rawFile = null;
        }
    }
}
