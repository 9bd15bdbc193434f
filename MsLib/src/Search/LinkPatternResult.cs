using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace MsLib.Search
{
	/// <summary>
	/// One way cross-links can sit on two peptides: links between the peptides (site on peptide
	/// 1, site on peptide 2), links within peptide 1 and within peptide 2 (site pairs), and
	/// dead-end links on single sites. Sites are indices into the linkable-site arrays: 0 is the
	/// N-terminus, residue i is i + 1 and length + 1 the C-terminus. After
	/// <see cref="CalcFragmentation"/> the fragment arrays tell, per peptide and terminus, which
	/// fragments exist (those not cutting through a link within the peptide), the extra mass each
	/// carries (linker masses of the links it holds) and whether it carries the other peptide.
	/// </summary>
	public class LinkPatternResult
	{
		public readonly Tuple<int, int>[] interLinks;
		public readonly Tuple<int, int>[] intraLinks1;
		public readonly Tuple<int, int>[] intraLinks2;
		public readonly int[] deadEnds1;
		public readonly int[] deadEnds2;

		public int[] ntermFragInds1, ctermFragInds1, ntermFragInds2, ctermFragInds2;
		public double[] ntermFragMass1, ctermFragMass1, ntermFragMass2, ctermFragMass2;
		public bool[] ntermFragP1, ctermFragP1, ntermFragP2, ctermFragP2;

		public LinkPatternResult(Tuple<int, int>[] interLinks, Tuple<int, int>[] intraLinks1, Tuple<int, int>[] intraLinks2, int[] deadEnds1,
			int[] deadEnds2)
		{
			this.interLinks = interLinks ?? new Tuple<int, int>[0];
			this.intraLinks1 = intraLinks1 ?? new Tuple<int, int>[0];
			this.intraLinks2 = intraLinks2 ?? new Tuple<int, int>[0];
			this.deadEnds1 = deadEnds1 ?? new int[0];
			this.deadEnds2 = deadEnds2 ?? new int[0];
		}

		/// <summary>
		/// The same pattern with site ranks (positions among the linkable sites) replaced by the
		/// site indices inds1 and inds2.
		/// </summary>
		public LinkPatternResult TransformBack(int[] inds1, int[] inds2)
		{
			return new LinkPatternResult(interLinks.Select(t => Tuple.Create(inds1[t.Item1], inds2[t.Item2])).ToArray(),
				intraLinks1.Select(t => Tuple.Create(inds1[t.Item1], inds1[t.Item2])).ToArray(),
				intraLinks2.Select(t => Tuple.Create(inds2[t.Item1], inds2[t.Item2])).ToArray(),
				deadEnds1.Select(i => inds1[i]).ToArray(), deadEnds2.Select(i => inds2[i]).ToArray());
		}

		/// <summary>
		/// Linker mass carried by peptide 1: its links within, its dead ends and (counted on
		/// peptide 1) the links between the peptides.
		/// </summary>
		public double GetDeltaMass1(CrossLinker linker)
		{
			return (intraLinks1.Length + interLinks.Length) * linker.LinkedMass + deadEnds1.Length * linker.UnsaturatedMass;
		}

		public double GetDeltaMass2(CrossLinker linker)
		{
			return intraLinks2.Length * linker.LinkedMass + deadEnds2.Length * linker.UnsaturatedMass;
		}

		/// <summary>
		/// Fills the fragment arrays for peptides of the given lengths.
		/// </summary>
		public void CalcFragmentation(int length1, int length2, CrossLinker linker)
		{
			int[] inter1 = interLinks.Select(t => t.Item1).ToArray();
			int[] inter2 = interLinks.Select(t => t.Item2).ToArray();
			Fragments(length1, intraLinks1, deadEnds1, inter1, linker.LinkedMass, linker, true, out ntermFragInds1, out ntermFragMass1, out ntermFragP1);
			Fragments(length1, intraLinks1, deadEnds1, inter1, linker.LinkedMass, linker, false, out ctermFragInds1, out ctermFragMass1, out ctermFragP1);
			// The linker mass of the links between the peptides is counted with peptide 1, which
			// a fragment of peptide 2 carries in full.
			Fragments(length2, intraLinks2, deadEnds2, inter2, 0, linker, true, out ntermFragInds2, out ntermFragMass2, out ntermFragP2);
			Fragments(length2, intraLinks2, deadEnds2, inter2, 0, linker, false, out ctermFragInds2, out ctermFragMass2, out ctermFragP2);
		}

		private static void Fragments(int length, Tuple<int, int>[] intra, int[] deadEnds, int[] inter, double interMass, CrossLinker linker,
			bool nterm, out int[] inds, out double[] masses, out bool[] carriesPartner)
		{
			List<int> i1 = new List<int>();
			List<double> m1 = new List<double>();
			List<bool> p1 = new List<bool>();
			for (int pos = 0; pos < length - 1; pos++)
			{
				// Sites held by the fragment: N-terminal fragment pos holds residues 0..pos (sites
				// 0..pos+1), C-terminal fragment pos holds the last pos+1 residues (sites
				// length-pos..length+1).
				int from = nterm ? 0 : length - pos;
				int to = nterm ? pos + 1 : length + 1;
				bool Inside(int site) => site >= from && site <= to;
				if (intra.Any(t => Inside(t.Item1) != Inside(t.Item2)))
				{
					continue;
				}
				double extra = intra.Count(t => Inside(t.Item1)) * linker.LinkedMass + deadEnds.Count(Inside) * linker.UnsaturatedMass;
				bool partner = inter.Any(Inside);
				if (partner)
				{
					extra += inter.Count(Inside) * interMass;
				}
				i1.Add(pos);
				m1.Add(extra);
				p1.Add(partner);
			}
			inds = i1.ToArray();
			masses = m1.ToArray();
			carriesPartner = p1.ToArray();
		}
	}
}
