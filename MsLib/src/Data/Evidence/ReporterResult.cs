using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Evidence
{
	/// <summary>
	/// Isobaric reporter ion intensities of one MS/MS spectrum (impurity corrected and
	/// uncorrected) with their mass deviations in Da, the precursor intensity fraction (PIF),
	/// the reporters' fraction of the spectrum's intensity and the base peak fraction.
	/// </summary>
	public class ReporterResult
	{
		public double[] ReporterIntensities { get; }
		public double[] ReporterIntensitiesNoCorrection { get; }
		public double[] ReporterMassDevs { get; }
		public double ReporterPif { get; }
		public double ReporterFraction { get; }
		public double BasePeakFraction { get; }

		public ReporterResult(double[] reporterIntensities, double[] reporterIntensitiesNoCorrection,
			double[] reporterMassDevs, double reporterPif, double reporterFraction, double basePeakFraction)
		{
			ReporterIntensities = reporterIntensities;
			ReporterIntensitiesNoCorrection = reporterIntensitiesNoCorrection;
			ReporterMassDevs = reporterMassDevs;
			ReporterPif = reporterPif;
			ReporterFraction = reporterFraction;
			BasePeakFraction = basePeakFraction;
		}

		public ReporterResult(BinaryReader reader)
		{
			ReporterIntensities = FileUtils.ReadDoubleArray(reader);
			ReporterIntensitiesNoCorrection = FileUtils.ReadDoubleArray(reader);
			ReporterMassDevs = FileUtils.ReadDoubleArray(reader);
			ReporterPif = reader.ReadDouble();
			ReporterFraction = reader.ReadDouble();
			BasePeakFraction = reader.ReadDouble();
		}

		public void Write(BinaryWriter writer)
		{
			FileUtils.Write(ReporterIntensities ?? new double[0], writer);
			FileUtils.Write(ReporterIntensitiesNoCorrection ?? new double[0], writer);
			FileUtils.Write(ReporterMassDevs ?? new double[0], writer);
			writer.Write(ReporterPif);
			writer.Write(ReporterFraction);
			writer.Write(BasePeakFraction);
		}
	}
}
