/*
 * Routes pileup events into per-position PileupPosition objects in the shared dictionary D,
 * creating a position on its first event. Bases are stored under the key given, while insertions
 * and deletions are stored one key lower. For example, Add(10, "AC") lands in the entry for key 9,
 * beside any base at 9.
 */
namespace Utils.Parser.Ngs.Positions
{
    public class PileupPositions: Positions
    {
        public override void Add(int p, char c)
        {
            IPosition  bases;
            if (D.TryGetValue(p,out bases))
            {
                bases.Add(c);
            }
            else
            {
                bases =new  PileupPosition();
                bases.Add(c);
                D.Add(p, bases);
            }
        }

        public override void Add(int p, string s)
        {
            // The decrement before lookup attaches the insertion to the preceding position; a new
            // entry is made there if none exists.
            p--;
            IPosition bases;
            if (D.TryGetValue(p, out bases))
            {
                bases.Add(s);
            }
            else
            {
                bases = new PileupPosition();
                bases.Add(s);
                D.Add(p, bases);
            }
        }

        public override void Add(int p, ushort d)
        {
            // Same shift as for insertions: a deletion reported at p is recorded under p - 1.
            p--;
            IPosition b;
            if (D.TryGetValue(p, out b))
            {
                b.Add(d);
            }
            else
            {
                b = new PileupPosition();
                b.Add(d);
                D.Add(p, b);
            }
        }
    }
}
