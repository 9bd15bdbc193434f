using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Annot;
using MsLib.Data.Evidence;

namespace MsLib.Data.Psm
{
	/// <summary>
	/// The match of a peptide to one MS/MS spectrum: the scan, the peptide with its variable
	/// modifications, the scores, the matched peaks and, for isobaric labels, the reporter
	/// intensities. Positional probabilities give, per modification type, the probability of
	/// each sequence position to carry it; score differences the score loss when it does not.
	/// </summary>
	public class MsmsHit : IMsmsHit
	{
		public int Id { get; set; }
		public int RawFileIndex { get; set; }
		public int ScanNumber { get; set; }
		public int ScanEventNumber { get; set; }
		public int Charge { get; set; }
		public double Mz { get; set; }
		public float RetentionTime { get; set; }
		public string Sequence { get; set; }
		public double Pep { get; set; } = 1;
		public float Score { get; set; }
		public float DeltaScore { get; set; }
		/// <summary>
		/// Mass errors in ppm, one per alternative (e.g. label state) of the hit; the first is the
		/// hit's own.
		/// </summary>
		public double[] MassErrorPpmArray { get; set; } = {double.NaN};
		public double MassErrorPpm { get => MassErrorPpmArray[0]; set => MassErrorPpmArray[0] = value; }
		/// <summary>
		/// Number of ways the hit's variable modifications can be placed on the sequence.
		/// </summary>
		public long Combinatorics { get; set; } = 1;
		public int FragmentationTypeIndex { get; set; }
		public int MassAnalyzerIndex { get; set; }
		/// <summary>
		/// Modification states, one per alternative of the hit; the first is the hit's own.
		/// </summary>
		public PeptideModificationState[] TrueModificationArray { get; set; } = new PeptideModificationState[1];
		public PeptideModificationState TrueModifications { get => TrueModificationArray[0]; set => TrueModificationArray[0] = value; }
		public ReporterResult ReporterResult { get; set; }
		public PeakAnnotation[] Annotation { get; set; } = new PeakAnnotation[0];
		public double[] AnnotationMasses { get; set; } = new double[0];
		public float[] AnnotationIntensities { get; set; } = new float[0];
		/// <summary>
		/// Label state (index into the labels of the multiplet) of each labelled partner, e.g. 0
		/// for light and 1 for heavy in a SILAC pair.
		/// </summary>
		public int[] MultipletIndexArray { get; set; } = new int[0];
		public int MultipletIndex => MultipletIndexArray.Length > 0 ? MultipletIndexArray[0] : 0;
		private readonly Dictionary<ushort, float[]> modProbabilities = new Dictionary<ushort, float[]>();
		private readonly Dictionary<ushort, float[]> modScoreDiffs = new Dictionary<ushort, float[]>();

		public MsmsHit(int rawFileIndex, int scanNumber, int charge, double mz, string sequence,
			PeptideModificationState trueModifications)
		{
			RawFileIndex = rawFileIndex;
			ScanNumber = scanNumber;
			Charge = charge;
			Mz = mz;
			Sequence = sequence;
			TrueModifications = trueModifications ?? new PeptideModificationState(sequence?.Length ?? 0);
		}

		public MsmsHit(BinaryReader reader)
		{
			Id = reader.ReadInt32();
			RawFileIndex = reader.ReadInt32();
			ScanNumber = reader.ReadInt32();
			ScanEventNumber = reader.ReadInt32();
			Charge = reader.ReadInt32();
			Mz = reader.ReadDouble();
			RetentionTime = reader.ReadSingle();
			Sequence = reader.ReadString();
			Pep = reader.ReadDouble();
			Score = reader.ReadSingle();
			DeltaScore = reader.ReadSingle();
			MassErrorPpmArray = FileUtils.ReadDoubleArray(reader);
			Combinatorics = reader.ReadInt64();
			FragmentationTypeIndex = reader.ReadInt32();
			MassAnalyzerIndex = reader.ReadInt32();
			TrueModificationArray = new PeptideModificationState[reader.ReadInt32()];
			for (int i = 0; i < TrueModificationArray.Length; i++)
			{
				TrueModificationArray[i] = PeptideModificationState.Read(reader);
			}
			if (reader.ReadBoolean())
			{
				ReporterResult = new ReporterResult(reader);
			}
			int n = reader.ReadInt32();
			Annotation = new PeakAnnotation[n];
			for (int i = 0; i < n; i++)
			{
				Annotation[i] = ReadAnnotation(reader.ReadInt32(), reader);
			}
			AnnotationMasses = FileUtils.ReadDoubleArray(reader);
			AnnotationIntensities = FileUtils.ReadFloatArray(reader);
			MultipletIndexArray = FileUtils.ReadInt32Array(reader);
			ReadDictionary(reader, modProbabilities);
			ReadDictionary(reader, modScoreDiffs);
		}

		public virtual void Write(BinaryWriter writer)
		{
			writer.Write(Id);
			writer.Write(RawFileIndex);
			writer.Write(ScanNumber);
			writer.Write(ScanEventNumber);
			writer.Write(Charge);
			writer.Write(Mz);
			writer.Write(RetentionTime);
			writer.Write(Sequence ?? "");
			writer.Write(Pep);
			writer.Write(Score);
			writer.Write(DeltaScore);
			FileUtils.Write(MassErrorPpmArray, writer);
			writer.Write(Combinatorics);
			writer.Write(FragmentationTypeIndex);
			writer.Write(MassAnalyzerIndex);
			writer.Write(TrueModificationArray.Length);
			foreach (PeptideModificationState s in TrueModificationArray)
			{
				s.Write(writer);
			}
			writer.Write(ReporterResult != null);
			ReporterResult?.Write(writer);
			writer.Write(Annotation.Length);
			foreach (PeakAnnotation a in Annotation)
			{
				writer.Write(GetAnnotType(a));
				a.Write(writer);
			}
			FileUtils.Write(AnnotationMasses, writer);
			FileUtils.Write(AnnotationIntensities, writer);
			FileUtils.Write(MultipletIndexArray, writer);
			WriteDictionary(writer, modProbabilities);
			WriteDictionary(writer, modScoreDiffs);
		}

		private static void ReadDictionary(BinaryReader reader, Dictionary<ushort, float[]> d)
		{
			int n = reader.ReadInt32();
			for (int i = 0; i < n; i++)
			{
				d.Add(reader.ReadUInt16(), FileUtils.ReadFloatArray(reader));
			}
		}

		private static void WriteDictionary(BinaryWriter writer, Dictionary<ushort, float[]> d)
		{
			writer.Write(d.Count);
			foreach (KeyValuePair<ushort, float[]> kv in d)
			{
				writer.Write(kv.Key);
				FileUtils.Write(kv.Value, writer);
			}
		}

		public static int GetAnnotType(PeakAnnotation annotation) => PeakAnnotation.GetAnnotType(annotation);

		public static PeakAnnotation ReadAnnotation(int type, BinaryReader reader) => PeakAnnotation.Read(type, reader);

		/// <summary>
		/// Sets the positional probabilities and score differences of a modification type, one
		/// value per sequence position.
		/// </summary>
		public void SetPositionalProbabilities(ushort mod, float[] probabilities, float[] scoreDiffs)
		{
			modProbabilities[mod] = probabilities;
			modScoreDiffs[mod] = scoreDiffs;
		}

		/// <summary>
		/// Probability that position pos carries the modification; NaN when it was not
		/// localized, 1 or 0 when the hit has it fixed there or nowhere.
		/// </summary>
		public double GetPositionalProbability(ushort mod, int pos)
		{
			if (modProbabilities.TryGetValue(mod, out float[] p))
			{
				return pos < p.Length ? p[pos] : double.NaN;
			}
			if (TrueModifications == null || pos >= TrueModifications.Length)
			{
				return double.NaN;
			}
			return TrueModifications.GetModificationAt(pos) == mod ? 1 : 0;
		}

		public double GetScoreDiff(ushort mod, int pos)
		{
			return modScoreDiffs.TryGetValue(mod, out float[] d) && pos < d.Length ? d[pos] : double.NaN;
		}

		/// <summary>
		/// Number of positions (termini included) carrying the modification.
		/// </summary>
		public int GetModCount(ushort mod)
		{
			if (TrueModifications == null)
			{
				return 0;
			}
			int n = TrueModifications.Modifications.Count(m => m == mod);
			if (TrueModifications.NTermModification == mod) n++;
			if (TrueModifications.CTermModification == mod) n++;
			return n;
		}

		/// <summary>
		/// Number of positions carrying the modification with the given name.
		/// </summary>
		public int GetModCount(string modName)
		{
			return Tables.Modifications.TryGetValue(modName, out Modification m) ? GetModCount(m.Index) : 0;
		}

		public bool HasIsobaricLabels() => ReporterResult != null;

		public ReporterResult[] GetReporterResults() => ReporterResult == null ? new ReporterResult[0] : new[] {ReporterResult};

		/// <summary>
		/// The label states as a string, e.g. "0;1".
		/// </summary>
		public string GetMultipletStateString() => string.Join(";", MultipletIndexArray);
	}
}
