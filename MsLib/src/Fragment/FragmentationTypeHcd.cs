/*
 * Builds the HCD fragmentation type. Both mass methods pass every argument unchanged to the same
 * FragmentSeriesCid methods the CID type uses, so the peaks match CID's for the same input. The
 * two types differ only in Name and Index, and ToEnum maps Index 1 to FragmentationTypeEnum.Hcd.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Fragment
{
	/// <summary>
	/// HCD: y, b and a2 ions with their losses, doubly charged ions and diagnostic ions.
	/// </summary>
	[Serializable]
	public class FragmentationTypeHcd : FragmentationType
	{
		/// <summary>
		/// FragmentationType builds the shared instance with index 1. Equals compares only the
		/// index, so hcd never equals cid even though their masses agree.
		/// </summary>
		public FragmentationTypeHcd(int index) : base(index) { }
		/// <summary>
		/// FromName matches this string case-insensitively, after trimming the name passed in.
		/// </summary>
		public override string Name => "HCD";

		/// <summary>
		/// The same call as in the CID type; a change to the HCD series must be made here, not in
		/// FragmentSeriesCid, or CID changes too.
		/// </summary>
		public override double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			return FragmentSeriesCid.GetCidQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}

		/// <summary>
		/// Overrides the base version, which would build annotations and then discard them, to call
		/// FragmentSeriesCid's unannotated method instead.
		/// </summary>
		public override int GetQueryMassesNoAnnot(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			return FragmentSeriesCid.GetCidQueryMassesNoAnnot(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out masses, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}
	}
}
