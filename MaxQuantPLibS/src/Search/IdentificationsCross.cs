/*
 * Keeps, for each scan, a list of Andromeda peptide candidates ranked by descending score, with
 * the scan's fixed modifications and two flags about its best candidate. The five per-scan arrays
 * are parallel: index i in each refers to the same scan, and every method that reorders or filters
 * one applies the same indices to all of them. Building from queries sorts by scan number, ranks
 * candidates, drops scans with no candidates and collapses repeated scan numbers. Write and Read
 * store and restore the same binary layout. Most accessors call Read lazily when the arrays are
 * null.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxQuantPLibS.Search
{
	public class IdentificationsCross
	{
		/// <summary>
		/// Kept after Dispose, so a later accessor can reload the data from this file.
		/// </summary>
		private string filePath;
		private QueryType type;
		/// <summary>
		/// Ascending after construction or Merge; Reduce depends on equal scan numbers being
		/// adjacent.
		/// </summary>
		private int[] scanNumbers;
		private bool[] isHighestScoringCorrect;
		private bool[] isHighestScoringHalfDecoy;
		/// <summary>
		/// Each inner array is ordered by descending score, so element 0 is the best candidate that
		/// the accessors below read.
		/// </summary>
		private AndromedaPeptide[][] peptides;

		internal ushort[][] FixedModifications { get; set; }

		/// <summary>
		/// Leaves every array null so that the first accessor triggers Read from this path; a null
		/// path throws at once.
		/// </summary>
		internal IdentificationsCross(string filePath)
		{
			this.filePath = filePath ?? throw new Exception("Attempt to construct Identifications with null FilePath.");
		}

		internal IdentificationsCross(IList<AndromedaQueryStandard> queries, string filePath, QueryType type)
		{
			this.filePath = filePath ?? throw new Exception("Attempt to construct Identifications with null FilePath.");
			this.type = type;
			scanNumbers = new int[queries.Count];
			peptides = new AndromedaPeptide[queries.Count][];
			FixedModifications = new ushort[queries.Count][];
			for (int i = 0; i < scanNumbers.Length; i++)
			{
				scanNumbers[i] = queries[i].ScanNum;
			}
			// The same permutation is applied to scanNumbers and queries so the two stay aligned,
			// e.g. scans 9, 3 give order [1, 0].
			int[] order = ArrayUtils.Order(scanNumbers);
			scanNumbers = ArrayUtils.SubArray(scanNumbers, order);
			queries = ArrayUtils.SubArray(queries, order);
			for (int j = 0; j < queries.Count; j++)
			{
				peptides[j] = ((AndromedaQuery)queries[j]).GetPeptides();
				FixedModifications[j] = (ushort[])queries[j].FixedMods;
				double[] array = new double[peptides[j].Length];
				for (int k = 0; k < array.Length; k++)
				{
					// Negating the scores makes the ascending Order give descending scores, e.g.
					// scores 10, 30, 20 become -10, -30, -20, order [1, 2, 0], ranking 30, 20, 10.
					array[k] = 0 - peptides[j][k].Score;
				}
				int[] array2 = ArrayUtils.Order(array);
				peptides[j] = ArrayUtils.SubArray(peptides[j], array2);
			}
			// Scans with no candidates are dropped because later code reads peptides[i][0] without
			// checking length.
			List<int> list = new List<int>();
			for (int l = 0; l < scanNumbers.Length; l++)
			{
				if (peptides[l].Length != 0)
				{
					list.Add(l);
				}
			}
			int[] inds = list.ToArray();
			scanNumbers = ArrayUtils.SubArray(scanNumbers, inds);
			peptides = ArrayUtils.SubArray(peptides, inds);
			FixedModifications = ArrayUtils.SubArray(FixedModifications, inds);
			// Both flags start false here; they stay false until the Set methods below are called.
			isHighestScoringCorrect = new bool[scanNumbers.Length];
			isHighestScoringHalfDecoy = new bool[scanNumbers.Length];
			Reduce(scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out scanNumbers, out peptides, out var fixedModifications2, out isHighestScoringCorrect, isHighestScoringHalfDecoy, out isHighestScoringHalfDecoy);
			FixedModifications = fixedModifications2;
		}

		/// <summary>
		/// Returns the rank within scan ind of the first candidate with IsDipeptide2, or -1 if none
		/// has it; unlike most accessors it does not load data first.
		/// </summary>
		internal int GetFirstDipepIndex(int ind)
		{
			AndromedaPeptide[] array = peptides[ind];
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i].IsDipeptide2)
				{
					return i;
				}
			}
			return -1;
		}

		internal AndromedaPeptide GetBestAndromedaPeptide(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return peptides[index][0];
		}

		internal CrosslinkIdentificationType GetCrosslinkIdentificationType(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return AndromedaEnhancementXl.GetCrosslinkIdentificationType(peptides[index][0]);
		}

		/// <summary>
		/// Recomputes every scan's flag from its best candidate's IsForward result for the given
		/// protein set, overwriting values read from file.
		/// </summary>
		internal void SetIsHighestScoringCorrect(ProteinSet proteinSet)
		{
			for (int i = 0; i < isHighestScoringCorrect.Length; i++)
			{
				isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
			}
		}

		private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
		{
			return GetPeptidesAt(index)[0].IsForward(proteinSet);
		}

		/// <summary>
		/// Same as SetIsHighestScoringCorrect, but stores IsHalfDecoy of the best candidate.
		/// </summary>
		internal void SetIsHighestScoringHalfDecoy(ProteinSet proteinSet)
		{
			for (int i = 0; i < isHighestScoringHalfDecoy.Length; i++)
			{
				isHighestScoringHalfDecoy[i] = IsHighestScoringHalfDecoy(i, proteinSet);
			}
		}

		private bool IsHighestScoringHalfDecoy(int index, ProteinSet proteinSet)
		{
			return GetPeptidesAt(index)[0].IsHalfDecoy(proteinSet);
		}

		internal bool[] HighestScoringCorrect => isHighestScoringCorrect;

		/// <summary>
		/// Returns the stored flag, unlike the private overload that recomputes it from a protein
		/// set.
		/// </summary>
		internal bool IsHighestScoringCorrect(int index)
		{
			return isHighestScoringCorrect[index];
		}

		internal bool[] HighestScoringHalfDecoy => isHighestScoringHalfDecoy;

		internal bool IsHighestScoringHalfDecoy(int index)
		{
			return isHighestScoringHalfDecoy[index];
		}

		/// <summary>
		/// Loads from file first if nothing is loaded, so Count is 0 when the file does not exist.
		/// </summary>
		internal int Count
		{
			get
			{
				if (scanNumbers == null)
				{
					Read();
				}
				return scanNumbers.Length;
			}
		}

		internal int[] ScanNumbers
		{
			get
			{
				if (scanNumbers == null)
				{
					Read();
				}
				return scanNumbers;
			}
		}

		internal AndromedaPeptide[] GetPeptidesAt(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return peptides[index];
		}

		internal double GetHighestScore(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return peptides[index][0].Score;
		}

		/// <summary>
		/// Best score minus the score of the first lower-ranked candidate whose Peptide1 sequence
		/// differs; e.g. scores 50 (seq A), 45 (seq A), 30 (seq B) give 50 - 30 = 20. If all
		/// candidates share the sequence, the subtracted value stays 0 and the result is the best
		/// score.
		/// </summary>
		internal double GetDeltaScore(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			AndromedaPeptide[] array = peptides[index];
			double score = array[0].Score;
			string sequence = array[0].Peptide1.Sequence;
			double num = 0.0;
			for (int i = 1; i < array.Length; i++)
			{
				if (!array[i].Peptide1.Sequence.Equals(sequence))
				{
					num = array[i].Score;
					break;
				}
			}
			return score - num;
		}

		/// <summary>
		/// A missing file yields empty arrays rather than an error. The read order is: count, then
		/// per scan the scan number, candidate count, candidates, fixed-mod count, ushort values,
		/// the two flags; then one type byte. It must match Write exactly.
		/// </summary>
		internal void Read()
		{
			if (!System.IO.File.Exists(filePath))
			{
				this.scanNumbers = new int[0];
				this.isHighestScoringCorrect = new bool[0];
				this.isHighestScoringHalfDecoy = new bool[0];
				this.peptides = new AndromedaPeptide[0][];
				this.FixedModifications = new ushort[0][];
				return;
			}
			using (System.IO.BinaryReader binaryReader = FileUtils.GetBinaryReader(filePath))
			{
				int num = binaryReader.ReadInt32();
				scanNumbers = new int[num];
				isHighestScoringCorrect = new bool[num];
				isHighestScoringHalfDecoy = new bool[num];
				peptides = new AndromedaPeptide[num][];
				FixedModifications = new ushort[num][];
				for (int i = 0; i < scanNumbers.Length; i++)
				{
					scanNumbers[i] = binaryReader.ReadInt32();
					int num2 = binaryReader.ReadInt32();
					peptides[i] = new AndromedaPeptide[num2];
					for (int j = 0; j < peptides[i].Length; j++)
					{
						peptides[i][j] = new AndromedaPeptide(binaryReader);
					}
					num2 = binaryReader.ReadInt32();
					FixedModifications[i] = new ushort[num2];
					for (int k = 0; k < FixedModifications[i].Length; k++)
					{
						FixedModifications[i][k] = binaryReader.ReadUInt16();
					}
					isHighestScoringCorrect[i] = binaryReader.ReadBoolean();
					isHighestScoringHalfDecoy[i] = binaryReader.ReadBoolean();
				}
				// A byte other than 0, 1 or 2 leaves type unchanged.
				switch (binaryReader.ReadByte())
				{
					case 0:
						type = QueryType.Multiplet;
						break;
					case 1:
						type = QueryType.Isotope;
						break;
					case 2:
						type = QueryType.Peak;
						break;
				}
				binaryReader.Close();
			}
		}

		/// <summary>
		/// Replaces filePath, so later lazy Read calls use the new file.
		/// </summary>
		internal void Write(string fullPath)
		{
			filePath = fullPath;
			Write();
		}

		internal void Write()
		{
			// Any existing file is removed before the new one is written.
			if (System.IO.File.Exists(filePath))
			{
				System.IO.File.Delete(filePath);
			}
			using (System.IO.BinaryWriter binaryWriter = FileUtils.GetBinaryWriter(filePath))
			{
				binaryWriter.Write(scanNumbers.Length);
				for (int i = 0; i < scanNumbers.Length; i++)
				{
					binaryWriter.Write(scanNumbers[i]);
					binaryWriter.Write(peptides[i].Length);
					for (int j = 0; j < peptides[i].Length; j++)
					{
						peptides[i][j].Write(binaryWriter);
					}
					binaryWriter.Write(FixedModifications[i].Length);
					for (int k = 0; k < FixedModifications[i].Length; k++)
					{
						binaryWriter.Write(FixedModifications[i][k]);
					}
					binaryWriter.Write(isHighestScoringCorrect[i]);
					binaryWriter.Write(isHighestScoringHalfDecoy[i]);
				}
				// Byte values mirror the switch in Read; other enum values write no byte, and Read
				// would then hit the end of the stream.
				switch (type)
				{
					case QueryType.Multiplet:
						binaryWriter.Write((byte)0);
						break;
					case QueryType.Isotope:
						binaryWriter.Write((byte)1);
						break;
					case QueryType.Peak:
						binaryWriter.Write((byte)2);
						break;
				}
				binaryWriter.Flush();
				binaryWriter.Close();
			}
		}

		/// <summary>
		/// Stores the given arrays as they are, with no sorting or reduction; they must have equal
		/// lengths and the candidates must already be ranked.
		/// </summary>
		internal void SetData(int[] scanNumbersIn, AndromedaPeptide[][] peptidesIn, ushort[][] fixedModificationsIn, bool[] isHighestScoringCorrectIn, bool[] isHighestScoringHalfDecoyIn)
		{
			scanNumbers = scanNumbersIn;
			peptides = peptidesIn;
			FixedModifications = fixedModificationsIn;
			isHighestScoringCorrect = isHighestScoringCorrectIn;
			isHighestScoringHalfDecoy = isHighestScoringHalfDecoyIn;
		}

		/// <summary>
		/// Keeps only the rows at the given indices, in that order, for all five arrays; it does
		/// not load data first.
		/// </summary>
		internal void Extract(int[] indices)
		{
			scanNumbers = ArrayUtils.SubArray(scanNumbers, indices);
			peptides = ArrayUtils.SubArray(peptides, indices);
			FixedModifications = ArrayUtils.SubArray(FixedModifications, indices);
			isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, indices);
			isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, indices);
		}

		/// <summary>
		/// Builds the key from the best-scoring candidate of the scan.
		/// </summary>
		public ModificationKey GetMods(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return new ModificationKey(peptides[index][0]);
		}

		public double GetSecondDimension(int index)
		{
			if (peptides == null)
			{
				Read();
			}
			return peptides[index][0].GetSecondDimension();
		}

		/// <summary>
		/// Clears references but keeps filePath, so a later accessor finds the arrays null and
		/// reloads them from file.
		/// </summary>
		public void Dispose()
		{
			scanNumbers = null;
			if (peptides != null)
			{
				for (int i = 0; i < peptides.Length; i++)
				{
					for (int j = 0; j < peptides[i].Length; j++)
					{
						peptides[i][j] = null;
					}
					peptides[i] = null;
				}
			}
			peptides = null;
			if (FixedModifications != null)
			{
				for (int k = 0; k < FixedModifications.Length; k++)
				{
					FixedModifications[k] = null;
				}
			}
			FixedModifications = null;
			isHighestScoringCorrect = null;
			isHighestScoringHalfDecoy = null;
		}

		/// <summary>
		/// Also calls Dispose on each candidate and clears filePath, tolerating null rows; since
		/// File.Exists returns false for null, a later lazy Read yields empty arrays.
		/// </summary>
		internal void DeepDispose()
		{
			filePath = null;
			scanNumbers = null;
			if (peptides != null)
			{
				for (int i = 0; i < peptides.Length; i++)
				{
					if (peptides[i] != null)
					{
						for (int j = 0; j < peptides[i].Length; j++)
						{
							if (peptides[i][j] != null)
							{
								peptides[i][j].Dispose();
								peptides[i][j] = null;
							}
						}
						peptides[i] = null;
					}
				}
			}
			peptides = null;
			if (FixedModifications != null)
			{
				for (int k = 0; k < FixedModifications.Length; k++)
				{
					FixedModifications[k] = null;
				}
				FixedModifications = null;
			}
			isHighestScoringCorrect = null;
			isHighestScoringHalfDecoy = null;
		}

		/// <summary>
		/// Both instances must have the same query type, or an exception is thrown.
		/// </summary>
		internal void Merge(IdentificationsCross other)
		{
			if (type != other.type)
			{
				throw new Exception("Different types.");
			}
			// When this instance has nothing loaded, it adopts the other's arrays by reference and
			// sorts them; this branch does not collapse repeated scan numbers.
			if (scanNumbers == null)
			{
				scanNumbers = other.scanNumbers;
				peptides = other.peptides;
				FixedModifications = other.FixedModifications;
				isHighestScoringCorrect = other.isHighestScoringCorrect;
				isHighestScoringHalfDecoy = other.isHighestScoringHalfDecoy;
				int[] order3 = ArrayUtils.Order(scanNumbers);
				scanNumbers = ArrayUtils.SubArray(scanNumbers, order3);
				peptides = ArrayUtils.SubArray(peptides, order3);
				FixedModifications = ArrayUtils.SubArray(FixedModifications, order3);
				isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, order3);
				isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, order3);
			}
			else
			{
				scanNumbers = ArrayUtils.Concat(scanNumbers, other.scanNumbers);
				peptides = ArrayUtils.Concat(peptides, other.peptides);
				FixedModifications = ArrayUtils.Concat(FixedModifications, other.FixedModifications);
				isHighestScoringCorrect = ArrayUtils.Concat(isHighestScoringCorrect, other.isHighestScoringCorrect);
				isHighestScoringHalfDecoy = ArrayUtils.Concat(isHighestScoringHalfDecoy, other.isHighestScoringHalfDecoy);
				// Sorting after concatenation puts equal scan numbers from both sources next to
				// each other, which Reduce requires.
				int[] order = ArrayUtils.Order(scanNumbers);
				scanNumbers = ArrayUtils.SubArray(scanNumbers, order);
				peptides = ArrayUtils.SubArray(peptides, order);
				FixedModifications = ArrayUtils.SubArray(FixedModifications, order);
				isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, order);
				isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, order);
				Reduce(scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out scanNumbers, out peptides, out var fixedModifications2, out isHighestScoringCorrect, isHighestScoringHalfDecoy, out isHighestScoringHalfDecoy);
				FixedModifications = fixedModifications2;
			}
		}

		// Picks the best scoring identification among those with the same scan number.
		private static void Reduce(IList<int> scanNumbers1, IList<AndromedaPeptide[]> peptides1, IList<ushort[]> fixedModifications1, IList<bool> isHighestScoringCorrect1, out int[] scanNumbers2, out AndromedaPeptide[][] peptides2, out ushort[][] fixedModifications2, out bool[] isHighestScoringCorrect2, bool[] isHighestScoringHalfDecoy, out bool[] isHighestScoringHalfDecoy2)
		{
			// Empty input gives empty outputs; it also avoids reading index 0 below.
			if (scanNumbers1.Count == 0)
			{
				scanNumbers2 = new int[0];
				peptides2 = new AndromedaPeptide[0][];
				fixedModifications2 = new ushort[0][];
				isHighestScoringCorrect2 = new bool[0];
				isHighestScoringHalfDecoy2 = new bool[0];
				return;
			}
			List<int> list = new List<int>();
			List<AndromedaPeptide[]> list2 = new List<AndromedaPeptide[]>();
			List<ushort[]> list3 = new List<ushort[]>();
			List<bool> list4 = new List<bool>();
			List<bool> list5 = new List<bool>();
			// The first row seeds the output; only its fixed modifications are copied, and later
			// rows are kept by reference.
			list.Add(scanNumbers1[0]);
			list2.Add(peptides1[0]);
			list3.Add(fixedModifications1[0].ToArray());
			list4.Add(isHighestScoringCorrect1[0]);
			list5.Add(isHighestScoringHalfDecoy[0]);
			for (int i = 1; i < scanNumbers1.Count; i++)
			{
				// Compares only with the last kept row, so input must be sorted by scan number.
				// Example: scans 5, 5, 7 with best scores 10, 12, 8 keep the second row for scan 5
				// and the third for scan 7.
				if (scanNumbers1[i] == list[list.Count - 1])
				{
					// Replaces only on a strictly higher best score, so on a tie the earlier row
					// wins; each row must have at least one candidate.
					if (list2[list2.Count - 1][0].Score < peptides1[i][0].Score)
					{
						list2[list2.Count - 1] = peptides1[i];
						list[list.Count - 1] = scanNumbers1[i];
						list3[list3.Count - 1] = fixedModifications1[i];
						list4[list4.Count - 1] = isHighestScoringCorrect1[i];
						list5[list5.Count - 1] = isHighestScoringHalfDecoy[i];
					}
				}
				else
				{
					list2.Add(peptides1[i]);
					list.Add(scanNumbers1[i]);
					list3.Add(fixedModifications1[i]);
					list4.Add(isHighestScoringCorrect1[i]);
					list5.Add(isHighestScoringHalfDecoy[i]);
				}
			}
			// All five outputs are built in step and have the same length.
			peptides2 = list2.ToArray();
			scanNumbers2 = list.ToArray();
			fixedModifications2 = list3.ToArray();
			isHighestScoringCorrect2 = list4.ToArray();
			isHighestScoringHalfDecoy2 = list5.ToArray();
		}
	}
}
