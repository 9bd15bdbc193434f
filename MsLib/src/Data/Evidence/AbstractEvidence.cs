using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
	/// <summary>
	/// One observation of a peptide in a raw file: its elution and charge with the MS/MS hits
	/// that identify it. Subclasses are stored with a leading type tag, see <see cref="Read"/>.
	/// </summary>
	public abstract class AbstractEvidence : IDisposable
	{
		public int Id { get; set; }
		public int RawFileIndex { get; set; }
		public float RetentionTime { get; set; }
		public float RetentionTimeMin { get; set; }
		public float RetentionTimeMax { get; set; }
		public float CalibratedRetentionTime { get; set; }
		public int Charge { get; set; }
		/// <summary>
		/// The id of the modification-specific peptide the evidence belongs to (-1 before the
		/// peptides are assembled).
		/// </summary>
		public int ModifiedPeptideId { get; set; } = -1;
		public List<MsmsHit> MsmsHits { get; } = new List<MsmsHit>();

		protected AbstractEvidence(int rawFileIndex, float retentionTime, float retentionTimeMin, float retentionTimeMax,
			float calibRt, int charge)
		{
			RawFileIndex = rawFileIndex;
			RetentionTime = retentionTime;
			RetentionTimeMin = retentionTimeMin;
			RetentionTimeMax = retentionTimeMax;
			CalibratedRetentionTime = calibRt;
			Charge = charge;
		}

		protected AbstractEvidence(BinaryReader reader)
		{
			Id = reader.ReadInt32();
			RawFileIndex = reader.ReadInt32();
			RetentionTime = reader.ReadSingle();
			RetentionTimeMin = reader.ReadSingle();
			RetentionTimeMax = reader.ReadSingle();
			CalibratedRetentionTime = reader.ReadSingle();
			Charge = reader.ReadInt32();
			ModifiedPeptideId = reader.ReadInt32();
			int n = reader.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				MsmsHits.Add(new MsmsHit(reader));
			}
		}

		/// <summary>
		/// The calibrated mass of the peptide (NaN where the evidence has no MS1 feature).
		/// </summary>
		public abstract double CalibratedMass { get; }

		/// <summary>
		/// The kind of evidence as shown in tables, e.g. "MULTI-MSMS".
		/// </summary>
		public abstract string Type { get; }

		public float RetentionLength => RetentionTimeMax - RetentionTimeMin;
		public float RetentionTimeLength => RetentionLength;

		/// <summary>
		/// The MS/MS hit with the highest delta score, or null without hits.
		/// </summary>
		public MsmsHit GetBestDeltaScoreMsmsHit()
		{
			return MsmsHits.Count == 0 ? null : MsmsHits.OrderByDescending(h => h.DeltaScore).First();
		}

		/// <summary>
		/// The delta score of the best MS/MS hit, NaN without hits.
		/// </summary>
		public double GetDeltaScore() => GetBestMsmsHit()?.DeltaScore ?? double.NaN;

		/// <summary>
		/// The precursor mass error of the best MS/MS hit in ppm, NaN without hits.
		/// </summary>
		public double GetMassErrorPpm() => GetBestMsmsHit()?.MassErrorPpm ?? double.NaN;

		/// <summary>
		/// The precursor mass error of the best MS/MS hit in Th (m/z units), NaN without hits.
		/// </summary>
		public double GetMassErrorDa()
		{
			MsmsHit hit = GetBestMsmsHit();
			return hit == null ? double.NaN : hit.MassErrorPpm * hit.Mz * 1e-6;
		}

		/// <summary>
		/// The number of modification placements scored for the best MS/MS hit, NaN without hits.
		/// </summary>
		public double GetScoreCombinatorics() => GetBestMsmsHit()?.Combinatorics ?? double.NaN;

		/// <summary>
		/// The isobaric reporter intensities (per channel, the sum over the MS/MS hits that pass
		/// the filters) as ProteinRatiosAndSignificance.GetReporterIntensities gives them for the
		/// MS/MS hits of this evidence. complementary (complementary reporter ions quantified)
		/// changes nothing here: the hits' reporter results hold whichever ions were quantified.
		/// </summary>
		public void GetReporterIntensities(int mult, out double[] intens, out double[] intensNotCorrected, out int[] counts,
			bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool complementary)
		{
			Protein.ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold,
				bpfThreshold, mult, new IMsmsEvidence[] {new HitReporters(this)}, out intens, out intensNotCorrected,
				out counts);
		}

		private sealed class HitReporters : IMsmsEvidence
		{
			private readonly AbstractEvidence evidence;

			public HitReporters(AbstractEvidence evidence)
			{
				this.evidence = evidence;
			}

			public int RawFileIndex => evidence.RawFileIndex;

			public ReporterResult[] GetReporterResults() =>
				evidence.MsmsHits.SelectMany(h => h.GetReporterResults()).ToArray();
		}

		public void AddMsmsHit(MsmsHit hit)
		{
			MsmsHits.Add(hit);
		}

		/// <summary>
		/// The best (highest scoring) MS/MS hit, or null without hits.
		/// </summary>
		public MsmsHit GetBestMsmsHit()
		{
			return MsmsHits.Count == 0 ? null : MsmsHits.OrderByDescending(h => h.Score).First();
		}

		/// <summary>
		/// The MS/MS hit with the lowest posterior error probability, or null without hits.
		/// </summary>
		public MsmsHit GetBestPepMsmsHit()
		{
			return MsmsHits.Count == 0 ? null : MsmsHits.OrderBy(h => h.Pep).First();
		}

		public MsmsHit GetBestScoreMsmsHit() => GetBestMsmsHit();

		public int[] MsmsHitIds => MsmsHits.Select(h => h.Id).ToArray();

		/// <summary>
		/// The label states (multiplet indices) of the MS/MS hits.
		/// </summary>
		public virtual int[] GetMultipletIndices()
		{
			return MsmsHits.SelectMany(h => h.MultipletIndexArray).Distinct().OrderBy(i => i).ToArray();
		}

		public virtual void Dispose()
		{
			MsmsHits.Clear();
		}

		/// <summary>
		/// Posterior error probability: the lowest of the MS/MS hits, 1 without hits.
		/// </summary>
		public virtual double GetPep()
		{
			return MsmsHits.Count == 0 ? 1 : MsmsHits.Min(h => h.Pep);
		}

		/// <summary>
		/// The highest Andromeda score of the MS/MS hits, NaN without hits.
		/// </summary>
		public virtual float GetScore()
		{
			return MsmsHits.Count == 0 ? float.NaN : MsmsHits.Max(h => h.Score);
		}

		/// <summary>
		/// The sequence of the best MS/MS hit, null without hits.
		/// </summary>
		public virtual string GetSequence()
		{
			return GetBestMsmsHit()?.Sequence;
		}

		public virtual void Write(BinaryWriter writer)
		{
			writer.Write(Id);
			writer.Write(RawFileIndex);
			writer.Write(RetentionTime);
			writer.Write(RetentionTimeMin);
			writer.Write(RetentionTimeMax);
			writer.Write(CalibratedRetentionTime);
			writer.Write(Charge);
			writer.Write(ModifiedPeptideId);
			writer.Write(MsmsHits.Count);
			foreach (MsmsHit hit in MsmsHits)
			{
				hit.Write(writer);
			}
		}

		/// <summary>
		/// Reads an evidence written by a subclass's Write: the type tag selects the class.
		/// </summary>
		public static AbstractEvidence Read(BinaryReader reader)
		{
			int tag = reader.ReadInt32();
			switch (tag)
			{
				case 0: return new MultipletMsmsEvidence(reader);
				case 1: return new MultipletMatchEvidence(reader);
				case 2: return new MultipletAifEvidence(reader);
				case 3: return new IsotopeMsmsEvidence(reader);
				case 4: return new IsotopeAifEvidence(reader);
				case 5: return new PeakMsmsEvidence(reader);
				case 6: return new MultipletSecpepEvidence(reader);
				case 7: return new UnidentifiedMultipletMsmsEvidence(reader);
				case 8: return new UnidentifiedMultipletOnlyEvidence(reader);
				case 9: return new MultipletDependentEvidence(reader);
				case 10: return new IsotopeDependentEvidence(reader);
				case 11: return new TimsMultipletMsmsEvidence(reader);
				case 12: return new DiaEvidence(reader);
				default: throw new IOException("Unknown evidence type " + tag + ".");
			}
		}
	}
}
