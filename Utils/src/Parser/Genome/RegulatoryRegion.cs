/*
 * Represents one regulatory feature with its coordinates, its type and, for each cell line, the
 * set of feature names it is built from. Both constructors pass cell-line data through Add, which
 * merges into any existing set, so repeated cell lines or sources collapse instead of duplicating.
 * Write and the BinaryReader constructor share one layout: start, end, id, a presence flag with
 * the optional chromosome id, the type as an int, then a count of cell lines, each followed by its
 * own count and sources.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils.Parser.Genome
{
    /// <summary>
    /// A regulatory feature from an Ensembl regulation GFF: its position, type, and for each
    /// cell line in which it was seen, the features it consists of.
    /// </summary>
    public class RegulatoryRegion
    {
        public long Start { get; }
        public long End { get; }
        public string Id { get; }
        public string ChromosomeId { get; }
        public RegulatoryRegionType Type { get; }
        /// <summary>
        /// Keyed by cell line; each value holds the distinct, trimmed source names recorded for
        /// that cell line.
        /// </summary>
        public Dictionary<string, HashSet<string>> SourcesByCellLine { get; } = new Dictionary<string, HashSet<string>>();

        public RegulatoryRegion(long start, long end, string id, string chromosomeId, string[] sources, string cellLine,
            RegulatoryRegionType type)
        {
            Start = start;
            End = end;
            Id = id;
            ChromosomeId = chromosomeId;
            Type = type;
            Add(cellLine, sources);
        }

        public RegulatoryRegion(BinaryReader reader)
        {
            Start = reader.ReadInt64();
            End = reader.ReadInt64();
            Id = reader.ReadString();
            // A false flag restores a null chromosome id, which is how Write marks its absence.
            ChromosomeId = reader.ReadBoolean() ? reader.ReadString() : null;
            Type = (RegulatoryRegionType)reader.ReadInt32();
            var n = reader.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var cellLine = reader.ReadString();
                var m = reader.ReadInt32();
                var sources = new string[m];
                for (var j = 0; j < m; j++) sources[j] = reader.ReadString();
                // Going through Add means a cell line that appears twice in the stream is merged
                // rather than throwing on a duplicate dictionary key.
                Add(cellLine, sources);
            }
        }

        /// <summary>
        /// Records that the region was seen in cellLine, made of the given features.
        /// </summary>
        public void Add(string cellLine, IEnumerable<string> sources)
        {
            if (!SourcesByCellLine.TryGetValue(cellLine, out var set))
            {
                set = new HashSet<string>();
                SourcesByCellLine.Add(cellLine, set);
            }
            // Sources are trimmed before merging, so " a" and "a" count as one entry. An empty
            // sources sequence still registers the cell line, with an empty set.
            set.UnionWith(sources.Select(s => s.Trim()));
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Start);
            writer.Write(End);
            writer.Write(Id);
            // The flag lets a null chromosome id round-trip, since BinaryWriter cannot write a
            // null string.
            writer.Write(ChromosomeId != null);
            if (ChromosomeId != null) writer.Write(ChromosomeId);
            writer.Write((int)Type);
            writer.Write(SourcesByCellLine.Count);
            foreach (var e in SourcesByCellLine)
            {
                writer.Write(e.Key);
                writer.Write(e.Value.Count);
                foreach (var s in e.Value) writer.Write(s);
            }
        }
    }
}
