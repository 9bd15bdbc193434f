using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Fragment
{
	/// <summary>
	/// A fragmentation method with the theoretical fragment masses it produces for a peptide.
	/// Entries of the mass arrays are singly charged m/z values unless annotated otherwise;
	/// dependent[i] is the index of the peak that peak i is a loss of (-1 if none), left/right
	/// link neighbouring peaks of the same ion series (-1 at a series end).
	/// </summary>
	[Serializable]
	public abstract partial class FragmentationType
	{
		public static readonly FragmentationType cid = new FragmentationTypeCid(0);
		public static readonly FragmentationType hcd = new FragmentationTypeHcd(1);
		public static readonly FragmentationType etd = new FragmentationTypeEtd(2);
		public static readonly FragmentationType pqd = new FragmentationTypePqd(3);
		public static readonly FragmentationType ethcd = new FragmentationTypeEthcd(4);
		public static readonly FragmentationType etcid = new FragmentationTypeEtcid(5);
		public static readonly FragmentationType uvpd = new FragmentationTypeUvpd(6);

		/// <summary>
		/// All types; a type's Index is its position here.
		/// </summary>
		public static readonly FragmentationType[] AllTypes = {cid, hcd, etd, pqd, ethcd, etcid, uvpd};

		protected FragmentationType(int index)
		{
			Index = index;
		}

		public int Index { get; }
		public abstract string Name { get; }

		public abstract double[] GetQueryMasses(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out PeakAnnotation[] annotation, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods);

		/// <summary>
		/// The masses without annotations; returns the number of valid entries of masses.
		/// </summary>
		public virtual int GetQueryMassesNoAnnot(string sequence, int[] ntermInds, int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			masses = GetQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods, charge, out PeakAnnotation[] _, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
			return masses.Length;
		}

		/// <summary>
		/// The masses of all fragments of the whole sequence, without annotations.
		/// </summary>
		public int GetQueryMassesNoAnnot(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods, int charge, out double[] masses, out short[] dependent, bool calcNeighbors, out short[] left, out short[] right, bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods)
		{
			return GetQueryMassesNoAnnot(sequence, null, null, null, null, fixedMods, varMods, charge, out masses, out dependent, calcNeighbors, out left, out right, includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods);
		}

		/// <summary>
		/// The type with the given name (case-insensitive), or null.
		/// </summary>
		public static FragmentationType FromName(string name)
		{
			foreach (FragmentationType t in AllTypes)
			{
				if (string.Equals(t.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return t;
				}
			}
			return null;
		}

		/// <summary>
		/// The type for a method reported by a raw file. Multiphoton dissociation and unknown
		/// methods are matched like CID.
		/// </summary>
		public static FragmentationType FromEnum(FragmentationTypeEnum e)
		{
			switch (e)
			{
				case FragmentationTypeEnum.Hcd: return hcd;
				case FragmentationTypeEnum.Etd: return etd;
				case FragmentationTypeEnum.Pqd: return pqd;
				case FragmentationTypeEnum.Ethcd: return ethcd;
				case FragmentationTypeEnum.Etcid: return etcid;
				case FragmentationTypeEnum.Uvpd: return uvpd;
				default: return cid;
			}
		}

		public static FragmentationTypeEnum ToEnum(FragmentationType t)
		{
			switch (t?.Index)
			{
				case 0: return FragmentationTypeEnum.Cid;
				case 1: return FragmentationTypeEnum.Hcd;
				case 2: return FragmentationTypeEnum.Etd;
				case 3: return FragmentationTypeEnum.Pqd;
				case 4: return FragmentationTypeEnum.Ethcd;
				case 5: return FragmentationTypeEnum.Etcid;
				case 6: return FragmentationTypeEnum.Uvpd;
				default: return FragmentationTypeEnum.Unknown;
			}
		}

		public override bool Equals(object obj) => obj is FragmentationType t && t.Index == Index;
		public override int GetHashCode() => Index;
		public override string ToString() => Name;
	}
}
