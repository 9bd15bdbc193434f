using System.Collections.Generic;
using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// A view on one layer of a run's peak list (MS1, one DIA window, the NeuCode peaks, a TIMS
    /// mobility window, ...): peaks, isotope clusters and label multiplets, as label assembly
    /// and the viewer use them. Medians10/20/21 are the ratio medians of label pairs 1/0, 2/0
    /// and 2/1 as functions of intensity, by charge.
    /// </summary>
    public interface IPeakListLayer : IDeisotopingLayer {
        double GetCalibratedRtFromRt(double t);
        int GetIsotopeClusterIndex(int i);
        int GetCustomPeakColorIndex(int i);
        Multiplet[] Multiplets { set; }
        int MultipletCount { get; }
        Multiplet GetMultiplet(int i);
        Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        double GetIsotopeClusterIntensity(int i);
        double GetMultipletIntensity(int i);
        void WriteQuartiles();
        int[] GetPeaksInRectangle(double mzMin, double mzMax, double rtMin, double rtMax, bool recalTimes);
        int GetMultipletCharge(int i);
        double GetCalibratedMultipletMass(int i);
        double GetMassEstimate(int isoClusterIndex);
        Dictionary<int, int> GetMultiplet2ChargePair();
    }
}
