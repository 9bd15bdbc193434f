/*
 * Collects pileup events in the inherited map D, keyed by position. The first event at a key
 * creates a SpileupPosition there, and later events at that key are added to it.
 */
namespace Utils.Parser.Ngs.Positions
{
    public class SpileupPositions : Positions
    {
        public override void Add(int p, char c)
        {
            IPosition pos;
            if (D.TryGetValue(p, out pos))
            {
                pos.Add(c);
            }
            else
            {
                pos = new SpileupPosition();
                pos.Add(c);
                D.Add(p, pos);
            }
        }

        public override void Add(int p, string s)
        {
            // Insertions and deletions are filed under the preceding position, so one reported at
            // 100 is stored at key 99.
            --p;
            IPosition pos;
            if (D.TryGetValue(p, out pos))
            {
                pos.Add(s);
            }
            else
            {
                pos = new SpileupPosition();
                pos.Add(s);
                D.Add(p, pos);
            }
        }
        public override void Add(int p, ushort d)
        {
            --p;
            IPosition pos;
            if (D.TryGetValue(p, out pos))
            {
                pos.Add(d);
            }
            else
            {
                pos = new SpileupPosition();
                pos.Add(d);
                D.Add(p, pos);
            }
        }
    }
}
