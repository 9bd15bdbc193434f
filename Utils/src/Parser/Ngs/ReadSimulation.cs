/*
 * Supports read simulation. SimulationParameters turns probabilities into integer thresholds on
 * the System.Random.Next range. GetStatesImpl compares random draws against those thresholds to
 * emit one state letter per position, GetC2Bstate maps those letters to byte codes, and CheckN
 * caps how many 'N' characters a sequence may hold.
 */
using System.Collections.Generic;
using Utils.Parser.Dna;
using Utils.Parser.Ngs.Sam;

namespace Utils.Parser.Ngs
{
	public class ReadSimulation
	{
		public ReadSimulation()
		{
		}

		/// <param name="numReads">読み込む配列の数</param>
		/// <param name="p">リード長 : リードの長さ．フラグメント長 : 片側リードの長さの2倍</param>
		public static IEnumerable<Alignment<Record0>> SimulationSeImpl(BitArrayX dna, int numReads, SimulationParameters p)
		{
			var ran = new System.Random(p.Seed);
			yield break;
		}

		/// <summary>
		/// Consumes the enumerator and returns false as soon as the 'N' count exceeds maxN; e.g.
		/// maxN 2 passes two Ns but fails on the third.
		/// </summary>
		private static bool CheckN(IEnumerator<char> i, int maxN)
		{
			while (i.MoveNext())
				if (i.Current == 'N')
				{
					maxN--;
					if (maxN < 0)
						return false;
				}
			return true;
		}

		internal class Buffer
		{
			private uint[] _dna;
			private uint[] _dnaN;
			private uint[] _states;

			internal uint[] Dna0;
			internal uint[] States0;
			internal uint[] DnaN0;

			public Buffer(uint[] dna, uint[] dnaN, uint[] states, int len)
			{
				_dna = dna;
				_states = states;
				// Sizes are 16·(len−1)+1 and 32·(len−1)+1, so len 3 gives 33 and 65 elements.
				Dna0 = new uint[((len - 1) << 4) + 1];
				States0 = new uint[Dna0.Length];
				DnaN0 = new uint[((len - 1) << 5) + 1];
			}

			public void Update(int from, int to, byte b)
			{
			}
		}

		/// <summary>
		/// Indexed by character code, so input must be below 256; 'M' and every other character map
		/// to 0.
		/// </summary>
		private static byte[] GetC2Bstate()
		{
			var c2B = new byte[256];
			c2B['S'] = 1;
			c2B['D'] = 2;
			c2B['I'] = 3;
			return c2B;
		}

		/// <summary>
		/// Each position takes an independent draw in [0, int.MaxValue) and picks the first band it
		/// falls below: Ps gives 'M', then Pd 'S', then Pi 'D', else 'I'.
		/// </summary>
		private static IEnumerable<char> GetStatesImpl(int len, int pI, int pD, int pS, System.Random ran)
		{
			for (int i = 0; i < len; i++)
			{
				int k = ran.Next();
				if (k < pS)
					yield return 'M';
				else if (k < pD)
					yield return 'S';
				else if (k < pI)
					yield return 'D';
				else
					yield return 'I';
			}
		}
	}

	public class SimulationParameters
	{
		public int Seed { get; }
		public int LenRead { get; }
		public PairedEndParameters PeParam { get; }
		public int SequencingErrorProb { get; }
		public int SubstituteProb { get; }
		public int IndelProb { get; }
		public int IndelExtensionProb { get; }
		public bool Haplotype { get; } //false ならconsensus
		public int MaxN { get; }
		public int Pi { get; }
		public int Pd { get; }
		public int Ps { get; }

		public SimulationParameters(int seed, int lenRead, double sequencingErrorProb = 0.01, double substituteProb = 0.001, double indelProb = 0.0002, double indelExtensionProb = 0.5, double maxNrate = 0.1, bool haplotype = false)
		{
			Seed = seed;
			LenRead = lenRead;
			SequencingErrorProb = (int)(sequencingErrorProb * int.MaxValue);
			SubstituteProb = (int)(substituteProb * int.MaxValue);
			IndelProb = (int)(indelProb * int.MaxValue);
			IndelExtensionProb = (int)(indelExtensionProb * int.MaxValue);
			Haplotype = haplotype;
			MaxN = (int)(LenRead * maxNrate);
			// Cumulative thresholds counted down from int.MaxValue, each band twice its
			// probability; defaults give Ps 2141470697, so about 0.28% of positions draw a non-'M'
			// state.
			Pi = int.MaxValue - 2 * IndelProb;
			Pd = Pi - 2 * IndelProb;
			Ps = Pd - 2 * SubstituteProb;
		}

		/// <summary>
		/// Chains to the single-end constructor, then sets PeParam, which that constructor leaves
		/// null.
		/// </summary>
		public SimulationParameters(int seed, int lenReadL, PairedEndParameters peParam, double sequencingErrorProb = 0.01, double substituteProb = 0.001, double indelProb = 0.0002, double indelExtensionProb = 0.5, double maxNrate = 0.1, bool haplotype = false) : this(seed, lenReadL, sequencingErrorProb, substituteProb, indelProb, indelExtensionProb, maxNrate, haplotype)
		{
			PeParam = peParam;
		}
	}

	public class PairedEndParameters
	{
		public uint LenRightRead { get; }
		public double LenFragmentMean { get; }
		public double LenFragmentDev { get; }

		public PairedEndParameters(uint lenReadR, double lenFragmentMean, double lenFragmentDev)
		{
			LenRightRead = lenReadR;
			LenFragmentMean = lenFragmentMean;
			LenFragmentDev = lenFragmentDev;
		}
	}
}
