using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Predict;

namespace MsLib.Fragment
{
	public abstract partial class FragmentationType
	{
		/// <summary>
		/// The theoretical fragment masses of a peptide for scoring, restricted by the intensity
		/// model to the fragments it predicts to be seen (all fragments when it has no prediction).
		/// Per mass: intensities = predicted relative intensity scaled to 0..10000 (null without a
		/// prediction), dependent = index of the peak it is a loss of (-1 if none), neutralLosses =
		/// number of losses, charges = fragment charge. Returns the number of masses.
		/// ctermCappingBefore: the C-terminal capping is already part of the sequence masses (not
		/// used by the series here, which cap the C-terminus themselves).
		/// </summary>
		public int GetQueryMassesNoAnnot(IntensityPredictionModel model, string sequence, PeptideModificationInfo fixedMods,
			PeptideModificationState varMods, FragmentationType fragType, int charge, bool ctermCappingBefore,
			bool includeNeutralLoss, bool secondLoss, bool higherCharges, bool includeWater, bool includeAmmonia,
			bool dependentLosses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod,
			Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out double[] masses,
			out short[] intensities, out short[] dependent, out short[] neutralLosses, out short[] charges)
		{
			masses = GetQueryMasses(model, sequence, null, null, null, null, fixedMods, varMods, fragType, charge, false,
				includeNeutralLoss, secondLoss, higherCharges, includeWater, includeAmmonia, dependentLosses, fixedMasses,
				fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] annotations,
				out dependent, out charges, out neutralLosses, out short[] _);
			double[] predicted = model?.Predict(sequence, varMods, charge, annotations);
			intensities = null;
			if (predicted != null)
			{
				double max = 0;
				foreach (double p in predicted)
				{
					max = Math.Max(max, p);
				}
				intensities = new short[predicted.Length];
				for (int i = 0; i < predicted.Length; i++)
				{
					intensities[i] = max > 0 ? (short) Math.Round(predicted[i] / max * 10000) : (short) 0;
				}
			}
			return masses.Length;
		}
	}
}
