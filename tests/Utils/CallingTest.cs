using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Utils.Ngs.Calling;
using Utils.Parser.Dna;
using Utils.Parser.Ngs.Positions;
using Xunit;

namespace Tests.Utils
{
    public class CallingTest
    {
        private static SpileupPosition Pileup(string bases, string[] inserts = null, ushort[] deletions = null)
        {
            var p = new SpileupPosition();
            foreach (var c in bases) p.Add(c);
            foreach (var s in inserts ?? new string[0]) p.Add(s);
            foreach (var d in deletions ?? new ushort[0]) p.Add(d);
            return p;
        }

        private static bool Call(PositionRecord pr, List<Variant> vars, BitArrayX seq, int pos, int minTotalDepth,
            int minAltDepth, double minAltFreq)
        {
            var m = typeof(Calling).GetMethod("IsCallable", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)m.Invoke(null, new object[] { pr, vars, seq, pos, "1", minTotalDepth, minAltDepth, minAltFreq });
        }

        /// <summary>
        /// At a position whose reference base is C, a second sample with 4 of 10 reads showing T
        /// calls one SNP (reference and alternative counts per sample); a 2-base deletion seen in
        /// 3 reads of that sample is called with the deleted bases from the genome.
        /// </summary>
        [Fact]
        public void SnpAndDeletionAreCalledFromPileup()
        {
            var genome = new BitArrayX("AACCGTTAGC", Set.DnaN);
            var sample0 = Pileup("CCCCCCCC");
            var sample1 = Pileup("CCCCCCTTTT", deletions: new ushort[] { 2, 2, 2 });
            var pr = new PositionRecord(0, 3, new IPosition[] { sample0, sample1 });
            var vars = new List<Variant>();
            Assert.True(Call(pr, vars, genome, 3, 8, 3, 0.2));
            var snp = vars.Single(v => v.VarType == VariantType.Snp);
            Assert.Equal("C", snp.Ref);
            Assert.Equal("T", snp.Alt);
            Assert.Equal(new ushort[] { 8, 6 }, snp.RefCounts);
            Assert.Equal(new ushort[] { 0, 4 }, snp.AltCounts);
            var del = vars.Single(v => v.VarType == VariantType.Del);
            Assert.Equal("CGT", del.Ref);
            Assert.Equal("C", del.Alt);
            Assert.Equal(new ushort[] { 0, 3 }, del.AltCounts);

            // With a 50% frequency threshold neither allele qualifies.
            Assert.False(Call(pr, new List<Variant>(), genome, 3, 8, 3, 0.5));
            // A reference base N is never called.
            Assert.False(Call(pr, new List<Variant>(), new BitArrayX("AANCGTTAGC", Set.DnaN), 2, 1, 1, 0.0));
        }
    }
}
