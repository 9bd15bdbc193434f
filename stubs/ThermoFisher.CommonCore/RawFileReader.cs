// Stand-in for the vendor library ThermoFisher.CommonCore (a device library that can't be had here).
// It holds only the members that PluginRawThermo2 calls, and reads a plain text format of its own
// instead of the vendor's binary .raw files:
//
//   lines starting with '#' and blank lines are ignored;
//   "scan <number> key=value ..." starts a scan; keys (all optional but rt and ms):
//       rt         retention time in minutes
//       ms         MS order: 1, 2 or 3
//       polarity   + or - (default +)
//       data       centroid or profile (default centroid)
//       analyzer   FTMS, ITMS, TOFMS, SQMS, TQMS or Sector (default FTMS)
//       mode       Full or SIM (default Full)
//       activation CID, HCD, ETD, EThcD, ETciD, PQD or MPD (default CID; MS2 and MS3 only)
//       energy     collision energy
//       precursor  the m/z isolated for this scan
//       parent     the scan number of the scan this one was taken from (the precursor's scan)
//       low, high  the scan range in m/z (default: the lowest and highest peak)
//   "trailer <label><TAB><value>" adds one trailer extra entry to the current scan,
//       e.g. "trailer FT Resolution:<TAB>60000" or "trailer Monoisotopic M/Z:<TAB>600.3";
//   "<m/z> <intensity>" adds a peak to the current scan.
// Scans are numbered as written; the first and last scan numbers are the smallest and largest.
namespace ThermoFisher.CommonCore.RawFileReader
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using ThermoFisher.CommonCore.Data;
    using ThermoFisher.CommonCore.Data.Business;
    using ThermoFisher.CommonCore.Data.FilterEnums;
    using ThermoFisher.CommonCore.Data.Interfaces;

    public static class RawFileReaderAdapter
    {
        /// <summary>
        /// Reads and parses the whole text file at once, so a missing file throws, and a file
        /// without scans throws InvalidDataException. The library's FileFactory instead returns an
        /// object whose IsError and FileError report such failures.
        /// </summary>
        public static IRawDataPlus FileFactory(string fileName)
        {
            return new TextRawData(fileName);
        }
    }

    internal sealed class TextScan
    {
        internal int number;
        internal double rt;
        internal int ms = 1;
        internal string polarity = "+", data = "centroid", analyzer = "FTMS", mode = "Full", activation = "CID";
        internal double energy, precursor = double.NaN, low = double.NaN, high = double.NaN;
        internal int parent = -1;
        internal readonly List<string> labels = new List<string>();
        internal readonly List<string> values = new List<string>();
        internal readonly List<double> masses = new List<double>();
        internal readonly List<double> intensities = new List<double>();
    }

    internal sealed class TextRawData : IRawDataPlus
    {
        private readonly SortedDictionary<int, TextScan> scans = new SortedDictionary<int, TextScan>();
        private bool selected;

        internal TextRawData(string fileName)
        {
            TextScan current = null;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("scan "))
                {
                    string[] w = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                    current = new TextScan {number = int.Parse(w[1], CultureInfo.InvariantCulture)};
                    for (int i = 2; i < w.Length; i++) SetField(current, w[i]);
                    scans.Add(current.number, current);
                }
                else if (line.StartsWith("trailer "))
                {
                    string[] w = raw.Trim().Substring(8).Split('\t');
                    current.labels.Add(w[0]);
                    current.values.Add(w.Length > 1 ? w[1] : "");
                }
                else
                {
                    string[] w = line.Split(new[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
                    current.masses.Add(double.Parse(w[0], CultureInfo.InvariantCulture));
                    current.intensities.Add(double.Parse(w[1], CultureInfo.InvariantCulture));
                }
            }
            if (scans.Count == 0) throw new InvalidDataException("No scans in " + fileName);
        }

        private static void SetField(TextScan s, string field)
        {
            int eq = field.IndexOf('=');
            string key = field.Substring(0, eq), value = field.Substring(eq + 1);
            double Num() => double.Parse(value, CultureInfo.InvariantCulture);
            switch (key)
            {
                case "rt": s.rt = Num(); break;
                case "ms": s.ms = (int) Num(); break;
                case "polarity": s.polarity = value; break;
                case "data": s.data = value; break;
                case "analyzer": s.analyzer = value; break;
                case "mode": s.mode = value; break;
                case "activation": s.activation = value; break;
                case "energy": s.energy = Num(); break;
                case "precursor": s.precursor = Num(); break;
                case "parent": s.parent = (int) Num(); break;
                case "low": s.low = Num(); break;
                case "high": s.high = Num(); break;
                default: throw new InvalidDataException("Unknown scan field " + key);
            }
        }

        private TextScan Scan(int scanNumber)
        {
            if (!selected) throw new InvalidOperationException("No instrument selected.");
            return scans[scanNumber];
        }

        public RunHeader RunHeaderEx => new RunHeader {FirstSpectrum = scans.Keys.First(), LastSpectrum = scans.Keys.Last()};

        public void SelectInstrument(Device device, int instrumentIndex)
        {
            if (device != Device.MS || instrumentIndex != 1) throw new ArgumentException("The file holds one MS device.");
            selected = true;
        }

        public LogEntry GetTrailerExtraInformation(int scanNumber)
        {
            TextScan s = Scan(scanNumber);
            return new LogEntry {Labels = s.labels.ToArray(), Values = s.values.ToArray(), Length = s.labels.Count};
        }

        public ScanStatistics GetScanStatsForScanNumber(int scanNumber)
        {
            TextScan s = Scan(scanNumber);
            int n = s.masses.Count;
            int top = n == 0 ? -1 : s.intensities.IndexOf(s.intensities.Max());
            return new ScanStatistics
            {
                StartTime = s.rt,
                LowMass = double.IsNaN(s.low) ? (n > 0 ? s.masses.Min() : 0) : s.low,
                HighMass = double.IsNaN(s.high) ? (n > 0 ? s.masses.Max() : 0) : s.high,
                TIC = s.intensities.Sum(),
                BasePeakMass = top < 0 ? 0 : s.masses[top],
                BasePeakIntensity = top < 0 ? 0 : s.intensities[top],
                NumberOfChannels = n
            };
        }

        public double RetentionTimeFromScanNumber(int scanNumber)
        {
            return Scan(scanNumber).rt;
        }

        /// <summary>
        /// The flag is ignored, and every peak of the scan is returned either way, whereas the
        /// library includes reference and exception peaks only when it is true.
        /// </summary>
        public CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks)
        {
            TextScan s = Scan(scanNumber);
            return new CentroidStream {Masses = s.masses.ToArray(), Intensities = s.intensities.ToArray()};
        }

        public SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats)
        {
            TextScan s = Scan(scanNumber);
            return new SegmentedScan {Positions = s.masses.ToArray(), Intensities = s.intensities.ToArray()};
        }

        public IScanFilter GetFilterForScanNumber(int scanNumber)
        {
            return new TextScanFilter(Scan(scanNumber));
        }

        public IScanEvent GetScanEventForScanNumber(int scanNumber)
        {
            return new TextScanEvent(Scan(scanNumber));
        }

        /// <summary>
        /// Returns the scan named by this scan's own parent key, paired with this scan's precursor,
        /// or an empty array when the scan has no parent. The library instead lists the dependent
        /// scans that the given scan triggered. The precision argument is ignored.
        /// </summary>
        public IScanDependents GetScanDependents(int scanNumber, int filterPrecisionDecimals)
        {
            TextScan s = Scan(scanNumber);
            return new TextScanDependents(s.parent, s.precursor);
        }

        public void Dispose()
        {
            scans.Clear();
        }
    }

    internal sealed class TextScanFilter : IScanFilter
    {
        private readonly TextScan s;

        internal TextScanFilter(TextScan s)
        {
            this.s = s;
        }

        private bool Has(string part) => s.ms > 1 && s.activation.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        private static TriState On(bool b) => b ? TriState.On : TriState.Off;

        public MSOrderType MSOrder => s.ms == 1 ? MSOrderType.Ms : s.ms == 2 ? MSOrderType.Ms2 : s.ms == 3 ? MSOrderType.Ms3 : MSOrderType.Ms4;
        public PolarityType Polarity => s.polarity == "-" ? PolarityType.Negative : PolarityType.Positive;
        public ScanDataType ScanData => s.data == "profile" ? ScanDataType.Profile : ScanDataType.Centroid;
        public ScanModeType ScanMode => s.mode == "SIM" ? ScanModeType.SIM : ScanModeType.Full;
        /// <summary>
        /// Fixed at Off for every scan, whereas the library reports the multiplex state from the
        /// scan's filter.
        /// </summary>
        public TriState Multiplex => TriState.Off;
        public MassAnalyzerType MassAnalyzer => (MassAnalyzerType) Enum.Parse(typeof(MassAnalyzerType), "MassAnalyzer" + s.analyzer, true);
        public TriState ElectronTransferDissociation => On(Has("ET"));
        public TriState HigherEnergyCiD => On(Has("HCD") || Has("EThcD"));
        public TriState PulsedQDissociation => On(Has("PQD"));
        /// <summary>
        /// Fixed at Off for every scan, whereas the library reads this state from the scan's
        /// filter.
        /// </summary>
        public TriState PhotoIonization => TriState.Off;
        public TriState MultiplePhotonDissociation => On(Has("MPD"));

        public ActivationType GetActivation(int index)
        {
            if (s.activation.Equals("ETciD", StringComparison.OrdinalIgnoreCase)) return index == 0 ? ActivationType.ETD : ActivationType.CID;
            if (s.activation.Equals("EThcD", StringComparison.OrdinalIgnoreCase)) return index == 0 ? ActivationType.ETD : ActivationType.HCD;
            return (ActivationType) Enum.Parse(typeof(ActivationType), s.activation, true);
        }

        /// <summary>
        /// The index is ignored, and the scan's single energy value is returned; the library
        /// returns the collision energy of the activation step at that index.
        /// </summary>
        public double GetEnergy(int index)
        {
            return s.energy;
        }

        public override string ToString()
        {
            return $"{s.analyzer} {s.polarity} {s.data} ms{s.ms}";
        }
    }

    internal sealed class TextReaction : IReaction
    {
        public double PrecursorMass { get; set; }
    }

    internal sealed class TextScanEvent : IScanEvent
    {
        private readonly TextScan s;

        internal TextScanEvent(TextScan s)
        {
            this.s = s;
        }

        /// <summary>
        /// Apart from the MS1 check, the index is ignored, so every index of an MS2 or MS3 scan
        /// gives the same precursor; the library returns the reaction at the given index.
        /// </summary>
        public IReaction GetReaction(int index)
        {
            if (s.ms < 2) throw new ArgumentOutOfRangeException(nameof(index), "An MS1 scan has no reaction.");
            return new TextReaction {PrecursorMass = s.precursor};
        }
    }

    internal sealed class TextScanDependents : IScanDependents
    {
        internal TextScanDependents(int parent, double precursor)
        {
            ScanDependentDetailArray = parent < 0
                ? new IScanDependentDetails[0]
                : new IScanDependentDetails[] {new TextScanDependentDetails {ScanIndex = parent, PrecursorMassArray = new[] {precursor}}};
        }

        public IScanDependentDetails[] ScanDependentDetailArray { get; }
    }

    internal sealed class TextScanDependentDetails : IScanDependentDetails
    {
        public int ScanIndex { get; set; }
        public double[] PrecursorMassArray { get; set; }
    }
}

namespace ThermoFisher.CommonCore.Data
{
    public enum TriState
    {
        On,
        Off,
        Any
    }
}

namespace ThermoFisher.CommonCore.Data.Business
{
    public enum Device
    {
        None = -1,
        MS = 0,
        MSAnalog,
        Analog,
        UV,
        Pda,
        Other
    }

    public class RunHeader
    {
        public int FirstSpectrum { get; set; }
        public int LastSpectrum { get; set; }
    }

    public class LogEntry
    {
        public string[] Labels { get; set; }
        public string[] Values { get; set; }
        public int Length { get; set; }
    }

    public class ScanStatistics
    {
        public double StartTime { get; set; }
        public double LowMass { get; set; }
        public double HighMass { get; set; }
        public double TIC { get; set; }
        public double BasePeakMass { get; set; }
        public double BasePeakIntensity { get; set; }
        public int NumberOfChannels { get; set; }
    }

    public class CentroidStream
    {
        public double[] Masses { get; set; }
        public double[] Intensities { get; set; }
    }

    public class SegmentedScan
    {
        public double[] Positions { get; set; }
        public double[] Intensities { get; set; }
    }
}

namespace ThermoFisher.CommonCore.Data.FilterEnums
{
    public enum MSOrderType { Ms = 1, Ms2, Ms3, Ms4 }
    public enum PolarityType { Negative, Positive, Any }
    public enum ScanDataType { Centroid, Profile, Any }
    public enum ScanModeType { Full, Zoom, SIM, SRM, CRM, Any, Q1MS, Q3MS }
    public enum ActivationType { CID, MPD, ECD, PQD, ETD, HCD, Any, SA, PTR, NETD, NPTR, UVPD }
    public enum MassAnalyzerType { MassAnalyzerITMS, MassAnalyzerTQMS, MassAnalyzerSQMS, MassAnalyzerTOFMS, MassAnalyzerFTMS, MassAnalyzerSector, Any }
}

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    using System;
    using ThermoFisher.CommonCore.Data;
    using ThermoFisher.CommonCore.Data.Business;
    using ThermoFisher.CommonCore.Data.FilterEnums;

    public interface IRawDataPlus : IDisposable
    {
        RunHeader RunHeaderEx { get; }
        void SelectInstrument(Device device, int instrumentIndex);
        LogEntry GetTrailerExtraInformation(int scanNumber);
        ScanStatistics GetScanStatsForScanNumber(int scanNumber);
        double RetentionTimeFromScanNumber(int scanNumber);
        CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks);
        SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats);
        IScanFilter GetFilterForScanNumber(int scanNumber);
        IScanEvent GetScanEventForScanNumber(int scanNumber);
        IScanDependents GetScanDependents(int scanNumber, int filterPrecisionDecimals);
    }

    public interface IScanFilter
    {
        MSOrderType MSOrder { get; }
        PolarityType Polarity { get; }
        ScanDataType ScanData { get; }
        ScanModeType ScanMode { get; }
        TriState Multiplex { get; }
        MassAnalyzerType MassAnalyzer { get; }
        TriState ElectronTransferDissociation { get; }
        TriState HigherEnergyCiD { get; }
        TriState PulsedQDissociation { get; }
        TriState PhotoIonization { get; }
        TriState MultiplePhotonDissociation { get; }
        ActivationType GetActivation(int index);
        double GetEnergy(int index);
    }

    public interface IReaction
    {
        double PrecursorMass { get; }
    }

    public interface IScanEvent
    {
        IReaction GetReaction(int index);
    }

    public interface IScanDependents
    {
        IScanDependentDetails[] ScanDependentDetailArray { get; }
    }

    public interface IScanDependentDetails
    {
        int ScanIndex { get; }
        double[] PrecursorMassArray { get; }
    }
}
