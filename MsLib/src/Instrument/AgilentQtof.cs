/*
 * Supplies fixed default processing settings for Agilent Q-TOF data by overriding MsInstrument.
 * Scalar defaults are expression-bodied properties, and defaults that depend on the data type are
 * methods that switch on MsDataType. Each default is a constant; the only computation is the
 * profile smoothing at the end. Every switch handles only Peptides, Proteins and Metabolites and
 * throws for any other value, so a new MsDataType must be added to each switch here.
 */
using System;
using BaseLibS.Num;
using MsLib.Util;

namespace MsLib.Instrument
{
    [Serializable]
    public class AgilentQtof : MsInstrument
    {
        /// <summary>
        /// The index is only forwarded to the MsInstrument constructor; nothing in this class reads
        /// it.
        /// </summary>
        public AgilentQtof(int index) : base(index)
        {
        }

        public override string Name => "Agilent Q-TOF";
        public override CentroidApproach Centroiding => CentroidApproach.Normal;
        /// <summary>
        /// Apart from the name, this threshold of 0 is the only setting that differs from
        /// BrukerQtof, which uses 30.
        /// </summary>
        public override double IntensityThresholdDefault => 0;
        public override bool IntensityDependentCalibrationDefault => true;

        /// <summary>
        /// Returns 0.008 whatever the data type. Because CentroidMatchTolInPpmDefault is false,
        /// this is an absolute tolerance and not ppm, whereas the half width of 35 below is flagged
        /// as ppm.
        /// </summary>
        public override double GetCentroidMatchTolDefault(MsDataType dataType)
        {
            return 0.008;
        }

        public override bool CentroidMatchTolInPpmDefault => false;
        public override double CentroidHalfWidthDefault => 35;
        public override bool CentroidHalfWidthInPpmDefault => true;

        public override double GetIsotopeMatchTolDefault(MsDataType dataType)
        {
            switch (dataType)
            {
                case MsDataType.Peptides:
                    return 0.005;
                case MsDataType.Proteins:
                    return 0.005;
                case MsDataType.Metabolites:
                    return 0.005;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// All three isotope match tolerances of 0.005 are absolute, because this flag is false.
        /// </summary>
        public override bool IsotopeMatchTolInPpmDefault => false;
        public override double IsotopeTimeCorrelationDefault => 0.6;
        public override double TheorIsotopeCorrelationDefault => 0.6;
        public override bool RecalibrationInPpmDefault => false;
        /// <summary>
        /// Both precursor tolerances are absolute because PrecursorToleranceUnitPpmDefault is
        /// false. The first search allows 0.07, more than ten times the 0.006 of the main search.
        /// </summary>
        public override double PrecursorToleranceFirstSearchDefault => 0.07;
        public override double PrecursorToleranceMainSearchDefault => 0.006;
        public override bool PrecursorToleranceUnitPpmDefault => false;
        public override bool IndividualPeptideMassTolerancesDefault => true;
        public override bool UseMs1CentroidsDefault => true;
        public override bool UseMs2CentroidsDefault => true;
        public override double MinScoreForCalibrationDefault => 47;

        public override bool GetAdvancedPeakSplittingDefault(MsDataType dataType)
        {
            return true;
        }

        public override IntensityDetermination GetIntensityDeterminationDefault(MsDataType dataType)
        {
            switch (dataType)
            {
                case MsDataType.Peptides:
                    return IntensityDetermination.Maximum;
                case MsDataType.Proteins:
                    return IntensityDetermination.Maximum;
                case MsDataType.Metabolites:
                    return IntensityDetermination.Maximum;
                default:
                    throw new Exception("Never get here.");
            }
        }

        public override bool CutPeaksDefault => true;

        public override int GapScansDefault => 1;

        /// <summary>
        /// Proteins allow up to 20 charges, against 5 for peptides and 2 for metabolites. An
        /// unlisted data type throws instead of falling back to a default.
        /// </summary>
        public override int GetMaxChargeDefault(MsDataType dataType)
        {
            switch (dataType)
            {
                case MsDataType.Peptides:
                    return 5;
                case MsDataType.Proteins:
                    return 20;
                case MsDataType.Metabolites:
                    return 2;
                default:
                    throw new Exception("Never get here.");
            }
        }

        public override double GetValleyFactorDefault(MsDataType dataType)
        {
            switch (dataType)
            {
                case MsDataType.Peptides:
                    return 1.2;
                case MsDataType.Proteins:
                    return 1.2;
                case MsDataType.Metabolites:
                    return 1.5;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// This switch lists Proteins first, unlike the others; only the values matter: 1.5 for
        /// proteins, 1.2 for peptides and 1.5 for metabolites.
        /// </summary>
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
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Metabolite peaks must be 5 scans long, against 3 for peptides and proteins.
        /// </summary>
        public override int GetMinPeakLengthDefault(MsDataType dataType)
        {
            switch (dataType)
            {
                case MsDataType.Peptides:
                    return 3;
                case MsDataType.Proteins:
                    return 3;
                case MsDataType.Metabolites:
                    return 5;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Returns whatever ArrayUtils.SmoothMean produces for the profile with the parameter 1;
        /// the same call is used for every data type.
        /// </summary>
        public override float[] SmoothIntensityProfile(float[] origProfile)
        {
            return ArrayUtils.SmoothMean(origProfile, 1);
        }
    }
}
