/*
 * Holds one splice-graph edge, a directed link between two node indices with one score slot per
 * sample, and stores it in a fixed binary layout.
 */
using System.IO;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Edge : ISavable
    {
        public int Id { get; set; }
        public int NodeFrom { get; }
        public int NodeTo { get; }
        public float[] Score { get; set; }

        public Edge(int id, int nodeFrom, int nodeTo, float[] score = null)
        {
            Id = id;
            NodeFrom = nodeFrom;
            NodeTo = nodeTo;
            // A missing score becomes an empty array, so Write and Score.Length never see null.
            Score = score ?? new float[0];
        }

        /// <summary>
        /// Reads fields in exactly the order Write emits them: id, from, to, score count, then that
        /// many floats.
        /// </summary>
        public Edge(BinaryReader reader)
        {
            Id = reader.ReadInt32();
            NodeFrom = reader.ReadInt32();
            NodeTo = reader.ReadInt32();
            int length = reader.ReadInt32();
            Score = new float[length];
            for (int i = 0; i < length; i++)
                Score[i] = reader.ReadSingle();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(NodeFrom);
            writer.Write(NodeTo);
            writer.Write(Score.Length);
            foreach (float score in Score)
                writer.Write(score);
        }
    }
}
