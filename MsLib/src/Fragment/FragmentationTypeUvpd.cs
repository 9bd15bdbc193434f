/*
 * Plugs UVPD fragmentation into the FragmentationType family. The type reports its display name
 * and forwards every query-mass request, with arguments unchanged, to FragmentSeriesUvpd.
 */
using System;
using System.Collections.Generic;
using MsLib.Annot;
using BaseLibS.Mol;
using MsLib.Search;

namespace MsLib.Fragment
{
	[Serializable]
	public class FragmentationTypeUvpd : FragmentationType
	{
		/// <summary>
		/// The index is handed to the base class as is, and this type keeps no state of its own.
		/// </summary>
		public FragmentationTypeUvpd(int index)
			: base(index)
		{
		}

		public override string Name
		{
			get
			{
				return "UVPD";
			}
		}

		public override double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			// All out values (annotation, dependent, left and right) are produced by
			// GetUvpdQueryMasses alone, and the flags reach it in the same order they arrive here.
			return FragmentSeriesUvpd.GetUvpdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass,
				fixedMods, varMods, charge,
				out annotation, out dependent, calcNeighbors, out left, out right,
				includeNeutralLoss, secondLoss, higherCharges,
				includeWater, includeAmmonia, dependentLosses,
				fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}
	}
}
