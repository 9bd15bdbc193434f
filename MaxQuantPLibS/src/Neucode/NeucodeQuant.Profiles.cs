using MaxQuantLibS.Data;
using MaxQuantPLibS.Data.Plist;

namespace MaxQuantPLibS.Neucode {
    public static partial class NeucodeQuant {
        /// <summary>
        /// Elution profiles of the NeuCode channels of a multiplet, indexed [isotope position,
        /// label state][channel] (each over the scans of the high-resolution peaks found for that
        /// isotope; null where the state has no peak at the position), and likewise the mass
        /// deviations in ppm of the centroids from the channel m/z.
        /// </summary>
        private static double[,][][] CalcProfiles(Multiplet multiplet, PeakListLayer pl, double[][] dm, double m1,
            int charge, int[][] clusters, out double[,][][] massDevs, double maxPpm, int lysCount, double ppmCal) {
            int nstates = multiplet.IsotopeClusterIndices.Length;
            int niso = GetMaxIso(multiplet, pl);
            double[,][][] profiles = new double[niso, nstates][][];
            massDevs = new double[niso, nstates][][];
            for (int k = 0; k < nstates && k < dm.Length; k++) {
                int icInd = multiplet.IsotopeClusterIndices[k];
                if (icInd < 0) {
                    continue;
                }
                IsotopeCluster ic = pl.GetIsotopeCluster(icInd);
                for (int m = 0; m < ic.Members.Length; m++) {
                    int pos = m + ic.IsotopePatternStart;
                    int[] highRes = clusters[ic.Members[m]];
                    if (pos < 0 || pos >= niso || highRes == null || highRes.Length == 0) {
                        continue;
                    }
                    profiles[pos, k] = GetProfiles(m1, m, ic, dm[k], charge, clusters, pl, out _,
                        out double[][] devs, maxPpm, lysCount, ppmCal);
                    massDevs[pos, k] = devs;
                }
            }
            return profiles;
        }
    }
}
