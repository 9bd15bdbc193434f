/*
 * Registers PQD as a fragmentation type whose query masses are built exactly as for CID, by
 * forwarding both query methods unchanged to FragmentSeriesCid.
 */
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Search;
using System.Collections.Generic;

namespace MsLib.Fragment {
	/// <summary>
	/// Pulsed-Q Dissociation (PQD).
	/// Uses the CID fragment series.
	/// </summary>
	[System.Serializable]
	public class FragmentationTypePqd : FragmentationType {
		public FragmentationTypePqd(int index) : base(index) { }
		public override string Name { get { return "PQD"; } }
		
		/// <summary>
		/// Returns annotated masses with diagnostic masses appended after the fragment entries, in
		/// arrays exactly as long as the entries.
		/// </summary>
		public override double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods) {
			return FragmentSeriesCid.GetCidQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}

		/// <summary>
		/// Returns the number of filled entries, including diagnostic masses. masses and the
		/// parallel arrays can be longer than this count, so it must be used as their length.
		/// </summary>
		public override int GetQueryMassesNoAnnot(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods) {
			return FragmentSeriesCid.GetCidQueryMassesNoAnnot(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out masses, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}
	}
}
