/*
 * Stores pileup observations by reference position, creating a PileupPosition the first time a
 * position is seen and appending to it afterwards.
 */
using System.Runtime.CompilerServices;

namespace Utils.Parsing.Ngs.Positions {
    public class PileupPositions : Positions {
        public override void Add(int p, char c) {
            IPosition r;

            if (D.TryGetValue(p, out r))
                r.Add(c);
            else {
                r = new PileupPosition();
                r.Add(c);
                D.Add(p, r);
            }
        }

        /// <summary>
        /// Insertions and deletions are filed one position earlier than bases, so Add(100, "GT")
        /// lands under key 99 beside the base seen there.
        /// </summary>
        public override void Add(int p, string s) {
            --p;
            IPosition r;
            if (D.TryGetValue(p, out r))
                r.Add(s);
            else {
                r = new PileupPosition();
                r.Add(s);
                D.Add(p, r);
            }
        }

        public override void Add(int p, ushort d) {
            --p;
            IPosition r;
            if (D.TryGetValue(p, out r))
                r.Add(d);
            else {
                r = new PileupPosition();
                r.Add(d);
                D.Add(p, r);
            }
        }
    }
}
