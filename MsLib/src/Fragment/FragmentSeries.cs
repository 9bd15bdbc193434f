using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Fragment
{
	/// <summary>
	/// Building blocks of the theoretical fragment spectra. The "terminal masses" of a peptide of
	/// n residues are the n - 1 cumulative residue masses (with modifications) of its fragments:
	/// entry i of the N-terminal masses covers residues 0..i, entry i of the C-terminal masses
	/// covers the last i + 1 residues. The ion series (singly charged m/z) are derived from them.
	/// Annotation tables are indexed by the same position i and cover the first 200 positions.
	/// </summary>
	public static class FragmentSeries
	{
		public const int maxAnnotCount = 200;
		private static readonly object locker = new object();
		private static bool annotCreated;
		private const string waterLoss = "H2O";
		private const string ammoniaLoss = "NH3";
		private const string modLoss = "NL";
		private const string basicResidues = "RKH";
		private const string waterLossResidues = "STED";
		private const string ammoniaLossResidues = "RKQN";

		public static PeakAnnotation a2Annot;
		public static PeakAnnotation[] ySeriesAnnot, y2SeriesAnnot, ySeriesWater, ySeriesAmmonia, ySeriesLoss, ySeriesLoss2;
		public static PeakAnnotation[] bSeriesAnnot, b2SeriesAnnot, bSeriesWater, bSeriesAmmonia, bSeriesLoss, bSeriesLoss2;
		public static PeakAnnotation[] aSeriesAnnot, a2SeriesAnnot, aSeriesWater, aSeriesAmmonia, aSeriesLoss, aSeriesLoss2;
		public static PeakAnnotation[] cSeriesAnnot, c2SeriesAnnot, cSeriesWater, cSeriesAmmonia, cSeriesLoss, cSeriesLoss2;
		public static PeakAnnotation[] xSeriesAnnot, x2SeriesAnnot, xSeriesWater, xSeriesAmmonia, xSeriesLoss, xSeriesLoss2;
		public static PeakAnnotation[] zSeriesAnnot, z2SeriesAnnot, zSeriesWater, zSeriesAmmonia, zSeriesLoss, zSeriesLoss2;
		public static PeakAnnotation[] zDotSeriesAnnot, zPrimeSeriesAnnot, cmSeriesAnnot, cpSeriesAnnot;

		/// <summary>
		/// Creates the annotation tables once; later calls return at once.
		/// </summary>
		public static void CreateAnnot()
		{
			if (annotCreated)
			{
				return;
			}
			lock (locker)
			{
				if (annotCreated)
				{
					return;
				}
				CreateSeries("y", false, out ySeriesAnnot, out y2SeriesAnnot, out ySeriesWater, out ySeriesAmmonia, out ySeriesLoss, out ySeriesLoss2);
				CreateSeries("b", true, out bSeriesAnnot, out b2SeriesAnnot, out bSeriesWater, out bSeriesAmmonia, out bSeriesLoss, out bSeriesLoss2);
				CreateSeries("a", true, out aSeriesAnnot, out a2SeriesAnnot, out aSeriesWater, out aSeriesAmmonia, out aSeriesLoss, out aSeriesLoss2);
				CreateSeries("c", true, out cSeriesAnnot, out c2SeriesAnnot, out cSeriesWater, out cSeriesAmmonia, out cSeriesLoss, out cSeriesLoss2);
				CreateSeries("x", false, out xSeriesAnnot, out x2SeriesAnnot, out xSeriesWater, out xSeriesAmmonia, out xSeriesLoss, out xSeriesLoss2);
				CreateSeries("z", false, out zSeriesAnnot, out z2SeriesAnnot, out zSeriesWater, out zSeriesAmmonia, out zSeriesLoss, out zSeriesLoss2);
				zDotSeriesAnnot = CreateAnnotations("z.", false, 1);
				zPrimeSeriesAnnot = CreateAnnotations("z'", false, 1);
				cmSeriesAnnot = CreateAnnotations("c-", true, 1);
				cpSeriesAnnot = CreateAnnotations("c+", true, 1);
				a2Annot = aSeriesAnnot[1];
				annotCreated = true;
			}
		}

		private static void CreateSeries(string name, bool nTerminal, out PeakAnnotation[] single, out PeakAnnotation[] doubly,
			out PeakAnnotation[] water, out PeakAnnotation[] ammonia, out PeakAnnotation[] loss, out PeakAnnotation[] loss2)
		{
			single = CreateAnnotations(name, nTerminal, 1);
			doubly = CreateAnnotations(name, nTerminal, 2);
			water = single.Select(p => (PeakAnnotation)new LossPeakAnnotation(p, waterLoss)).ToArray();
			ammonia = single.Select(p => (PeakAnnotation)new LossPeakAnnotation(p, ammoniaLoss)).ToArray();
			loss = single.Select(p => (PeakAnnotation)new LossPeakAnnotation(p, modLoss)).ToArray();
			loss2 = single.Select(p => (PeakAnnotation)new LossPeakAnnotation(p, "2" + modLoss)).ToArray();
		}

		private static PeakAnnotation[] CreateAnnotations(string name, bool nTerminal, int charge)
		{
			PeakAnnotation[] result = new PeakAnnotation[maxAnnotCount];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new PeakAnnotation(name, i + 1, charge, nTerminal);
			}
			return result;
		}

		/// <summary>
		/// Residue masses with fixed and variable modifications (specialMods override the table
		/// masses of their modification indices). Conflicting fixed masses (fixedMasses for the
		/// residues in fixedMassesAa) are added to residues that carry no variable modification.
		/// </summary>
		public static double[] GetResidueMasses(string sequence, PeptideModificationInfo fixedMods,
			PeptideModificationState varMods, double[] fixedMasses, char[] fixedMassesAa, Modification fixedNtermMod,
			Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out double ntermDelta,
			out double ctermDelta)
		{
			int n = sequence.Length;
			double[] m = new double[n];
			for (int i = 0; i < n; i++)
			{
				char c = sequence[i];
				m[i] = c < AminoAcids.AaMonoMasses.Length ? AminoAcids.AaMonoMasses[c] : 0;
				ushort vm = varMods != null && i < varMods.Length ? varMods.GetModificationAt(i) : PeptideModificationState.unmodified;
				m[i] += ModMass(vm, specialMods);
				int k = fixedMasses != null && fixedMassesAa != null ? Array.IndexOf(fixedMassesAa, c) : -1;
				if (k >= 0 && k < fixedMasses.Length)
				{
					// A residue with conflicting fixed modifications carries their summed mass,
					// which a non-isotopic variable modification replaces.
					if (vm == PeptideModificationState.unmodified || IsIsotopic(vm, specialMods))
					{
						m[i] += fixedMasses[k];
					}
				}
				else
				{
					m[i] += ModMass(fixedMods != null && i < fixedMods.Length ? fixedMods.GetModificationAt(i) : PeptideModificationState.unmodified, specialMods);
				}
			}
			// A terminal fixed modification given on its own stands for the one that fixedMods holds.
			ntermDelta = (fixedNtermMod?.DeltaMass ?? ModMass(fixedMods?.NTermModification ?? PeptideModificationState.unmodified, specialMods)) +
				ModMass(varMods?.NTermModification ?? PeptideModificationState.unmodified, specialMods);
			ctermDelta = (fixedCtermMod?.DeltaMass ?? ModMass(fixedMods?.CTermModification ?? PeptideModificationState.unmodified, specialMods)) +
				ModMass(varMods?.CTermModification ?? PeptideModificationState.unmodified, specialMods);
			return m;
		}

		private static bool IsIsotopic(ushort mod, Dictionary<ushort, Modification2> specialMods)
		{
			if (specialMods != null && specialMods.TryGetValue(mod, out Modification2 special))
			{
				return special.IsIsotopicMod;
			}
			return mod < Tables.ModificationList.Length && Tables.ModificationList[mod].IsIsotopicMod;
		}

		private static double ModMass(ushort mod, Dictionary<ushort, Modification2> specialMods)
		{
			if (mod == PeptideModificationState.unmodified)
			{
				return 0;
			}
			if (specialMods != null && specialMods.TryGetValue(mod, out Modification2 special))
			{
				return special.DeltaMass;
			}
			return mod < Tables.ModificationList.Length ? Tables.ModificationList[mod].DeltaMass : 0;
		}

		/// <summary>
		/// Cumulative masses of the N-terminal fragments (see class summary). When ntermInds is
		/// given, only these positions are returned; ntermMass, when given, holds an extra mass per
		/// returned fragment. b2Ind is the first position from which doubly charged ions are formed
		/// (the fragment holds a basic residue besides the N-terminus), -1 if none; diInd is the
		/// position of the b2 ion (first b ion of the series), -1 for peptides shorter than three.
		/// </summary>
		public static double[] GetNtermMasses(string sequence, int[] ntermInds, double[] ntermMass, out int b2Ind,
			out int diInd, PeptideModificationInfo fixedMods, PeptideModificationState varMods, double[] fixedMasses,
			char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod,
			Dictionary<ushort, Modification2> specialMods)
		{
			double[] r = GetResidueMasses(sequence, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod,
				fixedCtermMod, specialMods, out double ntermDelta, out double _);
			double[] masses = new double[Math.Max(0, sequence.Length - 1)];
			double sum = ntermDelta;
			for (int i = 0; i < masses.Length; i++)
			{
				sum += r[i];
				masses[i] = sum;
			}
			int[] positions = ntermInds ?? Enumerable.Range(0, masses.Length).ToArray();
			b2Ind = -1;
			for (int k = 0; k < positions.Length; k++)
			{
				if (basicResidues.IndexOf(sequence[positions[k]]) >= 0 || ContainsBasic(sequence, 0, positions[k]))
				{
					b2Ind = k;
					break;
				}
			}
			diInd = -1;
			for (int k = 0; k < positions.Length; k++)
			{
				if (positions[k] == 1)
				{
					diInd = k;
					break;
				}
			}
			return Select(masses, ntermInds, ntermMass);
		}

		/// <summary>
		/// Cumulative masses of the C-terminal fragments (see class summary), analogous to
		/// <see cref="GetNtermMasses"/>; y2Ind is the first position from which doubly charged
		/// ions are formed, -1 if none.
		/// </summary>
		public static double[] GetCtermMasses(string sequence, int[] ctermInds, double[] ctermMass, out int y2Ind,
			PeptideModificationInfo fixedMods, PeptideModificationState varMods, double[] fixedMasses,
			char[] fixedMassesAa, Modification fixedNtermMod, Modification fixedCtermMod,
			Dictionary<ushort, Modification2> specialMods)
		{
			int n = sequence.Length;
			double[] r = GetResidueMasses(sequence, fixedMods, varMods, fixedMasses, fixedMassesAa, fixedNtermMod,
				fixedCtermMod, specialMods, out double _, out double ctermDelta);
			double[] masses = new double[Math.Max(0, n - 1)];
			double sum = ctermDelta;
			for (int i = 0; i < masses.Length; i++)
			{
				sum += r[n - 1 - i];
				masses[i] = sum;
			}
			int[] positions = ctermInds ?? Enumerable.Range(0, masses.Length).ToArray();
			y2Ind = -1;
			for (int k = 0; k < positions.Length; k++)
			{
				if (ContainsBasic(sequence, n - 1 - positions[k], n - 1))
				{
					y2Ind = k;
					break;
				}
			}
			return Select(masses, ctermInds, ctermMass);
		}

		/// <summary>
		/// The masses at the given positions (all when inds is null), each plus the extra mass at
		/// the same place of extra (e.g. a cross-linked partner carried by the fragment).
		/// </summary>
		private static double[] Select(double[] masses, int[] inds, double[] extra)
		{
			double[] result = inds == null ? (double[])masses.Clone() : inds.Select(i => masses[i]).ToArray();
			if (extra != null)
			{
				for (int k = 0; k < result.Length && k < extra.Length; k++)
				{
					result[k] += extra[k];
				}
			}
			return result;
		}

		private static bool ContainsBasic(string sequence, int from, int to)
		{
			for (int i = Math.Max(0, from); i <= to && i < sequence.Length; i++)
			{
				if (basicResidues.IndexOf(sequence[i]) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		public static double[] GetBSeries(double[] ntermMasses) => Shift(ntermMasses, Molecule.massProton);
		public static double[] GetASeries(double[] ntermMasses) => Shift(ntermMasses, Molecule.massProton + AminoAcids.aIonMassOffset);
		public static double[] GetCSeries(double[] ntermMasses) => Shift(ntermMasses, Molecule.massProton + Molecule.massAmmonia);
		public static double[] GetCmSeries(double[] ntermMasses) => Shift(ntermMasses, Molecule.massProton + Molecule.massAmmonia - Molecule.massH);
		public static double[] GetYSeries(double[] ctermMasses) => Shift(ctermMasses, Molecule.massProton + Molecule.massWater);
		public static double[] GetXSeries(double[] ctermMasses) => Shift(ctermMasses, Molecule.massProton + Molecule.massWater + Molecule.massC + Molecule.massO - 2 * Molecule.massH);
		public static double[] GetZSeries(double[] ctermMasses) => Shift(ctermMasses, Molecule.massProton + Molecule.massWater - Molecule.massAmmonia);

		private static double[] Shift(double[] x, double d)
		{
			double[] result = new double[x.Length];
			for (int i = 0; i < x.Length; i++)
			{
				result[i] = x[i] + d;
			}
			return result;
		}

		/// <summary>
		/// z-dot ions (y - NH3 + H) of the whole sequence.
		/// </summary>
		public static double[] GetZDotSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			out PeakAnnotation[] annotation, Dictionary<ushort, Modification2> specialMods)
		{
			return GetSequenceSeries(sequence, fixedMods, varMods, specialMods, false,
				Molecule.massProton + Molecule.massWater - Molecule.massAmmonia + Molecule.massH, zDotSeriesAnnot, out annotation);
		}

		/// <summary>
		/// z-prime ions (z-dot + H) of the whole sequence.
		/// </summary>
		public static double[] GetZPrimeSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			out PeakAnnotation[] annotation, Dictionary<ushort, Modification2> specialMods)
		{
			return GetSequenceSeries(sequence, fixedMods, varMods, specialMods, false,
				Molecule.massProton + Molecule.massWater - Molecule.massAmmonia + 2 * Molecule.massH, zPrimeSeriesAnnot, out annotation);
		}

		/// <summary>
		/// c+1 ions (c + H) of the whole sequence.
		/// </summary>
		public static double[] GetCpSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			out PeakAnnotation[] annotation, Dictionary<ushort, Modification2> specialMods)
		{
			return GetSequenceSeries(sequence, fixedMods, varMods, specialMods, true,
				Molecule.massProton + Molecule.massAmmonia + Molecule.massH, cpSeriesAnnot, out annotation);
		}

		private static double[] GetSequenceSeries(string sequence, PeptideModificationInfo fixedMods, PeptideModificationState varMods,
			Dictionary<ushort, Modification2> specialMods, bool nTerminal, double offset, PeakAnnotation[] table,
			out PeakAnnotation[] annotation)
		{
			CreateAnnot();
			double[] terminal = nTerminal
				? GetNtermMasses(sequence, null, null, out int _, out int _, fixedMods, varMods, null, null, null, null, specialMods)
				: GetCtermMasses(sequence, null, null, out int _, fixedMods, varMods, null, null, null, null, specialMods);
			annotation = new PeakAnnotation[terminal.Length];
			for (int i = 0; i < annotation.Length; i++)
			{
				annotation[i] = i < maxAnnotCount ? table[i] : null;
			}
			return Shift(terminal, offset);
		}

		/// <summary>
		/// First C-terminal position whose fragment holds a residue that loses water (S, T, E, D),
		/// -1 if the sequence has none.
		/// </summary>
		public static int GetCtermWaterLossInd(string sequence) => FirstCterm(sequence, waterLossResidues);
		public static int GetCtermNh3LossInd(string sequence) => FirstCterm(sequence, ammoniaLossResidues);
		public static int GetNtermWaterLossInd(string sequence) => FirstNterm(sequence, waterLossResidues);
		public static int GetNtermNh3LossInd(string sequence) => FirstNterm(sequence, ammoniaLossResidues);

		private static int FirstCterm(string sequence, string residues)
		{
			for (int i = 0; i < sequence.Length - 1; i++)
			{
				if (residues.IndexOf(sequence[sequence.Length - 1 - i]) >= 0)
				{
					return i;
				}
			}
			return -1;
		}

		private static int FirstNterm(string sequence, string residues)
		{
			for (int i = 0; i < sequence.Length - 1; i++)
			{
				if (residues.IndexOf(sequence[i]) >= 0)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// For each residue the neutral-loss mass of its variable modification (0 if none).
		/// </summary>
		private static double[] GetModLossMasses(string sequence, PeptideModificationState varMods)
		{
			double[] result = new double[sequence.Length];
			if (varMods == null)
			{
				return result;
			}
			for (int i = 0; i < sequence.Length && i < varMods.Length; i++)
			{
				ushort m = varMods.GetModificationAt(i);
				if (m == PeptideModificationState.unmodified || m >= Tables.ModificationList.Length)
				{
					continue;
				}
				ModificationSite site = Tables.ModificationList[m].GetSite(sequence[i]);
				if (site != null && site.HasNeutralLoss)
				{
					result[i] = site.neutralloss_collection[0].Mass;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the neutral-loss peaks of the C-terminal series: for each fragment holding a residue
		/// with a variable modification that has a neutral loss, the ion minus one loss, and with
		/// secondLoss, minus two losses when the fragment holds two such residues. With
		/// dependentLosses each loss peak points to its base peak (found among the peaks written
		/// so far), otherwise -1.
		/// </summary>
		public static void AddNeutralLossCtermSeries(ref int n0, int[] ctermInds, double[] masses, PeakAnnotation[] annotations,
			short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods,
			double[] series, bool secondLoss, bool includeWater, int waterLossInd, bool includeAmmonia, int ammoniaLossInd,
			bool dependentLosses, PeakAnnotation[] lossAnnot, PeakAnnotation[] waterAnnot, PeakAnnotation[] ammoniaAnnot,
			PeakAnnotation[] loss2Annot)
		{
			AddNeutralLosses(ref n0, ctermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods,
				series, secondLoss, dependentLosses, false, lossAnnot, loss2Annot);
		}

		public static void AddNeutralLossNtermSeries(ref int n0, int[] ntermInds, double[] masses, PeakAnnotation[] annotations,
			short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods,
			double[] series, bool secondLoss, bool includeWater, int waterLossInd, bool includeAmmonia, int ammoniaLossInd,
			bool dependentLosses, PeakAnnotation[] lossAnnot, PeakAnnotation[] waterAnnot, PeakAnnotation[] ammoniaAnnot,
			PeakAnnotation[] loss2Annot)
		{
			AddNeutralLosses(ref n0, ntermInds, masses, annotations, dependents, calcNeighbors, left, right, sequence, varMods,
				series, secondLoss, dependentLosses, true, lossAnnot, loss2Annot);
		}

		public static void AddNeutralLossCtermSeriesNoAnnot(ref int n0, int[] ctermInds, double[] masses, short[] dependents,
			bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods, double[] series,
			bool secondLoss, bool includeWater, int waterLossInd, bool includeAmmonia, int ammoniaLossInd, bool dependentLosses)
		{
			AddNeutralLosses(ref n0, ctermInds, masses, null, dependents, calcNeighbors, left, right, sequence, varMods, series,
				secondLoss, dependentLosses, false, null, null);
		}

		public static void AddNeutralLossNtermSeriesNoAnnot(ref int n0, int[] ntermInds, double[] masses, short[] dependents,
			bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods, double[] series,
			bool secondLoss, bool includeWater, int waterLossInd, bool includeAmmonia, int ammoniaLossInd, bool dependentLosses)
		{
			AddNeutralLosses(ref n0, ntermInds, masses, null, dependents, calcNeighbors, left, right, sequence, varMods, series,
				secondLoss, dependentLosses, true, null, null);
		}

		private static void AddNeutralLosses(ref int n0, int[] inds, double[] masses, PeakAnnotation[] annotations,
			short[] dependents, bool calcNeighbors, short[] left, short[] right, string sequence, PeptideModificationState varMods,
			double[] series, bool secondLoss, bool dependentLosses, bool nTerminal, PeakAnnotation[] lossAnnot,
			PeakAnnotation[] loss2Annot)
		{
			double[] lossMasses = GetModLossMasses(sequence, varMods);
			int n = sequence.Length;
			int baseEnd = n0;
			for (int pass = secondLoss ? 2 : 1, count = 1; count <= pass; count++)
			{
				int first = n0;
				for (int i = 0; i < series.Length; i++)
				{
					int pos = inds == null ? i : inds[i];
					// Fragment pos covers residues 0..pos (N-terminal) or n-1-pos..n-1 (C-terminal).
					int from = nTerminal ? 0 : n - 1 - pos;
					int to = nTerminal ? pos : n - 1;
					int lossCount = 0;
					double loss = 0;
					for (int j = Math.Max(0, from); j <= to && j < n; j++)
					{
						if (lossMasses[j] > 0)
						{
							lossCount++;
							loss = lossMasses[j];
						}
					}
					if (lossCount < count || n0 >= masses.Length)
					{
						continue;
					}
					masses[n0] = series[i] - count * loss;
					if (annotations != null)
					{
						PeakAnnotation[] table = count == 1 ? lossAnnot : loss2Annot;
						annotations[n0] = table != null && pos < table.Length ? table[pos] : null;
					}
					dependents[n0] = (short)(dependentLosses ? Array.IndexOf(masses, series[i], 0, baseEnd) : -1);
					if (calcNeighbors)
					{
						left[n0] = (short)(n0 > first ? n0 - 1 : -1);
						right[n0] = -1;
						if (n0 > first)
						{
							right[n0 - 1] = (short)n0;
						}
					}
					n0++;
				}
			}
		}

		/// <summary>
		/// The diagnostic ions of the variable modifications on the sequence, each distinct ion once.
		/// Returns their number.
		/// </summary>
		public static int GetDiagnosticMasses(string sequence, PeptideModificationState varMods, out double[] masses,
			out PeakAnnotation[] annotation)
		{
			List<double> m = new List<double>();
			List<PeakAnnotation> a = new List<PeakAnnotation>();
			if (varMods != null)
			{
				for (int i = 0; i < sequence.Length && i < varMods.Length; i++)
				{
					ushort mod = varMods.GetModificationAt(i);
					if (mod == PeptideModificationState.unmodified || mod >= Tables.ModificationList.Length)
					{
						continue;
					}
					ModificationSite site = Tables.ModificationList[mod].GetSite(sequence[i]);
					if (site?.diagnostic_collection == null)
					{
						continue;
					}
					foreach (DiagnosticPeak peak in site.diagnostic_collection)
					{
						double mz = peak.Mass + Molecule.massProton;
						if (!m.Contains(mz))
						{
							m.Add(mz);
							a.Add(new DiagnosticPeakAnnotation(peak.ShortName ?? peak.Name, mod, sequence[i]));
						}
					}
				}
			}
			masses = m.ToArray();
			annotation = a.ToArray();
			return masses.Length;
		}

		public static void AddDiagnosticMassesNoAnnot(ref int resInd, double[] masses, short[] dependents, bool calcNeighbors,
			short[] left, short[] right, string sequence, PeptideModificationState varMods)
		{
			GetDiagnosticMasses(sequence, varMods, out double[] diag, out PeakAnnotation[] _);
			foreach (double d in diag)
			{
				if (resInd >= masses.Length)
				{
					break;
				}
				masses[resInd] = d;
				dependents[resInd] = -1;
				if (calcNeighbors)
				{
					left[resInd] = -1;
					right[resInd] = -1;
				}
				resInd++;
			}
		}
	}
}
