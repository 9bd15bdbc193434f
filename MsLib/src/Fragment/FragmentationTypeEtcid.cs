/*
 * Registers ETCID as a fragmentation type whose query masses come entirely from the shared EThcD
 * series builder, called with series type Etd.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search;

namespace MsLib.Fragment
{
	[Serializable]
	public class FragmentationTypeEtcid : FragmentationType
	{
	    public FragmentationTypeEtcid(Int32 index) : base(index) { }

		public override String Name
		{
			get { return "ETCID"; }
		}

		public override Double[] GetQueryMasses(String sequence, Int32[] ntermInds, Int32[] ctermInds, Double[] ntermMass, Double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, Int32 charge, out PeakAnnotation[] annotation, out Int16[] dependent, Boolean calcNeighbors, out Int16[] left, out Int16[] right, Boolean includeNeutralLoss, Boolean secondLoss, Boolean higherCharges, Boolean includeWater, Boolean includeAmmonia, Boolean dependentLosses, Double[] fixedMasses, Char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<UInt16, Modification2> specialMods)
		{
			// Of the search flags, only includeNeutralLoss and higherCharges are passed on.
			// secondLoss, includeWater, includeAmmonia and dependentLosses do not affect the
			// result, and dependent is sized from the returned annotations.
			Double[] masses = FragmentSeriesEthcd.GetEthcdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, calcNeighbors, out left, out right, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, EthcdSeriesType.Etd, specialMods);
            dependent = new Int16[annotation.Length];
            for (Int32 i = 0; i < dependent.Length; i++)
                dependent[i] = -1; // no dependent fragments with ETD
			return masses;
		}
	}
}
