/*
 * Provides the constant defaults that the MsInstrument base reads for this instrument type, and
 * adds no fields. Every tolerance flag returns false, including the centroid half-width flag, so
 * all widths here are non-ppm values: 0.1 half-width, 0.008 centroid match, 0.005 isotope, and
 * 0.070 and 0.006 for the precursor searches. The per-data-type switches handle Proteins, Peptides
 * and Metabolites and throw otherwise. SmoothIntensityProfile delegates to SmoothMean.
 */
using System;
using BaseLibS.Num;
using MsLib.Util;

namespace MsLib.Instrument
{
	/// <summary>
	/// This is a thermo-trap class.
	/// </summary>
	[Serializable]
	public class ThermoLtq : MsInstrument
	{
		/// <summary>
		/// The index goes straight to the base constructor.
		/// </summary>
		public ThermoLtq(int index)
			: base(index)
		{
		}

		public override string Name
		{
			get
			{
				return "Thermo LTQ";
			}
		}

		public override MsInstrument.CentroidApproach Centroiding
		{
			get
			{
				return CentroidApproach.Normal;
			}
		}

		public override double IntensityThresholdDefault
		{
			get { return 0; }
		}

		public override bool IntensityDependentCalibrationDefault
		{
			get
			{
				// Intensity-dependent calibration is on by default, as in the two Q-TOF classes.
				return true;
			}
		}

		public override double GetCentroidMatchTolDefault(MsDataType dataType)
		{
			// Returns a constant 0.008 regardless of data type, so this method has no throw path.
			return 0.008;
		}

		public override double CentroidHalfWidthDefault
		{
			get
			{
				// A half-width of 0.1 is paired with CentroidHalfWidthInPpmDefault false; every
				// other instrument class shown returns 35 with that flag true.
				return 0.1;
			}
		}

		public override bool CentroidHalfWidthInPpmDefault
		{
			get
			{
				return false;
			}
		}

		public override bool CentroidMatchTolInPpmDefault
		{
			get
			{
				return false;
			}
		}

		public override double GetIsotopeMatchTolDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					return 0.005;
			}
			throw new Exception("Never get here.");
		}

		public override bool IsotopeMatchTolInPpmDefault
		{
			get
			{
				return false;
			}
		}

		public override double IsotopeTimeCorrelationDefault
		{
			get
			{
				return 0.6;
			}
		}

		public override double TheorIsotopeCorrelationDefault
		{
			get
			{
				return 0.6;
			}
		}

		public override bool RecalibrationInPpmDefault
		{
			get
			{
				// Recalibration is not in ppm, consistent with this class's other flags, which
				// also return false.
				return false;
			}
		}

		public override double PrecursorToleranceFirstSearchDefault
		{
			get
			{
				return 0.070;
			}
		}

		public override double PrecursorToleranceMainSearchDefault
		{
			get
			{
				// The main search value of 0.006 is far tighter than the first search's 0.070, and
				// both are read with the ppm flag false.
				return 0.006;
			}
		}

		public override bool PrecursorToleranceUnitPpmDefault
		{
			get
			{
				return false;
			}
		}

		public override bool IndividualPeptideMassTolerancesDefault
		{
			get
			{
				return true;
			}
		}

		public override bool UseMs1CentroidsDefault
		{
			get
			{
				// MS1 and MS2 centroid use both default to true, matching the Q-TOF classes.
				return true;
			}
		}

		public override bool UseMs2CentroidsDefault
		{
			get
			{
				return true;
			}
		}

		public override double MinScoreForCalibrationDefault
		{
			get
			{
				return 47;
			}
		}

		public override bool GetAdvancedPeakSplittingDefault(MsDataType dataType)
		{
			return true;
		}

		public override IntensityDetermination GetIntensityDeterminationDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					return IntensityDetermination.Maximum;
			}
			throw new Exception("Never get here.");
		}

		public override bool CutPeaksDefault
		{
			get
			{
				return true;
			}
		}

		public override int GapScansDefault
		{
			get
			{
				return 1;
			}
		}

		public override int GetMaxChargeDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
					// Peptides are capped at charge 6, between the Q-TOF value of 5 and the
					// Orbitrap value of 7; proteins get 20 and metabolites 2.
					return 6;
				case MsDataType.Proteins:
					return 20;
				case MsDataType.Metabolites:
					return 2;
			}
			throw new Exception("Never get here.");
		}

		public override double GetValleyFactorDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
					return 1.2;
				case MsDataType.Peptides:
					return 1.2;
				case MsDataType.Metabolites:
					return 1.5;
			}
			throw new Exception("Never get here.");
		}

		public override double GetIsotopeValleyFactorDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
					return 1.5;
				case MsDataType.Peptides:
					return 1.2;
				case MsDataType.Metabolites:
					return 1.5;
			}
			throw new Exception("Never get here.");
		}

		public override int GetMinPeakLengthDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
					return 3;
				case MsDataType.Peptides:
					return 3;
				case MsDataType.Metabolites:
					return 5;
			}
			throw new Exception("Never get here.");
		}

		public override float[] SmoothIntensityProfile(float[] origProfile)
		{
			// Returns what SmoothMean yields with argument 1.
			return origProfile.SmoothMean(1);
		}
	}
}
