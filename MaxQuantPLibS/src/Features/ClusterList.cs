/*
 * Saves and loads two lookups of a clustering as flat binary files of 32-bit integers. One maps
 * each index in each slice to a cluster, and the other maps each cluster to the indices it holds
 * per slice. WriteIndex emits exactly the layout that ReadIndex reads back.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Util;

namespace MaxQuantPLibS.Features
{
    public class ClusterList
    {
        public int nextClusterInd = 0;
        public Dictionary<int, Dictionary<int, HashSet<int>>> clusters = new Dictionary<int, Dictionary<int, HashSet<int>>>();
        /// <summary>
        /// Keyed by slice, then by index within that slice, giving a cluster id; it is the inverse
        /// view of clusters.
        /// </summary>
        public Dictionary<int, Dictionary<int, int>> slice2Index2Cluster = new Dictionary<int, Dictionary<int, int>>();

        /// <summary>
        /// Layout: slice count, then for each slice its key, its entry count and that many (index,
        /// cluster) pairs. Entries are added to the existing dictionary, so a slice or index that
        /// repeats, in the file or from an earlier read, makes Add throw.
        /// </summary>
        public void ReadIndex(string filePath)
        {
            var reader = FileUtils.GetBinaryReader(filePath);
            var len = reader.ReadInt32();
            for (var i = 0; i < len; i++)
            {
                var slice = reader.ReadInt32();
                var dict = new Dictionary<int, int>();
                var len2 = reader.ReadInt32();
                for (var j = 0; j < len2; j++)
                {
                    var index = reader.ReadInt32();
                    var clusterInd = reader.ReadInt32();
                    dict.Add(index, clusterInd);
                }
                slice2Index2Cluster.Add(slice, dict);
            }
            reader.Close();
        }

        /// <summary>
        /// Layout: cluster count, then for each cluster its id, its slice count and, per slice, the
        /// slice key followed by an integer array in FileUtils' array format. A cluster id that
        /// repeats makes Add throw.
        /// </summary>
        public void ReadClusters(string filePath)
        {
            var reader = FileUtils.GetBinaryReader(filePath);
            var len = reader.ReadInt32();
            for (var i = 0; i < len; i++)
            {
                var clusterInd = reader.ReadInt32();
                var dict = new Dictionary<int, HashSet<int>>();
                var len2 = reader.ReadInt32();
                for (var j = 0; j < len2; j++)
                {
                    var slice = reader.ReadInt32();
                    dict.Add(slice, new HashSet<int>(FileUtils.ReadInt32Array(reader)));
                }
                clusters.Add(clusterInd, dict);
            }
            reader.Close();
        }

        public void WriteIndex(string filePath)
        {
            var writer = FileUtils.GetBinaryWriter(filePath);
            writer.Write(slice2Index2Cluster.Count);
            foreach (var pair in slice2Index2Cluster)
            {
                writer.Write(pair.Key);
                var j = pair.Value;
                writer.Write(j.Count);
                foreach (var dictPair in j)
                {
                    writer.Write(dictPair.Key);
                    writer.Write(dictPair.Value);
                }
            }
            writer.Close();
        }
    }
}
