/*
 * Bundles a chromosome with gene, transcript and protein dictionaries; the constructor assigns
 * none of these getter-only properties, so they stay null.
 */
using System.Collections.Generic;

namespace Utils.Parser.GenomeRange.FeatureFormat.GenomeBioMap
{
    public class Chromosome0
    {
        public Chromosome Chromosome { get; }
        public Dictionary<string, Gene> Genes { get; }
        public Dictionary<string, Transcript> Transcripts{ get; }
        public Dictionary<string, Protein> Proteins { get; }
        
        public Chromosome0()
        {
        }
    }
}
