using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using MsLib.Search;

namespace MsLib.Data.Protein
{
	/// <summary>
	/// A protein of the sequence database. Decoy proteins keep the target sequence; their
	/// peptides are turned into decoys by the decoy strategy when digested.
	/// </summary>
	public class Protein
	{
		public string Accession { get; set; }
		public string Description { get; set; }
		public string AaSequence { get; set; }
		public bool Decoy { get; set; }
		public bool Contaminant { get; set; }
		public bool Proteogenomic { get; set; }
		/// <summary>
		/// NCBI taxonomy id of the organism ("" if unknown).
		/// </summary>
		public string TaxonomyId { get; set; } = "";

		public Protein(string accession, string description, string aaSequence)
		{
			Accession = accession;
			Description = description;
			AaSequence = aaSequence;
		}

		public int Length => AaSequence.Length;

		/// <summary>
		/// Mass of the unmodified protein in Da.
		/// </summary>
		public double MolecularWeight => AminoAcids.CalcMonoisotopicMass(AaSequence);

		/// <summary>
		/// Cuts the protein into peptides and calls action with each: its sequence, whether it
		/// starts the protein (also after removal of an initial methionine), whether it ends the
		/// protein, a mutation flag (0: digestion gives the protein sequence itself), the names
		/// (the accession when withNames is set, else null) and the base peptide (null).
		/// With several enzymes, a bond is cut when any enzyme cuts it; with independentEnzymes each
		/// enzyme digests the protein on its own. Specific digestion allows missedCleavages uncut
		/// sites inside a peptide; semi-specific digestion requires a cut at one end only, the
		/// free end anywhere; unspecific digestion gives all subsequences; None the whole protein.
		/// Each distinct peptide is reported once.
		/// </summary>
		public void Digest(EnzymeMode enzymeMode, int minPepLen, int maxPepLen, int missedCleavages, Enzyme[] enzymes,
			bool independentEnzymes, Action<string, bool, bool, byte, string[], string> action, VariationMode variationMode,
			string variationParseRule, bool withNames)
		{
			string seq = AaSequence;
			int n = seq.Length;
			string[] names = withNames ? new[] {Accession} : null;
			HashSet<Tuple<int, int>> done = new HashSet<Tuple<int, int>>();
			void Report(int start, int end)
			{
				int len = end - start;
				if (len < minPepLen || len > maxPepLen || !done.Add(Tuple.Create(start, end)))
				{
					return;
				}
				bool isNterm = start == 0 || start == 1 && seq[0] == 'M';
				action(seq.Substring(start, len), isNterm, end == n, 0, names, null);
			}
			if (enzymeMode == EnzymeMode.None || enzymes == null || enzymes.Length == 0 && enzymeMode != EnzymeMode.Unspecific)
			{
				Report(0, n);
				return;
			}
			if (enzymeMode == EnzymeMode.Unspecific)
			{
				for (int start = 0; start < n; start++)
				{
					for (int end = start + 1; end <= n; end++)
					{
						Report(start, end);
					}
				}
				return;
			}
			IEnumerable<Enzyme[]> groups = independentEnzymes ? enzymes.Select(e => new[] {e}) : new[] {enzymes};
			foreach (Enzyme[] group in groups)
			{
				List<int> sites = new List<int> {0};
				for (int pos = 1; pos < n; pos++)
				{
					if (group.Any(e => e.CleavesAt(seq, pos)))
					{
						sites.Add(pos);
					}
				}
				sites.Add(n);
				// A protein with an initial methionine is also cut after it.
				if (n > 1 && seq[0] == 'M' && !sites.Contains(1))
				{
					sites.Insert(1, 1);
				}
				bool semiN = enzymeMode == EnzymeMode.SemiSpecific || enzymeMode == EnzymeMode.SemiSpecificN;
				bool semiC = enzymeMode == EnzymeMode.SemiSpecific || enzymeMode == EnzymeMode.SemiSpecificC;
				for (int i = 0; i < sites.Count - 1; i++)
				{
					for (int j = i + 1; j < sites.Count && j - i - 1 <= missedCleavages; j++)
					{
						int start = sites[i];
						int end = sites[j];
						Report(start, end);
						// Semi-specific: the other end of the peptide may lie anywhere inside.
						if (semiC)
						{
							for (int e = start + 1; e < end; e++)
							{
								Report(start, e);
							}
						}
						if (semiN)
						{
							for (int s = start + 1; s < end; s++)
							{
								Report(s, end);
							}
						}
					}
				}
			}
		}

		public void Write(BinaryWriter writer)
		{
			writer.Write(Accession ?? "");
			writer.Write(Description ?? "");
			writer.Write(AaSequence ?? "");
			writer.Write(Decoy);
			writer.Write(Contaminant);
			writer.Write(Proteogenomic);
			writer.Write(TaxonomyId ?? "");
		}

		public static Protein Read(BinaryReader reader)
		{
			return new Protein(reader.ReadString(), reader.ReadString(), reader.ReadString())
			{
				Decoy = reader.ReadBoolean(), Contaminant = reader.ReadBoolean(), Proteogenomic = reader.ReadBoolean(),
				TaxonomyId = reader.ReadString()
			};
		}

		public override string ToString() => Accession;
	}
}
