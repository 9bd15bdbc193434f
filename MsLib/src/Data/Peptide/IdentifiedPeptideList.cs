/*
 * Stores IdentifiedPeptide records on disk and reads them back one at a time by index. Records are
 * appended to a companion file named path plus ".Data", and their start offsets are kept in
 * memory. Write saves the offset table to path itself, and the BinaryReader constructor loads it
 * again. Filling needs the path constructor, then Add calls, then FillingFinished; reading opens
 * the data file lazily in Get.
 */
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsLib.Data.Peptide {
    public class IdentifiedPeptideList {

        private string path;

        /// <summary>
        /// Start offset of each record in the data file; its count is Count, and index i maps to
        /// record i.
        /// </summary>
        private readonly List<long> filePosList = new List<long>();
        private BinaryWriter dataWriter;
        private BinaryReader dataReader;
        /// <summary>
        /// Only the last peptide fetched is cached; -1 means nothing is cached yet.
        /// </summary>
        private int cachedPeptideIndex = -1;
        private IdentifiedPeptide cachedPeptide;

        public IdentifiedPeptideList(string path) {
            this.path = path;
            dataWriter = FileUtils.GetBinaryWriter(path + ".Data");
        }

        /// <summary>
        /// Reads the offset table written by Write. No writer is opened, so Add cannot be used on a
        /// list loaded this way.
        /// </summary>
        public IdentifiedPeptideList(BinaryReader reader, string path) {
            this.path = path;
            var listLength = reader.ReadInt32();
            for (var i = 0; i < listLength; i++) {
                filePosList.Add(reader.ReadInt64());
            }
        }

        public void Add(IdentifiedPeptide pep) {
            // The position is taken before writing, so it marks the start of this record for a
            // later Seek.
            filePosList.Add(dataWriter.BaseStream.Position);
            pep.Write(dataWriter);
        }
        public int Count {
            get { return filePosList.Count; }
        }
        public IdentifiedPeptide Get(int i) {
            // Repeated calls with the same index return the same instance, so changes to it are
            // seen by later Get calls but are never written to disk.
            if (i == cachedPeptideIndex) {
                return cachedPeptide;
            }
            if (dataReader == null) {
                dataReader = FileUtils.GetBinaryReader(path + ".Data");
            }
            dataReader.BaseStream.Seek(filePosList[i], SeekOrigin.Begin);
            cachedPeptide = new IdentifiedPeptide(dataReader);
            cachedPeptideIndex = i;
            return cachedPeptide;
        }
        public void Delete() {
            CloseIo();
            File.Delete(path + ".Data");
        }
        /// <summary>
        /// Closing first releases the file handles so the data file can be moved.
        /// </summary>
        public void Move(string path1) {
            CloseIo();
            File.Move(path + ".Data", path1 + ".Data");
            path = path1;
        }
        public void CloseIo() {
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
            if (dataWriter != null) {
                dataWriter.Close();
                dataWriter = null;
            }
        }
        /// <summary>
        /// After copying, this list points at the copy, not at the source file.
        /// </summary>
        public void Copy(string path1) {
            CloseIo();
            File.Copy(path + ".Data", path1 + ".Data");
            path = path1;
        }
        /// <summary>
        /// Writes only the offset table, to path without the suffix; the records themselves are
        /// already in the .Data file.
        /// </summary>
        public void Write() {
            var writer = FileUtils.GetBinaryWriter(path);
            writer.Write(filePosList.Count);
            foreach (var l in filePosList) {
                writer.Write(l);
            }
            writer.Close();
        }
        /// <summary>
        /// Must follow the last Add, so written records are flushed and the file is released before
        /// Get opens a reader on it.
        /// </summary>
        public void FillingFinished() {
            dataWriter.Close();
            dataWriter = null;
        }

        public bool IsUniqueGroup(int index) {
            return Get(index).UniqueGroup;
        }

        public double GetPep(int index) {
            return Get(index).GetPep();
        }

        public string GetSequence(int index) {
            return Get(index).Sequence;
        }
    }
}
