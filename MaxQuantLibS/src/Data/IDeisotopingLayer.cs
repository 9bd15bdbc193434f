using System.Collections.Generic;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A peak list as deisotoping sees it: the peaks with their centre m/z, intensity and time
    /// range (indexed 0 to Count - 1, sorted by m/z), into which the found isotope clusters are
    /// written (CreateIsotopeClusters, and per peak the index of its cluster).
    /// </summary>
    public interface IDeisotopingLayer {
        int Count { get; }
        double[] CenterMz { get; set; }
        double[] Intensities { get; set; }
        double[] MinTimes { get; set; }
        double[] MaxTimes { get; set; }
        Peak GetPeak(int i);
        /// <summary>Per peak the index of the isotope cluster it belongs to (-1 for none).</summary>
        int[] IsotopeClusterIndices { set; }
        int IsotopeClusterCount { get; }
        IsotopeCluster GetIsotopeCluster(int i);
        void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges);
        /// <summary>Computes the intensity of each isotope cluster from its peaks.</summary>
        void PrecalcIntensities();
        /// <summary>Isotope cluster indices grouped by charge: entry c - minCharge lists those of charge c.</summary>
        int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge);
        void SetIsoClusterIdsByCharge(int[][] value);
    }
}
