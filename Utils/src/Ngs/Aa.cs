using System.Collections.Generic;

namespace Utils.Ngs
{
    /// <summary>
    /// Standard genetic code. Codon2Aa translates a codon read 5'->3' on the forward strand;
    /// Codon2AaRevComp takes three bases in forward-strand order and translates their reverse
    /// complement, as needed for genes on the reverse strand. Stop is '*', and a codon with a
    /// base other than A, C, G or T gives 'X'.
    /// </summary>
    public static class Aa
    {
        public class CodonTable
        {
            private readonly Dictionary<string, char> table;

            internal CodonTable(Dictionary<string, char> table)
            {
                this.table = table;
            }

            public char this[string codon] => table.TryGetValue(codon.ToUpperInvariant(), out var aa) ? aa : 'X';
        }

        private const string bases = "TCAG";
        private const string aas = "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG";

        public static readonly CodonTable Codon2Aa;
        public static readonly CodonTable Codon2AaRevComp;

        static Aa()
        {
            var fwd = new Dictionary<string, char>();
            var rev = new Dictionary<string, char>();
            for (var i = 0; i < 64; i++)
            {
                var codon = new string(new[] { bases[i >> 4], bases[(i >> 2) & 3], bases[i & 3] });
                fwd.Add(codon, aas[i]);
                rev.Add(new string(new[] { Complement(codon[2]), Complement(codon[1]), Complement(codon[0]) }), aas[i]);
            }
            Codon2Aa = new CodonTable(fwd);
            Codon2AaRevComp = new CodonTable(rev);
        }

        private static char Complement(char c)
        {
            switch (c)
            {
                case 'A': return 'T';
                case 'C': return 'G';
                case 'G': return 'C';
                case 'T': return 'A';
                default: return 'N';
            }
        }
    }
}
