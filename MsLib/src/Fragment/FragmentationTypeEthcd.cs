/*
 * Exposes EThcD fragmentation as a fragmentation type and as static helpers, all routed through
 * FragmentSeriesEthcd.GetEthcdQueryMasses. The instance override always requests series type Etd,
 * while the static overload lets the caller choose the series type. Each path fills every entry of
 * dependent with -1. The no-annotation helper wraps the static overload and reports only how many
 * masses were produced.
 */
using MsLib.Search;
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Fragment
{
	[Serializable]
	internal class FragmentationTypeEthcd : FragmentationType
	{
	    public FragmentationTypeEthcd(Int32 index) : base(index) { }

		public override String Name
		{
			get { return "ETHCD"; }
		}

		public override Double[] GetQueryMasses(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out PeakAnnotation[] annotation, out Int16[] dependent, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<UInt16, Modification2> specialMods)
		{
			// This is the same call the ETCID type makes, so both types give identical masses and
			// annotations for the same input. secondLoss, includeWater, includeAmmonia and
			// dependentLosses are not forwarded.
			Double[] masses = FragmentSeriesEthcd.GetEthcdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, calcNeighbors, out left, out right, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, EthcdSeriesType.Etd, specialMods);
		    dependent = new Int16[annotation.Length];
		    for (Int32 i = 0; i < dependent.Length; i++)
		        dependent[i] = -1; // no dependent fragments with ETD
			return masses;
		}

	    /// <summary>
	    /// Static variant that takes the series type from the caller instead of fixing it to Etd;
	    /// apart from that extra argument it has the instance method's parameter list.
	    /// </summary>
	    public static Double[] GetQueryMasses(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out PeakAnnotation[] annotation, out Int16[] dependent, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EthcdSeriesType type, Dictionary<UInt16, Modification2> specialMods)
        {
            Double[] masses = FragmentSeriesEthcd.GetEthcdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, calcNeighbors, out left, out right, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            // dependent gets one entry per annotation, so its length follows the annotation array
            // returned by the series builder.
            dependent = new Int16[annotation.Length];
            for (Int32 i = 0; i < dependent.Length; i++)
                dependent[i] = -1; // no dependent fragments with ETD
            return masses;
        }

        /// <summary>
        /// Discards the annotations and returns masses.Length as the peak count; masses, dependent
        /// and the neighbour arrays still come back through the out parameters.
        /// </summary>
        public static Int32 GetQueryMassesNoAnnot(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out Double[] masses, out Int16[] dependent, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EthcdSeriesType type, Dictionary<UInt16, Modification2> specialMods)
        {
            PeakAnnotation[] annotations;
            masses = GetQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotations, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
            return masses.Length;
        }
	}
}
