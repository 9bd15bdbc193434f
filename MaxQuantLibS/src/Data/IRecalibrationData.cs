using BaseLibS.Num;

namespace MaxQuantLibS.Data {
    /// <summary>
    /// The mass recalibration of a run: one m/z-dependent correction spline per calibration
    /// segment, and whether the corrections are in ppm (else in Da). ReadCalibration loads them; GetCalibratedRtFromRt maps measured to aligned retention times.
    /// </summary>
    public interface IRecalibrationData {
        CubicSpline[] MzDependentCalibration { get; }
        bool MassRecalibrationInPpm { get; }
        void ReadCalibration();
        /// <summary>The retention time after alignment (calibration) of a measured retention time.</summary>
        double GetCalibratedRtFromRt(double time);
    }
}
