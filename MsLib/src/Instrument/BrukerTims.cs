/*
 * Supplies the fixed defaults that the MsInstrument base reads for this instrument type, and adds
 * no fields of its own. Every property override returns a constant. Tolerance values come paired
 * with boolean ppm flags: the centroid, precursor and recalibration flags return true here, while
 * the isotope flag returns false. The per-data-type methods switch on Proteins, Peptides and
 * Metabolites and throw on any other MsDataType value. The only computation is
 * SmoothIntensityProfile, which hands the profile to SmoothMean.
 */
using System;
using BaseLibS.Num;
using MsLib.Util;

namespace MsLib.Instrument
{
	/// <summary>
	/// This is a Bruker TIMS class.
	/// </summary>
	[Serializable]
	public class BrukerTims : MsInstrument
	{
		/// <summary>
		/// The index goes unchanged to the MsInstrument constructor, and nothing else is set up.
		/// </summary>
		public BrukerTims(int index)
			: base(index)
		{
		}

		public override string Name
		{
			get
			{
				return "Bruker TIMS";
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
			// A nonzero default threshold of 30, where the other instrument classes alongside
			// return 0.
			get { return 30; }
		}

		public override bool IntensityDependentCalibrationDefault
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Returns 10 for every data type and never throws, unlike the switch-based methods.
		/// CentroidMatchTolInPpmDefault returns true, so if 10 is read as ppm, at m/z 1000 it spans
		/// 0.01.
		/// </summary>
		public override double GetCentroidMatchTolDefault(MsDataType dataType)
		{
			return 10;
		}

		public override bool CentroidMatchTolInPpmDefault
		{
			get
			{
				return true;
			}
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

		public override double GetIsotopeMatchTolDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Proteins:
				case MsDataType.Peptides:
				case MsDataType.Metabolites:
					// The same 0.005 for all three data types, paired with
					// IsotopeMatchTolInPpmDefault returning false, the one tolerance flag here
					// that is off.
					return 0.005;
			}
			// Reached only for an MsDataType value outside the three listed cases; the other
			// switch methods below end the same way.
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
				return true;
			}
		}

		public override double PrecursorToleranceFirstSearchDefault
		{
			get
			{
				// The first and main searches share 70, with PrecursorToleranceUnitPpmDefault
				// true, whereas the Q-TOF and LTQ classes use 0.070 and 0.006 with that flag
				// false.
				return 70;
			}
		}

		public override double PrecursorToleranceMainSearchDefault
		{
			get
			{
				return 70;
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
				// Calibration needs a score of at least 40 by default, against 47 in the Q-TOF and
				// LTQ classes and 70 for the Orbitrap.
				return 40;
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

		/// <summary>
		/// Peptides are capped at charge 4 here, lower than the 5 to 7 returned by the other
		/// instrument classes; proteins get 20 and metabolites 2.
		/// </summary>
		public override int GetMaxChargeDefault(MsDataType dataType)
		{
			switch (dataType)
			{
				case MsDataType.Peptides:
					return 4;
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

		/// <summary>
		/// Returns whatever SmoothMean gives for argument 1, and no median pass is applied first.
		/// </summary>
		public override float[] SmoothIntensityProfile(float[] origProfile)
		{
			return origProfile.SmoothMean(1);
		}
	}
}
