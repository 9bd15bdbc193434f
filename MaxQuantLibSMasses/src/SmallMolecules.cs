/*
 * Builds on first use a dictionary from nominal mass to small-molecule clusters, and looks
 * clusters up in it. Compositions builds the table through CreateCompositions, which hands one
 * empty dictionary to each partial table's InitCompositions in turn. The finished table is stored
 * only after CreateCompositions has returned, so this property never hands out a table that is
 * half filled. GetClusters reads through Compositions, so the first lookup triggers the build.
 */
using System.Collections.Generic;

namespace MaxQuantLibS.Masses {
    /// <summary>
    /// The small-molecule table: nominal mass to the clusters registered at that mass, filled once
    /// from all partial tables.
    /// </summary>
    public static class SmallMolecules {
        private static Dictionary<int, SmallMoleculeCluster[]> compositions;
        private static readonly object lockObj = new object();

        /// <summary>
        /// Checked twice. The first check, outside the lock, spares every later call the lock. The
        /// second check, inside the lock, stops a thread that also saw null from building the table
        /// a second time.
        /// </summary>
        public static Dictionary<int, SmallMoleculeCluster[]> Compositions {
            get {
                if (compositions == null) {
                    lock (lockObj) {
                        if (compositions == null) {
                            compositions = CreateCompositions();
                        }
                    }
                }
                return compositions;
            }
        }

        /// <summary>
        /// A nominal mass with no entry gives a new empty array rather than null, so callers can
        /// loop over the result without checking it.
        /// </summary>
        public static SmallMoleculeCluster[] GetClusters(int nominalMass) {
            return Compositions.TryGetValue(nominalMass, out SmallMoleculeCluster[] result) ? result : new SmallMoleculeCluster[0];
        }

        /// <summary>
        /// All partial tables write into the same dictionary, in the order of these calls.
        /// </summary>
        private static Dictionary<int, SmallMoleculeCluster[]> CreateCompositions() {
            Dictionary<int, SmallMoleculeCluster[]> result = new Dictionary<int, SmallMoleculeCluster[]>();
            SmallMolecules006.InitCompositions(result);
            SmallMolecules008.InitCompositions(result);
            SmallMolecules010.InitCompositions(result);
            SmallMolecules012.InitCompositions(result);
            SmallMolecules014.InitCompositions(result);
            SmallMolecules016.InitCompositions(result);
            SmallMolecules018.InitCompositions(result);
            SmallMolecules020.InitCompositions(result);
            SmallMolecules022.InitCompositions(result);
            SmallMolecules024.InitCompositions(result);
            SmallMolecules026.InitCompositions(result);
            SmallMolecules028.InitCompositions(result);
            SmallMolecules030.InitCompositions(result);
            SmallMolecules032.InitCompositions(result);
            SmallMolecules034.InitCompositions(result);
            SmallMolecules036.InitCompositions(result);
            SmallMolecules038.InitCompositions(result);
            SmallMolecules040.InitCompositions(result);
            SmallMolecules042.InitCompositions(result);
            SmallMolecules044.InitCompositions(result);
            return result;
        }
    }
}
