/*
 * Returns the constant defaults that the MsInstrument base reads for the type named Orbitrap, and
 * adds no fields of its own. Every tolerance flag returns true, isotope matching included, so
 * values such as 2, 8, 20 and 4.5 are paired with ppm flags rather than with the non-ppm flags of
 * SciexQtof. More of the methods branch on MsDataType here: proteins get wider centroid and
 * isotope tolerances, advanced peak splitting and a higher charge cap. Any value outside the three
 * listed cases throws. Smoothing chains a median pass into a mean pass.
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
	public class ThermoFtmsInstrument : MsInstrument
	{
		/// <summary>
		/// The index is forwarded to the MsInstrument constructor.
		/// </summary>
		public ThermoFtmsInstrument(int index)
			: base(index)
		{
		}

		public override string Name
		{
			get
			{
				return "Orbitrap";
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

		public override double CentroidHalfWidthDefault
		{
			get
			{
				return 35;
			}
		}

		public override bool CentroidHalfWidthInPpmDefault
		{
			get
			{
				return true;
			}
		}

		public override bool IntensityDependentCalibrationDefault
		{
			get
			{
				return false;
			}
		}

		public override bool IsotopeMatchTolInPpmDefault
		{
			get
			{
				// The isotope tolerance is flagged as ppm here, while every other instrument class
				// shown returns false for this flag.
				return true;
			}
		}

		public override bool CentroidMatchTolInPpmDefault
		{
			get
			{
				return true;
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
				return true;
			}
		}

		public override double PrecursorToleranceFirstSearchDefault
		{
			get
			{
				return 20;
			}
		}

		public override double PrecursorToleranceMainSearchDefault
		{
			get
			{
				// The main search value of 4.5 is narrower than the first search's 20, and both
				// share PrecursorToleranceUnitPpmDefault true. Read as ppm at m/z 1000, they span
				// 0.0045 and 0.02.
				return 4.5;
			}
		}

		public override bool PrecursorToleranceUnitPpmDefault
		{
			get
			{
				return true;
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
				return false;
			}
		}

		public override bool UseMs2CentroidsDefault
		{
			get
			{
				return false;
			}
		}

		public override double MinScoreForCalibrationDefault
		{
			get
			{
				// Calibration needs a score of at least 70, the highest default among the
				// instrument classes shown.
				return 70;
			}
		}

		/// <summary>
		/// Only Proteins returns true; Peptides and Metabolites return false, and any other value
		/// throws.
		/// </summary>
		public override bool GetAdvancedPeakSplittingDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					return false;
				case MsDataType.Proteins:
					return true;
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

		public override double GetIsotopeMatchTolDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					// Peptides and metabolites get 2 and proteins get 10, all under the ppm flag
					// that IsotopeMatchTolInPpmDefault sets.
					return 2;
				case MsDataType.Proteins:
					return 10;
			}
			throw new Exception("Never get here.");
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

		public override double GetCentroidMatchTolDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					// Peptides and metabolites get 8 and proteins get 11.
					// CentroidMatchTolInPpmDefault is true, so 11 read as ppm at m/z 1000 spans
					// 0.011.
					return 8;
				case MsDataType.Proteins:
					return 11;
			}
			throw new Exception("Never get here.");
		}

		public override int GetMaxChargeDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
					// The caps are the highest among these classes: peptides 7 and proteins 25,
					// while metabolites stay at 2.
					return 7;
				case MsDataType.Proteins:
					return 25;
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
					// Proteins use the lowest valley factor here, 1.1, while peptides and
					// metabolites share 1.4.
					return 1.1;
				case MsDataType.Peptides:
					return 1.4;
				case MsDataType.Metabolites:
					return 1.4;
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
					// Minimum peak lengths of 2, 2 and 3 are each shorter than the 3, 3 and 5
					// returned by the other instrument classes.
					return 2;
				case MsDataType.Peptides:
					return 2;
				case MsDataType.Metabolites:
					return 3;
			}
			throw new Exception("Never get here.");
		}

		public override float[] SmoothIntensityProfile(float[] origProfile)
		{
			// A median pass with argument 1 runs first, and its result feeds SmoothMean with
			// argument 2. The other instrument classes apply only SmoothMean with argument 1.
			float[] profile1 = origProfile.SmoothMedian(1);
			return profile1.SmoothMean(2);
		}
	}
}
