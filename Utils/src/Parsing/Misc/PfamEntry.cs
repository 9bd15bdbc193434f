using System.Collections.Generic;

namespace Utils.Parsing.Misc
{
    /// <summary>
    /// One Pfam family: its accession (without version), its short name, and one
    /// "accession;start;end" entry per UniProt sequence region it was found in.
    /// </summary>
    public class PfamEntry
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public List<string> Uniprots { get; } = new List<string>();
    }
}
