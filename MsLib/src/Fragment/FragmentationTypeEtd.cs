/*
 * Builds the ETD fragmentation type. The instance override fixes the series to
 * EtdSeriesType.RestrictedPlusY and hands off to a static overload, where the caller can choose
 * the series. That overload gets masses, annotations and neighbours from
 * FragmentSeriesEtd.GetEtdQueryMasses and fills dependent itself. The unannotated static overload
 * calls the annotated static one and returns only the masses and their count.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Fragment
{
	/// <summary>
	/// ETD: c and z ions; the instance methods use the restricted series (c, z-dot, z-prime) with
	/// y ions, the static ones let the caller choose the series.
	/// </summary>
	[Serializable]
	public class FragmentationTypeEtd : FragmentationType
	{
		/// <summary>
		/// FragmentationType builds the shared instance with index 2; ToEnum maps that index to
		/// FragmentationTypeEnum.Etd.
		/// </summary>
		public FragmentationTypeEtd(int index) : base(index) { }
		public override string Name => "ETD";

		/// <summary>
		/// Every caller that goes through a FragmentationType reference gets the RestrictedPlusY
		/// series; other series are reachable only through the static overloads.
		/// </summary>
		public override double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			return GetQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, EtdSeriesType.RestrictedPlusY, specialMods);
		}

		public static double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods)
		{
			// secondLoss, includeWater, includeAmmonia and dependentLosses are not passed on, so
			// they do not change ETD masses. includeNeutralLoss and higherCharges are passed on
			// and do.
			double[] masses = FragmentSeriesEtd.GetEtdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out annotation, calcNeighbors, out left, out right, includeNeutralLoss, higherCharges, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
			// One entry per mass, so callers such as Select can index dependent in step with
			// masses.
			dependent = new short[masses.Length];
			for (int i = 0; i < dependent.Length; i++)
			{
				// Every entry is -1, meaning no parent: no ETD peak is recorded as a loss of
				// another peak. For example, 5 masses give {-1,-1,-1,-1,-1}.
				dependent[i] = -1;
			}
			return masses;
		}

		/// <summary>
		/// This method is static and takes an extra type parameter, so it does not override the
		/// base virtual method. Instance calls of GetQueryMassesNoAnnot use the base version, which
		/// reaches RestrictedPlusY through the override above.
		/// </summary>
		public static int GetQueryMassesNoAnnot(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods)
		{
			masses = GetQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out PeakAnnotation[] _, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods);
			return masses.Length;
		}
	}
}
