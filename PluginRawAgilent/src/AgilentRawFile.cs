/*
 * Reads Agilent .d folder data through the Agilent MassSpecDataReader and exposes it to the
 * RawFile base class. PreInit opens the reader on the base path and sets preInitialized. Each
 * member that uses the reader first calls PreInit when that flag is false, so the folder is opened
 * on first use. Scans are numbered from zero, and per-scan metadata is built from the spectrum the
 * reader returns for one scan number, with several instrument fields set to fixed values.
 */
using System;
using System.IO;
using Agilent.MassSpectrometry.DataAnalysis;
using BaseLibS.Num;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;

namespace PluginRawAgilent
{
	public class AgilentRawFile : RawFile
	{
		/// <summary>
		/// Stays null until PreInit runs.
		/// </summary>
		IMsdrDataReader reader; //only ms data, no chromatogram

		protected override void PreInit()
		{
			//start raw file
			reader = new MassSpecDataReader();
			reader.OpenDataFile(base.Path);
			preInitialized = true;
		}

		protected override float MaximumIntensity
		{
			get
			{
				if (!preInitialized)
				{
					PreInit();
				}

				// Takes the highest point of the whole-run total ion chromatogram.
				return ArrayUtils.Max(reader.GetTIC().YArray);
			}
		}

		public override string Suffix => ".d";

		public override string Name => "Agilent folder";

		public override MsInstrument DefaultInstrument => MsInstrument.agilentTof;

		public override bool IsInstalled => true;

		public override bool IsFolderBased => true;

		public override bool NeedsGrid => false;

		public override bool HasIms => false;

		public override string InstallMessage => "Something went wrong with AgilentRawFile. Should never be accessed since IsInstalled is always true.";

		public override int FirstScanNumber => 0;

		public override int LastScanNumber
		{
			get
			{
				if (!preInitialized)
				{
					PreInit();
				}

				// The reader reports a count, so the last zero-based index is one less: 100 scans
				// give 99.
				return (int)reader.MSScanFileInformation.TotalScansPresent - 1;
			}
		}

		public override bool IsSuitableFile(string path)
		{
			if (!PathIsValid(path))
			{
				return false;
			}

			// A path is accepted when it is valid and holds an AcqData subfolder.
			string fileName = System.IO.Path.Combine(path, "AcqData");
			return Directory.Exists(fileName);
		}

		protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids, out double[] masses, out float[] intensities, float resolution, double mzMin, double mzMax)
		{
			if (!preInitialized)
			{
				PreInit();
			}

			IBDASpecData spec = reader.GetSpectrum(scanNumberMin, null, null);

			masses = spec.XArray;
			intensities = spec.YArray;
		}

		protected override ScanInfo GetInfoForScanNumber(int scanNumber)
		{
			if (!preInitialized)
			{
				PreInit();
			}

			IBDASpecData spec = reader.GetSpectrum(scanNumber, null, null);

			int precursorLength = 0;
			// The reader fills precursorLength with the number of precursor values it returned.
			double[] precursor = spec.GetPrecursorIon(ref precursorLength);

			// When there is no precursor, 0 stands in so the isolation bounds below still get
			// numbers.
			double pre = (precursorLength > 0) ? precursor[0] : 0;

			ScanInfo info = new ScanInfo
			{
				positiveIonMode = spec.IonPolarity == IonPolarity.Positive,
				msLevel = spec.MSLevelInfo == MSLevel.MS ? MsLevel.Ms : MsLevel.MsMs,
				min = spec.MeasuredMassRange.Start,
				max = spec.MeasuredMassRange.End,
				ms2ParentMz = pre,
				tic = (float)ArrayUtils.Sum(spec.YArray),
				rt = (float)spec.AcquiredTimeRange[0].Start,
				hasProfile = true,
				hasCentroid = true,
				isSim = false,
				ms2IsolationMin = pre - 2,
				ms2IsolationMax = pre + 2,
				analyzer = MsmsMassAnalyzerEnum.Tof,
				resolution = float.NaN,
				basepeakIntensity = ArrayUtils.Max(spec.YArray),
				intenseCompFactor = double.NaN,
				emIntenseComp = double.NaN,
				rawOvFtT = double.NaN,
				ms2FragType = FragmentationTypeEnum.Cid,
				summations = 1,
				ionInjectionTime = 1
			};
			// Collision energy is set only for scans whose level is not MS.
			if (info.msLevel != MsLevel.Ms)
			{
				info.energy = (float)spec.CollisionEnergy;
			}

			return info;
		}
	}
}
