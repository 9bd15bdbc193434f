/*
 * Builds and queries a splice graph for a set of isoforms: the union of their exons or coding
 * segments is cut at every boundary into elementary nodes, each isoform becomes a path marked in
 * Topology, and consecutive path nodes are joined by shared edges. A graph is made from
 * transcripts, from proteins or from a binary stream, and it is oriented: Orient decides which end
 * of an edge owns it and which way read alignments are walked. After InitScore, the counting Add
 * walks each read's CIGAR through the nodes and increments the node and edge scores it passes. The
 * coverage methods turn those counts into totals, while the boolean Add overloads only test
 * whether a read fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils.Ngs.Alignment;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;
using Utils.Parser.Ngs.Sam;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class SpliceGraph
    {
        public uint Start { get; }
        public uint End { get; }
        public Node[] Nodes { get; }
        public Edge[] Edges { get; }
        public string[] Names { get; }
        /// <summary>
        /// Indexed [node, isoform]; a cell is true when that isoform's exons cover the node.
        /// </summary>
        public bool[,] Topology { get; }
        /// <summary>
        /// Orientation the graph was built in: in forward graphs edges hang off the upstream node,
        /// in reverse graphs off the downstream node.
        /// </summary>
        public bool Orient { get; }
        /// <summary>
        /// Cache for GetFirstNodes; the public FirstNodes holds the same array.
        /// </summary>
        private int[] _firstNodes;        
        public int[] FirstNodes { get; }

        public SpliceGraph(Node[] nodes, Edge[] edges, string[] names, bool[,] topology, bool orient)
        {
            Orient = orient;
            Nodes = nodes;
            Start = Nodes[0].Start;
            End = Nodes[Nodes.Length - 1].End;
            Edges = edges;
            Names = names;
            Topology = topology;
            FirstNodes = GetFirstNodes();
        }

        /// <summary>
        /// For each isoform, finds the index of its first node in walking order: the lowest covered
        /// node when Orient is true, the highest otherwise. The scan has no bound, so every isoform
        /// column must contain at least one true cell, or it throws IndexOutOfRangeException.
        /// </summary>
        private int[] GetFirstNodes()
        {
            if(_firstNodes != null) return _firstNodes;

            _firstNodes = new int[Names.Length];
            int i;
            if (Orient)
            { 
                for (int j = 0; j < Names.Length; j++)
                {
                    for (i = 0; !Topology[i, j]; i++)
                    {
                    }

                    _firstNodes[j] = i;
                }
            }
            else
            {
                for (int j = 0; j < Names.Length; j++)
                {
                    for (i = Nodes.Length - 1; !Topology[i, j]; i--)
                    {
                    }

                    _firstNodes[j] = i;
                }
            }

            return _firstNodes;
        }

        public SpliceGraph(Dictionary<string, Transcript> transcripts, bool orient)
        {
            // A null dictionary returns before any property is set, leaving Nodes, Edges, Names
            // and Topology null; an empty dictionary yields no nodes and throws at Nodes[0].
            if (transcripts == null)
            {
                return;
            }

            Orient = orient;
            Names = transcripts.Keys.ToArray();
            // Keyed by each exon's GetLong value, so an exon shared by several isoforms enters
            // node building once, and the values come out in key order.
            SortedDictionary<long, Range> uniqueExons = new SortedDictionary<long, Range>();
            foreach (Transcript transcript in transcripts.Values)
            {
                foreach (Exon f in transcript.Exons)
                {
                    if (!uniqueExons.ContainsKey(f.GetLong))
                    {
                        uniqueExons.Add(f.GetLong, f);
                    }
                }
            }

            NodeMaker[] nodeMaker = SpliceGraphImpl(uniqueExons.Values.ToArray());
            Topology = new bool[nodeMaker.Length, Names.Length];
            Range[][] ranges = new Range[Names.Length][];
            for (int i = 0; i < Names.Length; i++)
            {
                // Exons are kept in the transcript's own order; SpliceGraphImpl0 only moves
                // forward through the nodes, so the exons must ascend by position.
                ranges[i] = new Range[transcripts[Names[i]].Exons.Length];
                for (int j = 0; j < ranges[i].Length; j++)
                    ranges[i][j] = transcripts[Names[i]].Exons[j];
            }

            Edges = SpliceGraphImpl0(ranges, orient, Topology, nodeMaker);
            Nodes = new Node[nodeMaker.Length];
            for (int i = 0; i < nodeMaker.Length; i++)
            {
                // Node Ids equal their array index here because SpliceGraphImpl numbers nodes in
                // order, and the read walks rely on this when they index Nodes by Id.
                Nodes[i] = new Node(nodeMaker[i]);
            }

            Start = Nodes[0].Start;
            End = Nodes[Nodes.Length - 1].End;
            FirstNodes = GetFirstNodes();
        }        

        public SpliceGraph(Dictionary<string, Protein> proteins, bool orient)
        {
            // Unlike the transcript constructor, an empty dictionary also returns early here,
            // leaving all properties at their defaults.
            if (proteins == null || proteins.Count == 0)
            {
                return;
            }

            Orient = orient;
            Names = proteins.Keys.ToArray();
            SortedDictionary<long, Range> uniqueExons = new SortedDictionary<long, Range>();
            foreach (Protein transcript in proteins.Values)
            {
                foreach (Cds f in transcript.Cdss)
                {
                    if (!uniqueExons.ContainsKey(f.GetLong))
                    {
                        uniqueExons.Add(f.GetLong, f);
                    }
                }
            }

            NodeMaker[] nodeMaker = SpliceGraphImpl(uniqueExons.Values.ToArray());
            bool[,] topology = new bool[nodeMaker.Length, Names.Length];
            Range[][] ranges = new Range[Names.Length][];
            for (int i = 0; i < Names.Length; i++)
            {
                ranges[i] = new Range[proteins[Names[i]].Cdss.Length];
                for (int j = 0; j < ranges[i].Length; j++)
                    ranges[i][j] = proteins[Names[i]].Cdss[j];
            }

            Edges = SpliceGraphImpl0(ranges, orient, topology, nodeMaker);
            Nodes = new Node[nodeMaker.Length];
            for (int i = 0; i < nodeMaker.Length; i++)
            {
                Nodes[i] = new Node(nodeMaker[i]);
            }

            Start = Nodes[0].Start;
            End = Nodes[Nodes.Length - 1].End;
            Topology = topology;
            FirstNodes = GetFirstNodes();
        }

        /// <summary>
        /// Cuts the unique ranges at every start and end coordinate. Boundaries are sorted together
        /// with their start/end flags, and map counts how many ranges are open after each group of
        /// equal coordinates; while it is non-zero, the stretch to the next coordinate becomes a
        /// node. Example: [100,200] and [150,300] give nodes [100,150], [150,200] and [200,300],
        /// while [100,200] and [300,400] give [100,200] and [300,400] with no node over the gap.
        /// Consecutive nodes share their boundary coordinate, so a contiguous step has distance 0.
        /// </summary>
        private static NodeMaker[] SpliceGraphImpl(Range[] uniqRange)
        {
            List<NodeMaker> nodes = new List<NodeMaker>();
            uint[] starts = new uint[uniqRange.Length * 2];
            bool[] isStart = new bool[uniqRange.Length * 2];
            for (int i = 0; i < uniqRange.Length; i++)
            {
                starts[2 * i] = uniqRange[i].Start;
                starts[2 * i + 1] = uniqRange[i].End;
                isStart[2 * i] = true;
                isStart[2 * i + 1] = false;
            }

            Array.Sort(starts, isStart);
            int nodeIndex = 0;
            int map = 0;
            int j = 0;
            while (j < uniqRange.Length * 2)
            {
                int f = j;
                // The whole group is summed before the test, so the order of starts and ends at
                // one coordinate, which the sort does not fix, does not matter.
                while (j < uniqRange.Length * 2 && starts[j] == starts[f])
                {
                    map += isStart[j] ? 1 : -1;
                    j++;
                }

                if (j != uniqRange.Length * 2 && map != 0)
                {
                    nodes.Add(new NodeMaker(starts[f], starts[j], nodeIndex++));
                }
            }
            return nodes.ToArray();
        }

        /// <summary>
        /// Traces every isoform through the nodes, fills Topology, and creates one edge per
        /// distinct ordered node pair it uses. Edge ids are first handed out in discovery order and
        /// stored on the nodes. At the end, edges are renumbered by sorted hash, which means by
        /// (from, to) since from sits in the high 32 bits, and every node map is rewritten from
        /// provisional to final id via edgeId2hash and hash2edgeId.
        /// </summary>
        private static Edge[] SpliceGraphImpl0(Range[][] ranges, bool orient, bool[,] topology, NodeMaker[] nodeMaker)
        {
            int edgeId = 0;
            Dictionary<long, int> edge = new Dictionary<long, int>();
            Dictionary<long, int> hash2edgeId = new Dictionary<long, int>();
            Dictionary<int, long> edgeId2hash = new Dictionary<int, long>();            
            for (int fileCounter = 0; fileCounter < topology.GetLength(1); fileCounter++)
            {
                int mapNodeIndex = 0;
                int prevNodeIndex = -1;
                for (int exonIndex = 0; exonIndex < ranges[fileCounter].Length; exonIndex++)
                {
                    // Skips to the first node lying wholly inside the exon; mapNodeIndex is not
                    // reset between the exons of one isoform.
                    while (mapNodeIndex != nodeMaker.Length && (ranges[fileCounter][exonIndex].Start > nodeMaker[mapNodeIndex].Start || nodeMaker[mapNodeIndex].End > ranges[fileCounter][exonIndex].End))
                    {
                        mapNodeIndex++;
                    }

                    // Visits each node inside the current exon in turn. prevNodeIndex carries over
                    // from the previous exon, so the first node of an exon is linked across the
                    // intron to the last node of the exon before.
                    do
                    {
                        if(prevNodeIndex != -1)
                        {
                            // This is 0 for neighbours inside one exon, since nodes share
                            // boundaries; otherwise it is the gap between exons, for example 300 -
                            // 200 = 100.
                            uint distance = nodeMaker[mapNodeIndex].Start - nodeMaker[prevNodeIndex].End;
                            if(orient)
                            {
                                long hash = ((long)prevNodeIndex << 32) | mapNodeIndex;
                                if (!edge.ContainsKey(hash))
                                {
                                    edge.Add(hash, edgeId);
                                    edgeId2hash.Add(edgeId, hash);
                                    edgeId++;
                                }

                                // Only the first edge seen from a node at a given distance is
                                // recorded, in both maps; another target at the same distance
                                // still gets an Edge but no entry on this node.
                                if (!nodeMaker[prevNodeIndex].Distance2EdgeId.ContainsKey(distance))
                                {                                    
                                    nodeMaker[prevNodeIndex].Distance2EdgeId.Add(distance, edge[hash]);
                                    nodeMaker[prevNodeIndex].NodeToId2EdgeId.Add(mapNodeIndex, edge[hash]);
                                }
                            }
                            else
                            {
                                // Reverse graphs store the edge on the downstream node and point
                                // it upstream, so NodeFrom is the higher index.
                                long hash = ((long)mapNodeIndex << 32) | prevNodeIndex;
                                if (!edge.ContainsKey(hash))
                                {
                                    edge.Add(hash, edgeId);
                                    edgeId2hash.Add(edgeId, hash);
                                    edgeId++;
                                }

                                if (!nodeMaker[mapNodeIndex].Distance2EdgeId.ContainsKey(distance))
                                {                                    
                                    nodeMaker[mapNodeIndex].Distance2EdgeId.Add(distance, edge[hash]);
                                    nodeMaker[mapNodeIndex].NodeToId2EdgeId.Add(prevNodeIndex, edge[hash]);
                                }
                            }
                        }                        

                        prevNodeIndex = mapNodeIndex;
                        topology[mapNodeIndex, fileCounter] = true;                        
                        mapNodeIndex++;
                    } while (mapNodeIndex != nodeMaker.Length && ranges[fileCounter][exonIndex].Start <= nodeMaker[mapNodeIndex].Start && !(nodeMaker[mapNodeIndex].End > ranges[fileCounter][exonIndex].End));
                }
            }

            edgeId = 0;
            Edge[] edges = new Edge[edge.Count];
            foreach (KeyValuePair<long, int> keyValuePair in edge.OrderBy(x => x.Key))
            {
                // Example: provisional ids 0 for (0,2) and 1 for (0,1) become final ids 0 for
                // (0,1) and 1 for (0,2).
                edges[edgeId] = new Edge(edgeId, (int)(keyValuePair.Key >> 32), (int)keyValuePair.Key);
                hash2edgeId[keyValuePair.Key] = edgeId;
                edgeId++;
            }

            foreach (NodeMaker map in nodeMaker)
            {
                foreach (uint distance in map.Distance2EdgeId.Keys.ToArray())
                {
                    // ToArray snapshots the keys because the loop assigns into the same
                    // dictionary.
                    map.Distance2EdgeId[distance] = hash2edgeId[edgeId2hash[map.Distance2EdgeId[distance]]];
                }

                foreach (int nodeNext in map.NodeToId2EdgeId.Keys.ToArray())
                {
                    map.NodeToId2EdgeId[nodeNext] = hash2edgeId[edgeId2hash[map.NodeToId2EdgeId[nodeNext]]];
                }
            }

            return edges;

        }

        /// <summary>
        /// Reads the layout Write produces. Orient is not stored in the stream, so the caller must
        /// pass the orientation the graph was built with; FirstNodes is recomputed, and at least
        /// one node is needed for Start and End.
        /// </summary>
        public SpliceGraph(BinaryReader reader, bool orient)
        {
            Orient = orient;
            int nodesLength = reader.ReadInt32();
            Nodes = new Node[nodesLength];
            for (int i = 0; i < nodesLength; i++)
                Nodes[i] = new Node(reader);

            Start = Nodes[0].Start;
            End = Nodes[Nodes.Length - 1].End;
            nodesLength = reader.ReadInt32();
            Edges = new Edge[nodesLength];
            for (int i = 0; i < nodesLength; i++)
                Edges[i] = new Edge(reader);

            nodesLength = reader.ReadInt32();
            Names = new string[nodesLength];
            for (int i = 0; i < nodesLength; i++)
                Names[i] = reader.ReadString();

            int length1 = reader.ReadInt32();
            int length2 = reader.ReadInt32();
            Topology = new bool[length1, length2];
            for (int i = 0; i < length1; i++)
                for (int j = 0; j < length2; j++)
                    Topology[i, j] = reader.ReadBoolean();

            FirstNodes = GetFirstNodes();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Nodes.Length);
            for (int i = 0; i < Nodes.Length; i++)
                Nodes[i].Write(writer);

            writer.Write(Edges.Length);
            for (int i = 0; i < Edges.Length; i++)
                Edges[i].Write(writer);

            writer.Write(Names.Length);
            for (int i = 0; i < Names.Length; i++)
                writer.Write(Names[i]);

            // Topology is written node by node, with all isoform flags of a node together.
            writer.Write(Topology.GetLength(0));
            writer.Write(Topology.GetLength(1));
            for (int i = 0; i < Topology.GetLength(0); i++)
                for (int j = 0; j < Topology.GetLength(1); j++)
                    writer.Write(Topology[i, j]);
        }

        public uint Min => Nodes[0].Start;

        public uint Max => Nodes.Last().End;

        /// <summary>
        /// Sums sample i over all nodes minus all edges. A read crossing an edge increments both
        /// nodes and the edge, so each such read nets 1: a read over nodes 3 and 4 adds 2 node
        /// counts and 1 edge count.
        /// </summary>
        public double GetFullCoverage(int i)
        {
            return Nodes.Sum(t => t.Score[i]) - Edges.Sum(t => t.Score[i]);
        }

        public uint[] Lengths
        {
            get
            {
                uint[] result = new uint[Names.Length];
                for (int k = 0; k < Names.Length; k++)
                {
                    for (int i = 0; i < Nodes.Length; i++)
                    {
                        if (Topology[i, k])
                        {
                            // Adds the length, as reported by Range.Length, of every node the
                            // isoform covers.
                            result[k] += Nodes[i].Length;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Replaces every node and edge score with a zeroed array of the given size, discarding
        /// earlier counts; the counting Add needs fileCounter to be below amount.
        /// </summary>
        public void InitScore(int amount)
        {
            foreach (Node node in Nodes)
            {
                node.Score = new float[amount];
            }

            foreach (Edge edge in Edges)
            {
                edge.Score = new float[amount];
            }
        }

        /// <summary>
        /// Per-isoform coverage along its own path: node counts added, counts of the edges between
        /// consecutive used nodes subtracted. The guard on last skips only the first used node,
        /// which has no incoming edge on the path.
        /// </summary>
        public double[] GetEachCoverage(int fileCounter)
        {
            double[] result = new double[Names.Length];
            for (int j = 0; j < Names.Length; j++)
            {
                int last = -1;
                for (int i = 0; i < Nodes.Length; i++)
                {
                    if (Topology[i, j])
                    {
                        // The edge is looked up where SpliceGraphImpl0 stored it: on the upstream
                        // node, keyed by the downstream index, for forward graphs, and the other
                        // way round for reverse graphs.
                        if (last != -1)
                            result[j] -= Orient ? Edges[Nodes[last].NodeToId2EdgeId[i]].Score[fileCounter]
                                                : Edges[Nodes[i].NodeToId2EdgeId[last]].Score[fileCounter];
                        last = i;
                        result[j] += Nodes[i].Score[fileCounter];
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Packs each node's Topology row into a ulong with bit j set for isoform j; for example, a
        /// row of true, false, true gives 5.
        /// </summary>
        public ulong[] TopologyBinary
        {
            get
            {
                if (Topology == null) return null;
                ulong[] result = new ulong[Topology.GetUpperBound(0) + 1];
                for (int i = Topology.GetUpperBound(0); i >= 0; i--)
                {
                    for (int j = Topology.GetUpperBound(1); j >= 0; j--)
                    {
                        if (this.Topology[i, j])
                        {
                            result[i] |= 1;
                        }
                        else
                        {
                            result[i] |= 0;
                        }

                        result[i] <<= 1;
                    }

                    result[i] >>= 1;
                }

                return result;
            }
        }

        /// <summary>
        /// Counts one alignment for sample fileCounter. Hits are gathered as ulong keys, with the
        /// node index in the high 32 bits and either uint.MaxValue (for a node) or an edge distance
        /// in the low 32 bits. They go into a HashSet, so a node or edge covered by both mates is
        /// counted once.
        /// </summary>
        public void Add(Alignment<Record2> alignment, StrandSpecificityEnum strandSpecificity, int fileCounter)
        {
            HashSet<ulong> result = new HashSet<ulong>();
            if (alignment.SeqR == null)
            {
                switch (strandSpecificity)
                {
                    case StrandSpecificityEnum.NotStranded:
                        // Only one of the two strand choices passes the orientation test in Add0
                        // for a given read, so not-stranded data is always tried in this graph's
                        // orientation.
                        Add0(alignment.SeqL, true, ref result);
                        Add0(alignment.SeqL, false, ref result);
                        break;
                    case StrandSpecificityEnum.StrandedForward:
                        Add0(alignment.SeqL, false, ref result);
                        break;
                    case StrandSpecificityEnum.StrandedReverse:
                        Add0(alignment.SeqL, true, ref result);
                        break;
                }
            }
            else
            {
                // For pairs, nothing is counted unless both mates yield hits. Stranded modes give
                // the two mates opposite switchStrand values, since Add0 here reads only the
                // reverse flag and not which mate a record is.
                int last;
                HashSet<ulong> mate = new HashSet<ulong>();
                switch (strandSpecificity)
                {
                    case StrandSpecificityEnum.NotStranded:
                        Add0(alignment.SeqL, true, ref result);
                        Add0(alignment.SeqL, false, ref result);
                        last = result.Count;
                        if (last == 0)
                        {
                            return;
                        }

                        Add0(alignment.SeqR, true, ref mate);
                        Add0(alignment.SeqR, false, ref mate);
                        if (mate.Count == 0)
                        {
                            return;
                        }

                        result.UnionWith(mate);
                        break;
                    case StrandSpecificityEnum.StrandedForward:
                        Add0(alignment.SeqL, false, ref result);
                        last = result.Count;
                        if (last == 0)
                        {
                            return;
                        }

                        Add0(alignment.SeqR, true, ref mate);
                        if (mate.Count == 0)
                        {
                            return;
                        }

                        result.UnionWith(mate);
                        break;
                    case StrandSpecificityEnum.StrandedReverse:
                        Add0(alignment.SeqL, true, ref result);
                        last = result.Count;
                        if (last == 0)
                        {
                            return;
                        }

                        Add0(alignment.SeqR, false, ref mate);
                        if (mate.Count == 0)
                        {
                            return;
                        }

                        result.UnionWith(mate);
                        break;
                }
            }

            foreach (ulong tmpResult in result)
            {
                if ((uint)tmpResult == uint.MaxValue)
                {
                    Nodes[tmpResult >> 32].Score[fileCounter]++;
                }
                else
                {
                    // The low half is the distance the walk crossed, which is mapped back to the
                    // edge through the node's Distance2EdgeId.
                    Edges[Nodes[tmpResult >> 32].Distance2EdgeId[(uint)tmpResult]].Score[fileCounter]++;
                }
            }
        }

        /// <summary>
        /// Flag 16 is the SAM reverse-strand bit; the read is walked only if its strand, flipped
        /// when switchStrand is set, equals Orient. Forward graphs start at the first node ending
        /// at or after Pos, and reverse graphs at the last node starting at or before PosEnd. A
        /// fresh Cigar is built because the walk subtracts from its Values in place.
        /// </summary>
        private void Add0(Record2 seq, bool switchStrand, ref HashSet<ulong> result)
        {
            int nodeIndex;
            if ((((seq.Flag & 16) != 0) == switchStrand) == Orient)
            {
                if (Orient)
                {
                    for (nodeIndex = 0; nodeIndex != Nodes.Length && Nodes[nodeIndex].End < seq.Pos; nodeIndex++)
                    {
                    }

                    if (nodeIndex == Nodes.Length)
                    {
                        return;
                    }

                    Add0(nodeIndex, 0, new Cigar(seq.CigarB, true), ref result);
                }
                else
                {
                    for (nodeIndex = Nodes.Length - 1; nodeIndex != -1 && Nodes[nodeIndex].Start > seq.PosEnd; nodeIndex--)
                    {
                    }

                    if (nodeIndex == -1)
                    {
                        return;
                    }

                    Add0(nodeIndex, 0, new Cigar(seq.CigarB, false), ref result);
                }
            }
        }


        /// <summary>
        /// Tests, without counting, whether an alignment fits the graph; a pair fits only if both
        /// mates do. Both mates get the same switchStrand here, because the record-level Add0 flips
        /// the strand of the second mate itself.
        /// </summary>
        public bool Add(Alignment<Record2> alignment, StrandSpecificityEnum strandSpecificity, bool includeBoundaryRead)
        {
            if (alignment.SeqR == null)
            {
                switch (strandSpecificity)
                {
                    case StrandSpecificityEnum.NotStranded:
                        return Add0(alignment.SeqL, true, includeBoundaryRead) || Add0(alignment.SeqL, false, includeBoundaryRead);
                    case StrandSpecificityEnum.StrandedForward:
                        return Add0(alignment.SeqL, false, includeBoundaryRead);
                    case StrandSpecificityEnum.StrandedReverse:
                        return Add0(alignment.SeqL, true, includeBoundaryRead);
                    default:
                        throw new ArgumentOutOfRangeException(nameof(strandSpecificity), strandSpecificity, null);
                }
            }

            switch (strandSpecificity)
            {
                case StrandSpecificityEnum.NotStranded:
                    return (Add0(alignment.SeqL, true, includeBoundaryRead) || Add0(alignment.SeqL, false, includeBoundaryRead))
                    && (Add0(alignment.SeqR, true, includeBoundaryRead) || Add0(alignment.SeqR, false, includeBoundaryRead));
                case StrandSpecificityEnum.StrandedForward:
                    return Add0(alignment.SeqL, false, includeBoundaryRead) && Add0(alignment.SeqR, false, includeBoundaryRead);
                case StrandSpecificityEnum.StrandedReverse:
                    return Add0(alignment.SeqL, true, includeBoundaryRead) && Add0(alignment.SeqR, true, includeBoundaryRead);
                default:
                    throw new ArgumentOutOfRangeException(nameof(strandSpecificity), strandSpecificity, null);
            }
        }

        public bool Add(Record2 rec, StrandSpecificityEnum strandSpecificity, bool includeBoundaryRead)
        {
            switch (strandSpecificity)
            {
                case StrandSpecificityEnum.NotStranded:
                    return Add0(rec, true, includeBoundaryRead) || Add0(rec, false, includeBoundaryRead);
                case StrandSpecificityEnum.StrandedForward:
                    return Add0(rec, false, includeBoundaryRead);
                case StrandSpecificityEnum.StrandedReverse:
                    return Add0(rec, true, includeBoundaryRead);
                default:
                    throw new ArgumentOutOfRangeException(nameof(strandSpecificity), strandSpecificity, null);
            }
        }

        /// <summary>
        /// Flags 1 and 128 mark the second segment of a paired read, and its reverse bit is read
        /// inverted so both mates resolve to the fragment's strand. In forward graphs the walk
        /// starts at the first node ending after Pos, and a read beginning before that node's start
        /// is accepted only if the node is some isoform's first node and includeBoundaryRead is
        /// set. Reverse graphs mirror this with PosEnd and node ends.
        /// </summary>
        private bool Add0(Record2 seq, bool switchStrand, bool includeBoundaryRead)
        {
            //strand on read is equally with pos strand (['+']) xor read is right (['/2']) is equally with strand on read() is equally with ['strand'].
            int i;
            Cigar cigar;
            bool orientation;
            if (((seq.Flag & 1 ) != 0) && ((seq.Flag & 128) != 0 ))
            {
                orientation = (((seq.Flag ^ 16) & 16) == 0) ^ switchStrand;
            }
            else
            {
                orientation = ((seq.Flag & 16) == 0) ^ switchStrand;
            }

            if(orientation != Orient)
            {
                return false;
            }

            if (orientation)
            {
                for (i = 0; i != Nodes.Length && Nodes[i].End <= seq.Pos; i++)
                {
                }

                if (!(i != Nodes.Length && seq.PosEnd >= Nodes[i].Start && (includeBoundaryRead || seq.Pos >= Nodes[i].Start || !FirstNodes.Any(t => i == t)) && !(seq.Pos < Nodes[i].Start && !FirstNodes.Any(t => i == t))))
                {
                    return false;
                }

                cigar = new Cigar(seq.CigarB, true);
            }
            else
            {
                for (i = Nodes.Length - 1; i != -1 && Nodes[i].Start >= seq.PosEnd; i--)
                {
                }

                if (!(i != -1 && seq.Pos <= Nodes[i].End && (includeBoundaryRead || seq.PosEnd <= Nodes[i].End || !FirstNodes.Any(t => i == t)) && !(seq.PosEnd > Nodes[i].End && !FirstNodes.Any(t => i == t))))
                {
                    return false;
                }

                cigar = new Cigar(seq.CigarB, false);
            }

            return Add0(i, 0, cigar, includeBoundaryRead);
        }

        /// <summary>
        /// Walks the CIGAR values through the nodes, with Values[j] holding what is left of the
        /// current value. Negative means the read ends inside node i. Zero means it ends at the
        /// node's end, and the next value must be an edge distance from that node, after which j
        /// skips past it. Positive means the read continues into the contiguous successor at
        /// distance 0. Ids double as indices into Nodes.
        /// </summary>
        private bool Add0(int i, int j, Cigar c, bool includeBoundaryRead)
        {
            while (true)
            {
                c.Values[j] -= (int)Nodes[i].Length;
                switch (c.Values[j].CompareTo(0))
                {
                    case -1:
                        return true;
                    case 0:
                        if (c.Types.Length == ++j)
                        {
                            return true;
                        }

                        // i is reused: it first receives the edge id, then becomes that edge's
                        // target node.
                        if (!Nodes[i].Distance2EdgeId.TryGetValue((uint)c.Values[j], out i))
                        {
                            return false;
                        }

                        i = Nodes[Edges[i].NodeTo].Id;
                        j++;
                        break;
                    case 1:
                        // With no contiguous successor the read overruns the node, which is
                        // accepted only at a node without outgoing edges and only with
                        // includeBoundaryRead.
                        if (!Nodes[i].Distance2EdgeId.ContainsKey(0u))
                            return Nodes[i].IsLast && includeBoundaryRead;
                        i = Nodes[Edges[Nodes[i].Distance2EdgeId[0u]].NodeTo].Id;                           
                        break;
                }
            }
        }

        /// <summary>
        /// Follows the same walk as the boolean version but records keys instead: (i &lt;&lt; 32) |
        /// uint.MaxValue for node i and (i &lt;&lt; 32) | distance for an edge crossed, with
        /// distance 0 for a contiguous step. It subtracts the next node's length right after each
        /// move, so the loop top only tests the sign.
        /// </summary>
        private void Add0(int i, int j, Cigar c, ref HashSet<ulong> tmpResult)
        {
            c.Values[j] -= (int)Nodes[i].Length;
            while (true)
            {
                switch (c.Values[j].CompareTo(0))
                {
                    case -1:
                        tmpResult.Add(((ulong)i << 32) | uint.MaxValue);        
                        return;
                    case 0:
                        j++;
                        if (c.Types.Length == j)
                            tmpResult.Add(((ulong)i << 32) | uint.MaxValue);
                        if (c.Types.Length == j || !Nodes[i].Distance2EdgeId.ContainsKey((uint)c.Values[j]))
                        {
                            return;
                        }

                        tmpResult.Add(((ulong)i << 32) | uint.MaxValue);
                        tmpResult.Add(((ulong)i << 32) | (ulong)c.Values[j]);
                        i = Nodes[Edges[Nodes[i].Distance2EdgeId[(uint)c.Values[j]]].NodeTo].Id;
                        j++;
                        c.Values[j] -= (int)Nodes[i].Length;
                        continue;
                    default:
                        if (Nodes[i].Distance2EdgeId.ContainsKey(0u))                    
                        {
                            tmpResult.Add(((ulong)i << 32) | uint.MaxValue);
                            tmpResult.Add((ulong)i << 32);
                            i = Nodes[Edges[Nodes[i].Distance2EdgeId[0u]].NodeTo].Id;
                            c.Values[j] -= (int)Nodes[i].Length;
                            continue;
                        }

                        // A read overrunning a node with no contiguous successor counts that node
                        // only when the node has no outgoing edges.
                        if (Nodes[i].IsLast)
                        {
                            tmpResult.Add(((ulong)i << 32) | uint.MaxValue);
                        }

                        return;
                }
            }
        }
    }
}
