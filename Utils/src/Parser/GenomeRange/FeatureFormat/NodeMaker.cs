/*
 * Builds a splice-graph node step by step: SpliceGraph makes one per elementary segment, fills its
 * edge maps while tracing isoform paths, then turns it into a Node. AddGreyZone keeps the zone
 * list sorted by start, merging ranges that overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap;

namespace Utils.Parser.GenomeRange.FeatureFormat
{
    public class NodeMaker : Range
    {
        public int Id { get; }
        public readonly Dictionary<uint, int> Distance2EdgeId = new Dictionary<uint, int>();
        public readonly Dictionary<int, int> NodeToId2EdgeId = new Dictionary<int, int>();

        public List<Range> GreyZones = new List<Range>();
              
        public NodeMaker(uint start, uint end, int id) : base(start, end)
        {
            Start = start;
            End = end;
            Id = id;
        }

        /// <summary>
        /// Looks for the first zone that overlaps or directly abuts x; for example, zones
        /// [10,20],[30,40] plus x=[19,31] widen the first zone to [10,31], then the forward pass
        /// absorbs [30,40], leaving [10,40]. Zones are changed in place, so a Range passed in may
        /// be altered later.
        /// </summary>
        public void AddGreyZone(Range x)
        {
            var i = 0;
            while (i != GreyZones.Count && (x.Start - 1 > GreyZones[i].End || GreyZones[i].Start - 1 > x.End))
            {
                i++;
            }

            if (GreyZones.Count == i)
            {
                GreyZones.Add(x);
                if (GreyZones.Count > 1)
                {
                    GreyZones = GreyZones.OrderBy(f => f.Start).ToList();
                }
                return;
            }

            GreyZones[i].Start = Math.Min(GreyZones[i].Start, x.Start);
            GreyZones[i].End = Math.Max(GreyZones[i].End, x.End);

            i++;

            while (i < GreyZones.Count)
            {
                if (GreyZones[i - 1].End >= GreyZones[i].Start)
                {
                    GreyZones[i - 1].End = Math.Max(GreyZones[i].End, GreyZones[i - 1].End);
                    GreyZones.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }                
    }
}
