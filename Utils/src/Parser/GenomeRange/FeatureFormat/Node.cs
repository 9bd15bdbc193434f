/*
 * Represents one elementary genomic segment of a splice graph, extending Range with the edges that
 * leave it and with per-sample scores. Outgoing edges are indexed two ways: by the gap from this
 * node's end to the next node's start, which is used when walking a read's alignment, and by the
 * neighbour's index, which is used when following an isoform's path. Nodes come either from a
 * finished NodeMaker or from a binary stream, and Write mirrors the stream constructor field for
 * field.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class Node : Range
    {        
        public int Id { get; }        
        public Dictionary<uint, int> Distance2EdgeId { get; }
        public Dictionary<int, int> NodeToId2EdgeId { get; }

        public Range[] GreyZones { get; }
        /// <summary>
        /// A node whose map is empty has no outgoing edge, and the read walks in SpliceGraph check
        /// this when a read runs past a node that has no contiguous successor.
        /// </summary>
        public bool IsLast => Distance2EdgeId.Count == 0;
        public float[] Score { get; set; }

        public Node(uint start, uint end, int id, Dictionary<uint, int> distance2Edge, Dictionary<int, int> nodeToId2EdgeId, Range[] greyZones, bool isFirst, float[] score = null)
            : base(start, end)
        {                        
            Id = id;            
            Distance2EdgeId = distance2Edge;
            NodeToId2EdgeId = nodeToId2EdgeId;            
            GreyZones = greyZones;
            Score = score ?? new float[0];            
        }

        public Node(NodeMaker maker)
            : base(maker.Start, maker.End)
        {
            Id = maker.Id;            
            Distance2EdgeId = maker.Distance2EdgeId;
            NodeToId2EdgeId = maker.NodeToId2EdgeId;
            // GreyZones is copied into an array, but both dictionaries are shared with the maker,
            // so later changes to the maker's maps show through here.
            GreyZones = maker.GreyZones.ToArray();                        
            Score = new float[0];
        }

        public Node(BinaryReader reader)
            : base(reader)
        {
            Id = reader.ReadInt32();
            Distance2EdgeId = new Dictionary<uint, int>();
            int length = reader.ReadInt32();
            for (int i = 0; i < length; i++)
                Distance2EdgeId.Add(reader.ReadUInt32(), reader.ReadInt32());

            NodeToId2EdgeId = new Dictionary<int, int>();
            length = reader.ReadInt32();
            for (int i = 0; i < length; i++)
                NodeToId2EdgeId.Add(reader.ReadInt32(), reader.ReadInt32());
            

            length = reader.ReadInt32();
            GreyZones = new Range[length];
            for (int i = 0; i < length; i++)
                GreyZones[i] = new Range(reader);

            length = reader.ReadInt32();
            Score = new float[length];
            for (int i = 0; i < length; i++)
                Score[i] = reader.ReadSingle();
        }

        /// <summary>
        /// Declared with new, so it hides Range.Write rather than overriding it: a call made
        /// through a Range-typed reference writes only the base fields.
        /// </summary>
        public new void Write(BinaryWriter writer)
        {
            base.Write(writer);
            writer.Write(Id);
            writer.Write(Distance2EdgeId.Count);
            foreach (KeyValuePair<uint, int> keyValuePair in Distance2EdgeId)
            {
                writer.Write(keyValuePair.Key);
                writer.Write(keyValuePair.Value);
            }

            writer.Write(NodeToId2EdgeId.Count);
            foreach (KeyValuePair<int, int> keyValuePair in NodeToId2EdgeId)
            {
                writer.Write(keyValuePair.Key);
                writer.Write(keyValuePair.Value);
            }

            writer.Write(GreyZones.Length);
            for (int i = 0; i < GreyZones.Length; i++)
                GreyZones[i].Write(writer);

            writer.Write(Score.Length);
            for (int i = 0; i < Score.Length; i++)
                writer.Write(Score[i]);
        }
    }
}
