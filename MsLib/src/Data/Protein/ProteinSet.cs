using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Decoy;

namespace MsLib.Data.Protein
{
	/// <summary>
	/// The proteins of a search: the targets read from fasta files, optional contaminants and,
	/// with a decoy strategy, one decoy per target (accession prefixed with "REV__"). The set is
	/// stored in its folder and can be opened from there again.
	/// </summary>
	public class ProteinSet : IDisposable
	{
		public const string decoyPrefix = "REV__";
		public const string contaminantPrefix = "CON__";
		private const string fileName = "proteins.bin";
		private List<Protein> proteins = new List<Protein>();
		private Dictionary<string, int> indexOfName = new Dictionary<string, int>();
		public readonly string folderName;

		/// <summary>
		/// Opens the set stored in the folder.
		/// </summary>
		public ProteinSet(string folder)
		{
			folderName = folder;
			using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(folder, fileName))))
			{
				int n = reader.ReadInt32();
				for (int i = 0; i < n; i++)
				{
					Add(Protein.Read(reader));
				}
			}
		}

		public ProteinSet(string folder, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg,
			DecoyStrategy decoyStrategy, bool includeContaminants) : this(folder, Paths(fastaFiles),
			Paths(fastaFilesPg), decoyStrategy, includeContaminants)
		{
		}

		// The files' identifier parse rules are kept for the jobs that get only their paths.
		private static string[] Paths(FastaFileInfo[] fastaFiles)
		{
			Tables.SetIdentifierParseRules(fastaFiles);
			return FastaFileInfo.ToPaths(fastaFiles);
		}

		/// <summary>
		/// Builds the set from fasta files (fastaFilesPg hold proteogenomic entries) and stores it
		/// in the folder. Contaminants are read from the program's contaminant file (conf folder)
		/// when includeContaminants is set. A protein whose accession is already in the
		/// set is left out.
		/// </summary>
		public ProteinSet(string folder, string[] fastaFiles, string[] fastaFilesPg, DecoyStrategy decoyStrategy,
			bool includeContaminants)
		{
			folderName = folder;
			Directory.CreateDirectory(folder);
			foreach (string f in fastaFiles ?? new string[0])
			{
				AddFasta(f, false, false, Tables.GetIdentifierParseRules(new[] {f})[0], Tables.GetDescriptionParseRule(f), Tables.GetTaxonomyParseRule(f));
			}
			foreach (string f in fastaFilesPg ?? new string[0])
			{
				AddFasta(f, true, false, Tables.GetIdentifierParseRules(new[] {f})[0], Tables.GetDescriptionParseRule(f), Tables.GetTaxonomyParseRule(f));
			}
			if (includeContaminants && fastaFiles != null && fastaFiles.Length > 0)
			{
				string con = FileUtils.GetContaminantFilePath();
				if (File.Exists(con))
				{
					AddFasta(con, false, true, FileUtils.GetContaminantParseRule(), null, null);
				}
			}
			if (decoyStrategy != null)
			{
				foreach (Protein p in proteins.ToArray())
				{
					Add(new Protein(decoyPrefix + p.Accession, p.Description, p.AaSequence)
					{
						Decoy = true, Contaminant = p.Contaminant, Proteogenomic = p.Proteogenomic, TaxonomyId = p.TaxonomyId
					});
				}
			}
			using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, fileName))))
			{
				writer.Write(proteins.Count);
				foreach (Protein p in proteins)
				{
					p.Write(writer);
				}
			}
		}

		public int Count => proteins.Count;
		public int Length => proteins.Count;
		public Protein Get(int index) => proteins[index];
		public Protein Get(string name) => indexOfName.TryGetValue(name, out int i) ? proteins[i] : null;
		public int GetLength(int index) => proteins[index].Length;
		public int GetLength(string name) => Get(name)?.Length ?? 0;
		public string GetName(int index) => proteins[index].Accession;
		public bool GetIsDecoy(int index) => proteins[index].Decoy;
		public int GetIndex(string name) => indexOfName.TryGetValue(name, out int i) ? i : -1;

		private void Add(Protein p)
		{
			if (indexOfName.ContainsKey(p.Accession))
			{
				return;
			}
			indexOfName.Add(p.Accession, proteins.Count);
			proteins.Add(p);
		}

		/// <summary>
		/// Reads a fasta file: the accession is the first group that the identifier parse rule
		/// matches in the header line (the first word after '>' where it matches nothing), the
		/// description and taxonomy id likewise the first group of their rules (where a rule is
		/// set and matches; else what follows the first word and a header's "OX=n").
		/// </summary>
		private void AddFasta(string path, bool proteogenomic, bool contaminant, string identifierParseRule,
			string descriptionParseRule, string taxonomyParseRule)
		{
			Regex idRule = new Regex(identifierParseRule);
			Regex descRule = string.IsNullOrEmpty(descriptionParseRule) ? null : new Regex(descriptionParseRule);
			Regex taxRule = string.IsNullOrEmpty(taxonomyParseRule) ? null : new Regex(taxonomyParseRule);
			string header = null;
			StringBuilder seq = new StringBuilder();
			void Flush()
			{
				if (header == null)
				{
					return;
				}
				string h = header.Trim();
				int sp = h.IndexOfAny(new[] {' ', '\t'});
				string id = idRule.Match(">" + h).Groups[1].Value;
				string acc = id.Length > 0 ? id : sp < 0 ? h : h.Substring(0, sp);
				string desc = sp < 0 ? "" : h.Substring(sp + 1).Trim();
				Match d = descRule?.Match(">" + h);
				if (d != null && d.Success)
				{
					desc = d.Groups[1].Value;
				}
				string taxId = "";
				int ox = desc.IndexOf("OX=", StringComparison.Ordinal);
				if (ox >= 0)
				{
					taxId = new string(desc.Substring(ox + 3).TakeWhile(char.IsDigit).ToArray());
				}
				Match t = taxRule?.Match(">" + h);
				if (t != null && t.Success)
				{
					taxId = t.Groups[1].Value;
				}
				Add(new Protein(contaminant ? contaminantPrefix + acc : acc, desc, seq.ToString().ToUpperInvariant())
				{
					Proteogenomic = proteogenomic, Contaminant = contaminant, TaxonomyId = taxId
				});
				seq.Clear();
			}
			foreach (string line in File.ReadLines(path))
			{
				if (line.StartsWith(">"))
				{
					Flush();
					header = line.Substring(1);
				}
				else
				{
					seq.Append(line.Trim().Replace("*", ""));
				}
			}
			Flush();
		}

		/// <summary>
		/// Writes the accessions in index order to shortIndex.txt in the folder.
		/// </summary>
		public void WriteShortIndex()
		{
			File.WriteAllLines(Path.Combine(folderName, "shortIndex.txt"), proteins.Select(p => p.Accession));
		}

		/// <summary>
		/// Writes counts of targets, decoys and contaminants and the number of residues to
		/// statistics.txt in the folder.
		/// </summary>
		public void WriteStatistics()
		{
			File.WriteAllLines(Path.Combine(folderName, "statistics.txt"), new[]
			{
				"Proteins\t" + proteins.Count(p => !p.Decoy && !p.Contaminant),
				"Decoys\t" + proteins.Count(p => p.Decoy),
				"Contaminants\t" + proteins.Count(p => p.Contaminant && !p.Decoy),
				"Residues\t" + proteins.Sum(p => (long)p.Length)
			});
		}

		/// <summary>
		/// Writes the groups of proteins with identical sequences (one line of tab-separated
		/// accessions per group) to duplicates.txt in the folder.
		/// </summary>
		public void WriteDuplicates()
		{
			IEnumerable<string> lines = proteins.GroupBy(p => p.AaSequence + (p.Decoy ? "#" : "")).Where(g => g.Count() > 1)
				.Select(g => string.Join("\t", g.Select(p => p.Accession)));
			File.WriteAllLines(Path.Combine(folderName, "duplicates.txt"), lines);
		}

		public void Dispose()
		{
			proteins = new List<Protein>();
			indexOfName = new Dictionary<string, int>();
		}
	}
}
