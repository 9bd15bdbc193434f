// Stand-in for the vendor library Agilent.MassSpectrometry.DataAnalysis (a device library that
// can't be had here). It holds only the members that PluginRawAgilent calls, and reads a plain text
// format of its own instead of the vendor's binary data: a data folder "<name>.d" whose AcqData
// subfolder holds "spectra.txt":
//
//   lines starting with '#' and blank lines are ignored;
//   "scan key=value ..." starts the next scan (scans are numbered 0, 1, 2, ... in file order); keys:
//       rt         retention time in minutes (required)
//       ms         1 for MS, 2 for MS/MS (default 1)
//       polarity   + or - (default +)
//       energy     collision energy (MS/MS)
//       precursor  precursor m/z (MS/MS)
//       low, high  the measured m/z range (default: the lowest and highest peak)
//   "<m/z> <intensity>" adds a peak to the current scan.
// The total ion chromatogram is the sum of each scan's intensities.
namespace Agilent.MassSpectrometry.DataAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public enum IonPolarity { Positive, Negative, Mixed, Unassigned }

    public enum MSLevel { All, MS, MSMS }

    public interface IRange
    {
        double Start { get; }
        double End { get; }
    }

    public interface IMsdrPeakFilter
    {
    }

    public interface IBDAChromData
    {
        double[] XArray { get; }
        float[] YArray { get; }
    }

    public interface IBDAMSScanFileInformation
    {
        long TotalScansPresent { get; }
    }

    public interface IBDASpecData
    {
        double[] XArray { get; }
        float[] YArray { get; }
        IonPolarity IonPolarity { get; }
        MSLevel MSLevelInfo { get; }
        IRange MeasuredMassRange { get; }
        IRange[] AcquiredTimeRange { get; }
        double CollisionEnergy { get; }
        double[] GetPrecursorIon(ref int precursorCount);
    }

    public interface IMsdrDataReader
    {
        IBDAMSScanFileInformation MSScanFileInformation { get; }
        bool OpenDataFile(string fileName);
        IBDAChromData GetTIC();
        IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMSFilter, IMsdrPeakFilter peakMSMSFilter);
    }

    internal sealed class Range : IRange
    {
        internal Range(double start, double end)
        {
            Start = start;
            End = end;
        }

        public double Start { get; }
        public double End { get; }
    }

    internal sealed class SpecData : IBDASpecData
    {
        internal readonly List<double> mz = new List<double>();
        internal readonly List<float> intensity = new List<float>();
        internal double rt, precursor = double.NaN, low = double.NaN, high = double.NaN;

        public double[] XArray => mz.ToArray();
        public float[] YArray => intensity.ToArray();
        public IonPolarity IonPolarity { get; internal set; } = IonPolarity.Positive;
        public MSLevel MSLevelInfo { get; internal set; } = MSLevel.MS;
        public IRange MeasuredMassRange => new Range(double.IsNaN(low) ? (mz.Count > 0 ? mz.Min() : 0) : low, double.IsNaN(high) ? (mz.Count > 0 ? mz.Max() : 0) : high);
        public IRange[] AcquiredTimeRange => new IRange[] {new Range(rt, rt)};
        public double CollisionEnergy { get; internal set; }

        public double[] GetPrecursorIon(ref int precursorCount)
        {
            precursorCount = double.IsNaN(precursor) ? 0 : 1;
            return precursorCount == 0 ? new double[0] : new[] {precursor};
        }
    }

    internal sealed class ChromData : IBDAChromData
    {
        public double[] XArray { get; internal set; }
        public float[] YArray { get; internal set; }
    }

    internal sealed class ScanFileInformation : IBDAMSScanFileInformation
    {
        public long TotalScansPresent { get; internal set; }
    }

    public class MsdrPeakFilter : IMsdrPeakFilter
    {
    }

    public class MassSpecDataReader : IMsdrDataReader
    {
        private readonly List<SpecData> scans = new List<SpecData>();

        public IBDAMSScanFileInformation MSScanFileInformation => new ScanFileInformation {TotalScansPresent = scans.Count};

        public bool OpenDataFile(string fileName)
        {
            scans.Clear();
            SpecData current = null;
            foreach (string raw in File.ReadAllLines(Path.Combine(fileName, "AcqData", "spectra.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                if (w[0] == "scan")
                {
                    current = new SpecData();
                    scans.Add(current);
                    foreach (string field in w.Skip(1))
                    {
                        string key = field.Substring(0, field.IndexOf('='));
                        string value = field.Substring(key.Length + 1);
                        switch (key)
                        {
                            case "rt": current.rt = Parse(value); break;
                            case "ms": current.MSLevelInfo = value == "1" ? MSLevel.MS : MSLevel.MSMS; break;
                            case "polarity": current.IonPolarity = value == "-" ? IonPolarity.Negative : IonPolarity.Positive; break;
                            case "energy": current.CollisionEnergy = Parse(value); break;
                            case "precursor": current.precursor = Parse(value); break;
                            case "low": current.low = Parse(value); break;
                            case "high": current.high = Parse(value); break;
                            default: throw new InvalidDataException("Unknown scan field " + key);
                        }
                    }
                }
                else
                {
                    current.mz.Add(Parse(w[0]));
                    current.intensity.Add((float) Parse(w[1]));
                }
            }
            return true;
        }

        private static double Parse(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        public IBDAChromData GetTIC()
        {
            return new ChromData {XArray = scans.Select(s => s.rt).ToArray(), YArray = scans.Select(s => s.intensity.Sum()).ToArray()};
        }

        public IBDASpecData GetSpectrum(int rowNumber, IMsdrPeakFilter peakMSFilter, IMsdrPeakFilter peakMSMSFilter)
        {
            return scans[rowNumber];
        }
    }
}
