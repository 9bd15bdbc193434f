using System;
using System.Linq;
using BaseLibS.Ms;
using Agilent.MassSpectrometry.DataAnalysis;
using BaseLibS.Num;
using System.IO;
using MsLib.Instrument;

namespace PluginRawAgilent
{
    public class AgilentRawFile : RawFile
    {
        /// <summary>
        /// Opened lazily by PreInit; every member that uses it first checks preInitialized.
        /// </summary>
        IMsdrDataReader reader; //only ms data, no chromatogram

        protected override void PreInit()
        {
            //start raw file
            reader = new MassSpecDataReader();
            reader.OpenDataFile(base.Path);
            preInitialized = true;
        }

        protected override double MaximumIntensity
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                // The highest signal is taken from the total ion chromatogram, so it is the
                // largest summed scan intensity rather than the largest single peak.
                return reader.GetTIC().YArray.Max();
            }
        }

        public override string Suffix
        {
            get { return ".d"; }
        }

        public override string Name
        {
            get { return "Agilent folder"; }
        }

        public override BaseLibS.Ms.MsInstrument DefaultInstrument
        {
            get { return MsInstruments.agilentTof; }
        }

        public override bool IsInstalled
        {
            get { return true; }
        }

        public override bool IsFolderBased
        {
            get { return true; }
        }

        public override bool NeedsGrid
        {
            get { return false; }
        }

        public override bool HasIms
        {
            get { return false; }
        }

        public override string InstallMessage
        {
            get { return "Something went wrong with AgilentRawFile. Should never be accessed since IsInstalled is always true."; }
        }

        public override int FirstScanNumber
        {
            get { return 0; }
        }

        /// <summary>
        /// gets the last scan number of the raw file
        /// </summary>
        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                // Scan numbers start at 0, so the last one is the total count minus one; an empty
                // file gives -1, and a count beyond int range does not fit the cast.
                return (int)reader.MSScanFileInformation.TotalScansPresent - 1;
            }
        }

        /// <summary>
        /// checks if the path is a data folder containing acquisition data
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool IsSuitableFile(string path)
        {
            //quick check the path is valid
            if (!PathIsValid(path))
            {
                return false;
            }
            string dataFile = Path.Combine(path, "AcqData");
            // A folder counts as suitable only when it holds an AcqData subfolder; nothing inside
            // it is opened here.
            return Directory.Exists(dataFile);
        }

        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids, out double[] masses, out double[] intensities, double resolution, double mzMin, double mzMax)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            // The fallback types still return data when the scan holds only the other storage
            // form.
            DesiredMSStorageType type = readCentroids ? DesiredMSStorageType.PeakElseProfile : DesiredMSStorageType.ProfileElsePeak; //so far, requesting a specific type causes crashes with alkanes, it seems
            try
            {
                //scan filters
                IMsdrPeakFilter peakFilter = new MsdrPeakFilter();
                IMsdrPeakFilter otherMzFilter = new MsdrPeakFilter();
                // Only scanNumberMin is read; the max, ion-mobility, resolution and m/z bounds are
                // not applied to the returned peaks.
                IBDASpecData spectrum = reader.GetSpectrum(scanNumberMin, peakFilter, otherMzFilter, type);
                masses = spectrum.XArray;
                intensities = spectrum.YArray.ToDoubles();
            }
            catch (Exception)
            {
                // Any failure while reading returns a flat two-point spectrum at 300 and 301 with
                // zero intensity instead of throwing, so callers always get arrays of equal
                // length.
                masses = new double[] {300, 301};
                intensities = new double[2];
            }
        }

        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            IBDASpecData spectrum = reader.GetSpectrum(scanNumber, null, null);
            double[] precMass;
            int index;
            precMass = spectrum.GetPrecursorIon(out index);
            // A non-positive index means the scan has no precursor, so the parent m/z falls back
            // to 0 and the isolation window below spans -2 to 2.
            double ms2ParentMz = index > 0 ? precMass[0] : 0;
            ScanInfo scanInfo = new ScanInfo()
            {
                positiveIonMode = spectrum.IonPolarity == IonPolarity.Positive,
                msLevel = spectrum.MSLevelInfo == MSLevel.MS ? MsLevel.MS : MsLevel.MSn,
                min = spectrum.MeasuredMassRange.Start,
                max = spectrum.MeasuredMassRange.End,
                ms2ParentMz = ms2ParentMz,
                tic = (float)spectrum.YArray.Sum(),
                rt = (float)spectrum.AcquiredTimeRange[0].Start,
                hasProfile = true,
                hasCentroid = true,
                isSim = false,
                ms2IsolationMin = ms2ParentMz - 2,
                ms2IsolationMax = ms2ParentMz + 2,
                analyzer = MassAnalyzerEnum.tof, //no other possible for this manufacturer
                resolution = double.NaN,
                basepeakIntensity = spectrum.YArray.Max(),
                intenseCompFactor = double.NaN,
                emIntenseComp = double.NaN,
                rawOvFtT = double.NaN,
                ms2FragType = FragmentationTypeEnum.cid,
                summations = 1,
                ionInjectionTime = 1
            };
            // Collision energy is set only for MSn scans; MS1 scans keep the default value.
            if (scanInfo.msLevel != MsLevel.MS)
            {
                scanInfo.energy = (float)spectrum.CollisionEnergy;
            }
            return scanInfo;
        }
    }
}
