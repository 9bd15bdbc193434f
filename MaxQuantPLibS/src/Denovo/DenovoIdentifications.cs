/*
 * Holds the de novo results for one file path and moves them to and from a binary file laid out as
 * an Int32 count followed by each DenovoResult. Result is set either to an empty array of a given
 * length by the two-argument constructor or from disk by Read, which Count calls on first access.
 */
using System.IO;
using BaseLibS.Util;

namespace MaxQuantPLibS.Denovo {
    public class DenovoIdentifications {
        public DenovoResult[] Result { get; private set; }

        private string path;

        public DenovoIdentifications(string path, int len) {
            this.path = path;
            Result = new DenovoResult[len];
        }

        public DenovoIdentifications(string path) {
            this.path = path;
        }

        public int Count {
            get {
                // Lazy load on first use; if the file does not exist, Read returns early and
                // Result stays null.
                if (Result == null) {
                    Read();
                }

                return Result.Length;
            }
        }

        public void Read() {
            if (!File.Exists(path)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            int len = reader.ReadInt32();
            Result = new DenovoResult[len];
            for (int i = 0; i < len; i++) {
                Result[i] = new DenovoResult(reader);
            }
            reader.Close();
        }

        public void Write() {
            // Any existing file is replaced rather than appended to.
            if (File.Exists(path)) {
                File.Delete(path);
            }
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            int len = Result.Length;
            writer.Write(len);
            for (int i = 0; i < len; i++) {
                Result[i].Write(writer);
            }
            writer.Close();
        }

        public void Dispose() {
            path = null;
            Result = null;
        }
    }
}
