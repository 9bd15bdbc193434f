/*
 * Streams key-to-string-array entries into a binary file named infoFile in the combined folder and
 * later answers membership queries against that file. The constructor deletes any old file and
 * writes a zero count as a placeholder. Add appends each new key with its array. Finish rewinds,
 * overwrites the placeholder with the real key count and closes the writer. Contains reopens the
 * file and reads the count first, so it relies on Finish having run.
 */
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace MaxQuantPLibS.ProteinTasks
{
    public class ProtInfo1
    {
        private readonly string filePath;
        private BinaryWriter writer;
        /// <summary>
        /// Keys already written; used to drop repeated Adds and to answer ContainsKey without
        /// reading the file.
        /// </summary>
        private readonly HashSet<string> keys = new HashSet<string>();

        public ProtInfo1(string combinedFolder)
        {
            filePath = Path.Combine(combinedFolder, "infoFile");
            if (File.Exists(filePath)) File.Delete(filePath);
            writer = FileUtils.GetBinaryWriter(filePath);
            writer.Write(0);
        }

        public void Add(string key, string[] value)
        {
            // Only the first value given for a key is stored; later calls with the same key are
            // ignored.
            if (!keys.Contains(key)) {
                keys.Add(key);
                writer.Write(key);
                FileUtils.Write(value, writer);
            }
        }

        public void Finish()
        {
            writer.BaseStream.Seek(0, SeekOrigin.Begin);
            writer.Write(keys.Count);
            writer.Close();
            // The writer is cleared here, so Add cannot be used after Finish.
            writer = null;
        }

        public bool ContainsKey(string key)
        {
            return keys.Contains(key);
        }

        public Dictionary<string, Dictionary<string, bool>> Contains(Dictionary<string, HashSet<string>> map)
        {
            var res = new Dictionary<string, Dictionary<string, bool>>();
            var reader = FileUtils.GetBinaryReader(filePath);
            var num = reader.ReadInt32();
            for (int count = 0; count < num; count++) {
                var key = reader.ReadString();
                var value = FileUtils.ReadStringArray(reader);
                // Keys of the map that never appear in the file get no entry in the result.
                if (map.ContainsKey(key)) {
                    res.Add(key, new Dictionary<string, bool>());
                    var resLocal = res[key];
                    var vals = map[key];
                    foreach (var v in vals) {
                        // Binary search gives correct answers only if each stored array was
                        // written in ascending order under the default string comparer.
                        var val = (System.Array.BinarySearch(value, v) >= 0);
                        resLocal.Add(v, val);
                    }
                }
            }
            reader.Close();
            return res;
        }
    }
}
