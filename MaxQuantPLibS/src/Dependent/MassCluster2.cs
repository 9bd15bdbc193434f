/*
 * Gathers masses into a cluster, keeping values only for non-decoy entries and just counting
 * decoys; the MassCluster2 overload of Add merges another cluster's masses and decoy count into
 * this one.
 */
using System.Collections.Generic;

namespace MaxQuantPLibS.Dependent {
    internal class MassCluster2 {
        private readonly List<double> masses = new List<double>();

        internal int Count => masses.Count;
        internal int DecoyCount { get; private set; }

        internal void Add(double dm, bool decoy) {
            if (!decoy) {
                masses.Add(dm);
            } else {
                DecoyCount++;
            }
        }

        internal double[] GetMasses() {
            return masses.ToArray();
        }

        public void Add(MassCluster2 mc) {
            masses.AddRange(mc.masses);
            DecoyCount += mc.DecoyCount;
        }
    }
}
