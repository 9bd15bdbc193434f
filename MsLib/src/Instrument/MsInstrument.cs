/*
 * Declares the abstract base for instrument types. Each subclass supplies processing defaults,
 * some fixed and some chosen per MsDataType, plus a float intensity-smoothing routine. The static
 * properties forward to MsInstruments, and a double overload routes smoothing through the float
 * one.
 */
using System;
using MsLib.Util;

namespace MsLib.Instrument
{
	/// <summary>
	/// An instrument type with the default values of the processing parameters that suit it.
	/// </summary>
	[Serializable]
	public abstract class MsInstrument
	{
		/// <summary>
		/// The value an instrument returns from Centroiding.
		/// </summary>
		public enum CentroidApproach
		{
			Normal,
			None
		}

		/// <summary>
		/// Each of these properties reads MsInstruments on every access and stores nothing here, so
		/// both names return whatever object MsInstruments holds at that moment.
		/// </summary>
		public static MsInstrument thermoOrbi => MsInstruments.thermoOrbi;
		public static MsInstrument brukerTof => MsInstruments.brukerTof;
		public static MsInstrument sciexTof => MsInstruments.sciexTof;
		public static MsInstrument agilentTof => MsInstruments.agilentTof;
		public static MsInstrument brukerTims => MsInstruments.brukerTims;
		public static MsInstrument watersTof => MsInstruments.watersTof;
		public static MsInstrument thermoLtq => MsInstruments.thermoLtq;

		/// <summary>
		/// The index is set once and exposed read-only.
		/// </summary>
		protected MsInstrument(int index)
		{
			Index = index;
		}

		/// <summary>
		/// Position of the instrument in the list of <see cref="MsInstruments.GetAllInstruments"/>.
		/// </summary>
		public int Index { get; }

		public abstract string Name { get; }
		public abstract CentroidApproach Centroiding { get; }
		public abstract double IntensityThresholdDefault { get; }
		public abstract bool IntensityDependentCalibrationDefault { get; }
		public abstract double CentroidHalfWidthDefault { get; }
		public abstract bool CentroidHalfWidthInPpmDefault { get; }
		public abstract bool CentroidMatchTolInPpmDefault { get; }
		public abstract bool IsotopeMatchTolInPpmDefault { get; }
		public abstract double IsotopeTimeCorrelationDefault { get; }
		public abstract double TheorIsotopeCorrelationDefault { get; }
		public abstract bool RecalibrationInPpmDefault { get; }
		public abstract double PrecursorToleranceFirstSearchDefault { get; }
		public abstract double PrecursorToleranceMainSearchDefault { get; }
		public abstract bool PrecursorToleranceUnitPpmDefault { get; }
		public abstract bool IndividualPeptideMassTolerancesDefault { get; }
		public abstract bool UseMs1CentroidsDefault { get; }
		public abstract bool UseMs2CentroidsDefault { get; }
		public abstract double MinScoreForCalibrationDefault { get; }
		public abstract bool CutPeaksDefault { get; }
		public abstract int GapScansDefault { get; }
		/// <summary>
		/// These defaults can differ by data type, so they are methods taking MsDataType rather
		/// than properties.
		/// </summary>
		public abstract double GetCentroidMatchTolDefault(MsDataType dataType);
		public abstract double GetIsotopeMatchTolDefault(MsDataType dataType);
		public abstract bool GetAdvancedPeakSplittingDefault(MsDataType dataType);
		public abstract IntensityDetermination GetIntensityDeterminationDefault(MsDataType dataType);
		public abstract int GetMaxChargeDefault(MsDataType dataType);
		public abstract double GetValleyFactorDefault(MsDataType dataType);
		public abstract double GetIsotopeValleyFactorDefault(MsDataType dataType);
		public abstract int GetMinPeakLengthDefault(MsDataType dataType);
		/// <summary>
		/// Each instrument implements smoothing on float arrays; the double overload below also
		/// ends up here.
		/// </summary>
		public abstract float[] SmoothIntensityProfile(float[] origProfile);

		/// <summary>
		/// Each value is narrowed to float, smoothed, and widened back, so results carry float
		/// precision only. For example, 123456789.0 becomes 123456792 before smoothing.
		/// </summary>
		public double[] SmoothIntensityProfile(double[] origProfile)
		{
			float[] smooth = SmoothIntensityProfile(Array.ConvertAll(origProfile, x => (float)x));
			return Array.ConvertAll(smooth, x => (double)x);
		}

		/// <summary>
		/// Returns Name, so an instrument formats as its name wherever it is converted to a string.
		/// </summary>
		public override string ToString() => Name;
	}
}
