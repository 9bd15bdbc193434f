using System;
using System.Collections.Generic;
using System.Globalization;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Predict;

namespace MsLib.Fragment
{
	public abstract partial class FragmentationType
	{
		/// <summary>
		/// The theoretical fragment peaks of one peptide for annotation, as
		/// GetQueryMasses(sequence, ...) gives them with includeNeutralLoss = includeIon and
		/// secondLoss = include2Ion; siteCat1/siteCat2 restrict the N-/C-terminal fragment sites
		/// (null: all), conflictingMods/conflictingModSites are the fixed masses of residues with
		/// conflicting fixed modifications, protNmod/protCmod the fixed terminal modifications and
		/// modified the modifications outside the global table. Diagnostic m/z values are added as
		/// diagnostic peaks. A model that predicts intensities for the peptide removes the
		/// fragments predicted not to be seen; hideEqual removes repeats of an equal mass.
		/// Per peak: types = index of the peak it is a loss of (-1 if none), charges = fragment
		/// charge, neutralLosses = number of losses, seriesTypes = 0 N-terminal, 1 C-terminal,
		/// -1 diagnostic.
		/// </summary>
		public double[] GetQueryMasses(IntensityPredictionModel modelL, string sequence1, int[] siteCat1, int[] siteCat2,
			double[] diagnosticMzs, double[] diagnosticIntensities, PeptideModificationInfo modInfo,
			PeptideModificationState modifications1, FragmentationType fragType, int charge, bool hideEqual,
			bool includeIon, bool include2Ion, bool higherCharges, bool includeWater, bool includeAmmonia,
			bool dependentLosses, double[] conflictingMods, char[] conflictingModSites, Modification protNmod,
			Modification protCmod, Dictionary<ushort, Modification2> modified, out PeakAnnotation[] peakAnnotations,
			out short[] types, out short[] charges, out short[] neutralLosses, out short[] seriesTypes)
		{
			double[] masses = (fragType ?? this).GetQueryMasses(sequence1, siteCat1, siteCat2, null, null, modInfo,
				modifications1, charge, out PeakAnnotation[] annots, out short[] dependent, false, out short[] _,
				out short[] _, includeIon, include2Ion, higherCharges, includeWater, includeAmmonia, dependentLosses,
				conflictingMods ?? new double[0], conflictingModSites ?? new char[0], protNmod, protCmod,
				modified ?? new Dictionary<ushort, Modification2>());
			List<double> m = new List<double>(masses);
			List<PeakAnnotation> a = new List<PeakAnnotation>(annots);
			List<short> dep = new List<short>(dependent);
			if (diagnosticMzs != null)
			{
				foreach (double mz in diagnosticMzs)
				{
					m.Add(mz);
					a.Add(new DiagnosticPeakAnnotation(mz.ToString("F4", CultureInfo.InvariantCulture)));
					dep.Add(-1);
				}
			}
			bool[] keep = new bool[m.Count];
			double[] predicted = modelL?.Predict(sequence1, modifications1, charge, a);
			for (int i = 0; i < keep.Length; i++)
			{
				keep[i] = predicted == null || a[i] is DiagnosticPeakAnnotation || predicted[i] > 0;
			}
			if (hideEqual)
			{
				HashSet<double> seen = new HashSet<double>();
				for (int i = 0; i < keep.Length; i++)
				{
					if (keep[i] && !seen.Add(Math.Round(m[i], 6)))
					{
						keep[i] = false;
					}
				}
			}
			Select(m, a, dep, keep, out masses, out peakAnnotations, out types);
			charges = new short[masses.Length];
			neutralLosses = new short[masses.Length];
			seriesTypes = new short[masses.Length];
			for (int i = 0; i < masses.Length; i++)
			{
				PeakAnnotation pa = peakAnnotations[i];
				charges[i] = (short) pa.Charge;
				short losses = 0;
				while (pa is LossPeakAnnotation lpa)
				{
					losses++;
					pa = lpa.Parent;
				}
				neutralLosses[i] = losses;
				seriesTypes[i] = (short) (pa is DiagnosticPeakAnnotation ? -1 : pa.IsNTerminal ? 0 : 1);
			}
			return masses;
		}

		/// <summary>
		/// The fragment peaks of two (cross-linked) peptides: those of sequence1 (fragment sites
		/// siteCat1/siteCat2, with the diagnostic peaks) followed by those of sequence2 (sites
		/// siteCat3/siteCat4) and the given loss peaks; isFromSecondSequence marks the peaks of
		/// sequence2. Otherwise as the single-peptide overload.
		/// </summary>
		public double[] GetQueryMasses(IntensityPredictionModel modelL, string sequence1, string sequence2, int[] siteCat1,
			int[] siteCat2, int[] siteCat3, int[] siteCat4, double[] diagnosticMzs, double[] diagnosticIntensities,
			double[] theoLossMasses, double[] theoLossIntensities, PeptideModificationInfo modInfo1,
			PeptideModificationInfo modInfo2, PeptideModificationState modifications1,
			PeptideModificationState modifications2, FragmentationType fragType, int charge, bool hideEqual,
			bool includeIon, bool include2Ion, bool higherCharges, bool includeWater, bool includeAmmonia,
			bool dependentLosses, double[] conflictingMods, char[] conflictingModSites, Modification protNmod,
			Modification protCmod, Dictionary<ushort, Modification2> modified, out PeakAnnotation[] peakAnnotations,
			out short[] types, out short[] charges, out short[] neutralLosses, out short[] seriesTypes,
			out bool[] isFromSecondSequence)
		{
			double[] m1 = GetQueryMasses(modelL, sequence1, siteCat1, siteCat2, diagnosticMzs, diagnosticIntensities,
				modInfo1, modifications1, fragType, charge, false, includeIon, include2Ion, higherCharges, includeWater,
				includeAmmonia, dependentLosses, conflictingMods, conflictingModSites, protNmod, protCmod, modified,
				out PeakAnnotation[] a1, out short[] t1, out short[] c1, out short[] n1, out short[] s1);
			double[] m2 = GetQueryMasses(modelL, sequence2, siteCat3, siteCat4, theoLossMasses, theoLossIntensities,
				modInfo2, modifications2, fragType, charge, false, includeIon, include2Ion, higherCharges, includeWater,
				includeAmmonia, dependentLosses, conflictingMods, conflictingModSites, protNmod, protCmod, modified,
				out PeakAnnotation[] a2, out short[] t2, out short[] c2, out short[] n2, out short[] s2);
			List<double> m = new List<double>(m1);
			m.AddRange(m2);
			List<PeakAnnotation> a = new List<PeakAnnotation>(a1);
			a.AddRange(a2);
			List<short> dep = new List<short>(t1);
			foreach (short d in t2)
			{
				dep.Add(d < 0 ? d : (short) (d + m1.Length));
			}
			bool[] keep = new bool[m.Count];
			HashSet<double> seen = new HashSet<double>();
			for (int i = 0; i < keep.Length; i++)
			{
				keep[i] = !hideEqual || seen.Add(Math.Round(m[i], 6));
			}
			Select(m, a, dep, keep, out double[] masses, out peakAnnotations, out types);
			List<short> c = new List<short>(c1);
			c.AddRange(c2);
			List<short> n = new List<short>(n1);
			n.AddRange(n2);
			List<short> s = new List<short>(s1);
			s.AddRange(s2);
			List<short> cs = new List<short>(), ns = new List<short>(), ss = new List<short>();
			List<bool> second = new List<bool>();
			for (int i = 0; i < keep.Length; i++)
			{
				if (keep[i])
				{
					cs.Add(c[i]);
					ns.Add(n[i]);
					ss.Add(s[i]);
					second.Add(i >= m1.Length);
				}
			}
			charges = cs.ToArray();
			neutralLosses = ns.ToArray();
			seriesTypes = ss.ToArray();
			isFromSecondSequence = second.ToArray();
			return masses;
		}

		// The kept entries, with the loss-parent indices renumbered (-1 where the parent is gone).
		private static void Select(IList<double> m, IList<PeakAnnotation> a, IList<short> dep, IList<bool> keep,
			out double[] masses, out PeakAnnotation[] annots, out short[] dependent)
		{
			int[] newInd = new int[m.Count];
			int count = 0;
			for (int i = 0; i < newInd.Length; i++)
			{
				newInd[i] = keep[i] ? count++ : -1;
			}
			masses = new double[count];
			annots = new PeakAnnotation[count];
			dependent = new short[count];
			for (int i = 0; i < newInd.Length; i++)
			{
				if (newInd[i] < 0)
				{
					continue;
				}
				masses[newInd[i]] = m[i];
				annots[newInd[i]] = a[i];
				short d = i < dep.Count ? dep[i] : (short) -1;
				dependent[newInd[i]] = d >= 0 && d < newInd.Length ? (short) newInd[d] : (short) -1;
			}
		}
	}
}
