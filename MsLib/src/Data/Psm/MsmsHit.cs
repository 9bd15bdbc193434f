using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict;
using MsLib.Search;
using MsLib.Util;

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
		/// <summary>
		/// The candidate peptides of the spectrum as the search returned them, best first.
		/// </summary>
		public AndromedaPeptide[] Peptides { get; private set; } = new AndromedaPeptide[0];
		public QueryType Type { get; set; }
		public int EvidenceId { get; set; } = -1;
		public int Ms2Ind { get; set; } = -1;
		public int ScanEventIndex => ScanEventNumber;
		/// <summary>
		/// The monoisotopic m/z of the precursor as the instrument reported it (Mz is the
		/// precursor m/z after peak detection).
		/// </summary>
		public double MonoisotopicMz { get; set; } = double.NaN;
		/// <summary>
		/// Precursor intensity fraction in the isolation window (PIF), of the total spectrum, and
		/// relative to the base peak.
		/// </summary>
		public double IntensityFractionWindow { get; set; } = double.NaN;
		public double IntensityFractionTotal { get; set; } = double.NaN;
		public double BasePeakFraction { get; set; } = double.NaN;
		public int PrecursorIsolationPeaks { get; set; } = -1;
		/// <summary>
		/// Intensity of the precursor's monoisotopic peak and its ratio to the isotope pattern.
		/// </summary>
		public double PrecursorIntensity { get; set; } = double.NaN;
		public double PrecursorIntensityRatio { get; set; } = double.NaN;
		public int PrecursorPeaks { get; set; } = -1;
		public double PrecursorMsMsIntensity { get; set; } = double.NaN;
		/// <summary>
		/// Full scan of the precursor's elution apex and how far the MS/MS scan lies from it
		/// (scans, minutes, fraction of the apex intensity); -1/NaN where not determined.
		/// </summary>
		public int PrecursorFullScanNumber { get; set; } = -1;
		public double PrecursorApexFraction { get; set; } = double.NaN;
		public int PrecursorApexOffset { get; set; } = -1;
		public double PrecursorApexOffsetTime { get; set; } = double.NaN;
		/// <summary>
		/// The Andromeda scores of the candidates, best first.
		/// </summary>
		public float[] scoresArray = new float[0];
		/// <summary>
		/// Score of the best placement of the modifications minus that of the second best.
		/// </summary>
		public double ScoreDiff { get; set; } = double.NaN;
		/// <summary>
		/// The localization probability of the hit: over the modification types, the smallest of
		/// their highest positional probability (1 without variable modifications).
		/// </summary>
		public double LocalizationProb { get; set; } = double.NaN;
		public double[] MassDiffs { get; set; } = new double[0];
		public float IntensityCoverage { get; set; } = float.NaN;
		public float PeakCoverage { get; set; } = float.NaN;
		public int Nloss { get; set; }
		public EtdSeriesType EtdType { get; set; }
		public double[] Masses => AnnotationMasses;
		public double[] Intensities => Array.ConvertAll(AnnotationIntensities, x => (double) x);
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

		/// <summary>
		/// The hit of a spectrum from its candidate peptides (best first): sequence, charge,
		/// score and true modifications from the best one, the delta score to the best candidate
		/// of another sequence (its score if there is none), and the label state that the
		/// labels (labels[state]) of the best candidate and the labels among fixedModifications give.
		/// fixedModifications are the fixed modification indices (ushort[]) or names (string[]) the
		/// query was searched with (a heavy query's include its labels).
		/// </summary>
		public MsmsHit(AndromedaPeptide[] peptides, int scanNumber, int scanEventNumber, int rawFileIndex, QueryType type,
			int evidenceId, double retentionTime, double mz, double monoisotopicMz, object fixedModifications,
			int multiplicity, string[][] labels, int fragmentationTypeIndex, int massAnalyzerIndex,
			double intensityFractionWindow, double intensityFractionTotal, double basePeakFraction,
			int precursorIsolationPeaks, double precursorIntensity, double precursorIntensityRatio, int precursorPeaks,
			double precursorMsMsIntensity, int ms2Ind, ReporterResult reporterResult)
		{
			// The hit keeps its own candidates: the identifications they come from dispose theirs
			// when their run is closed.
			Peptides = Array.ConvertAll(peptides, p => p.Copy());
			AndromedaPeptide best = peptides[0];
			ScanNumber = scanNumber;
			ScanEventNumber = scanEventNumber;
			RawFileIndex = rawFileIndex;
			Type = type;
			EvidenceId = evidenceId;
			RetentionTime = (float) retentionTime;
			Mz = mz;
			MonoisotopicMz = monoisotopicMz;
			FixedModifications = fixedModifications;
			FragmentationTypeIndex = fragmentationTypeIndex;
			MassAnalyzerIndex = massAnalyzerIndex;
			IntensityFractionWindow = intensityFractionWindow;
			IntensityFractionTotal = intensityFractionTotal;
			BasePeakFraction = basePeakFraction;
			PrecursorIsolationPeaks = precursorIsolationPeaks;
			PrecursorIntensity = precursorIntensity;
			PrecursorIntensityRatio = precursorIntensityRatio;
			PrecursorPeaks = precursorPeaks;
			PrecursorMsMsIntensity = precursorMsMsIntensity;
			Ms2Ind = ms2Ind;
			ReporterResult = reporterResult;
			Sequence = best.Peptide1.Sequence;
			Charge = best.Charge;
			Pep = best.Pep;
			Score = best.Score;
			MassErrorPpm = best.MassErrorPpm;
			TrueModifications = best.GetTrueModifications();
			scoresArray = peptides.Select(p => p.Score).ToArray();
			AndromedaPeptide other = peptides.FirstOrDefault(p => p.Peptide1.Sequence != Sequence);
			DeltaScore = other == null ? Score : Score - other.Score;
			// The label state of the hit: 0 without labels, -1 where the sequence fits none; fixed
			// labels of the query count as the peptide's.
			int state = 0;
			if (multiplicity > 1 && labels != null)
			{
				char[] aas = AminoAcids.GetSingleLetters(MolUtil.CalcAllAas(labels));
				state = best.CalcLabelIndex(aas, (byte) multiplicity, labels, fixedModifications is ushort[] indices
					? indices.FromIndices()
					: Tables.FromStrings(((string[]) fixedModifications ?? new string[0]).Where(Tables.Modifications.ContainsKey)));
			}
			MultipletIndexArray = new[] {state < 0 ? -1 : state};
		}

		/// <summary>
		/// The fixed modifications the hit was constructed with (ushort[] indices or string[]
		/// names); not stored.
		/// </summary>
		public object FixedModifications { get; private set; }

		public FragmentationType GetFragmentationType() =>
			FragmentationTypeIndex >= 0 && FragmentationTypeIndex < FragmentationType.AllTypes.Length
				? FragmentationType.AllTypes[FragmentationTypeIndex]
				: null;

		public MsmsMassAnalyzer GetMassAnalyzer() =>
			MsmsMassAnalyzer.AllMassAnalyzers.FirstOrDefault(a => a.Index == MassAnalyzerIndex) ?? MsmsMassAnalyzer.unknown;

		/// <summary>
		/// Whether a diagnostic peak of the modification on the residue was matched.
		/// </summary>
		public bool HasDiagnosticPeak(ushort modification, char aa) =>
			Annotation.OfType<DiagnosticPeakAnnotation>().Any(d => d.ModInd == modification && d.Aa == aa);

		/// <summary>
		/// Scores the candidates (at most maxCandidates, best first) against the spectrum with the
		/// placement of their variable modifications free (AndromedaScorePositioning): sets Score
		/// and the true modifications of the best, DeltaScore to the best candidate of another
		/// sequence, the matched peaks, localization probabilities and score differences per
		/// modification type, coverages and the series type. topx peaks are kept per window of
		/// cachedScore.TopxWindow; enzymes give the missed cleavages of specific digestion. Where
		/// modelL predicts the fragment intensities of a candidate, only the fragments predicted to
		/// be seen are matched (those of charges outside topIntens, the model's fragment charges,
		/// all).
		/// </summary>
		public void CalcAndromedaScore(IntensityPredictionModel modelL, double tolerance, bool inPpm, int topx,
			ICachedAndromedaScore cachedScore, string[] fixedModifications, double[] specMasses, double[] specIntensities,
			FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
			Enzyme[] enzymes, EnzymeMode mode, bool independentEnzymes, int maxCandidates,
			Dictionary<ushort, Modification2> specialMods, bool connected, double connectedScore0, double connectedScore1,
			double connectedScore2, bool etdIncludeB, int[] topIntens)
		{
			Modification[] fixedMods = Tables.FromStrings((fixedModifications ?? new string[0]).Where(Tables.Modifications.ContainsKey));
			Modification2[] fixedMods2 = fixedMods.Select(m => new Modification2(m)).ToArray();
			Dictionary<char, double> conflicting = MolUtil.GetConflictingModMasses(fixedMods);
			char[] conflictingAas = conflicting.Keys.OrderBy(c => c).ToArray();
			double[] conflictingMasses = conflictingAas.Select(c => conflicting[c]).ToArray();
			MolUtil.GetTerminalModifications(fixedMods, out Modification nterm, out Modification cterm);
			int[] order = Enumerable.Range(0, specMasses.Length).OrderBy(i => specMasses[i]).ToArray();
			double[] masses = order.Select(i => specMasses[i]).ToArray();
			float[] intensities = order.Select(i => (float) specIntensities[i]).ToArray();
			double topxWindow = cachedScore?.TopxWindow ?? 100;
			List<Tuple<double, AndromedaPeptide, PeptideModificationState>> scored =
				new List<Tuple<double, AndromedaPeptide, PeptideModificationState>>();
			double bestScore = double.NegativeInfinity;
			foreach (AndromedaPeptide candidate in Peptides.Take(Math.Max(1, maxCandidates)))
			{
				string seq = candidate.Peptide1.Sequence;
				PeptideModificationCounts counts = candidate.Peptide1.Modifications.ProjectToCounts();
				Modification2[] varMods = counts.ModificationTypes
					.Select(t => specialMods != null && specialMods.TryGetValue(t, out Modification2 sm) ? sm : new Modification2(Tables.ModificationList[t]))
					.ToArray();
				int[] modCount = counts.ModificationCounts.Select(c => (int) c).ToArray();
				bool consecutive = false;
				int ncleave = mode == EnzymeMode.Specific && enzymes != null
					? DigestionUtil.GetNcleave(enzymes, independentEnzymes, seq, out consecutive)
					: 0;
				double score = AndromedaScorePositioning.CalcAndromedaScore(tolerance, inPpm, topx, topxWindow, seq,
					fixedMods2, varMods, modCount, masses, intensities, null, null, null, null, null, candidate.Charge,
					candidate.IsAlwaysMutated, out bool _, out PeptideModificationState mods, out int _, out float delta,
					out PeakAnnotation[] annotation, out float[] matchedIntensities, out float[] massDiffs,
					out double[] matchedMasses, out float[] _, out Dictionary<ushort, float[]> probabilities,
					out Dictionary<ushort, float[]> scoreDiffs, fragType, higherCharges, includeWater, includeAmmonia,
					dependentLosses, null, false, candidate.Mass, ncleave, consecutive, out int nloss, false, null,
					out float intensityCoverage, out float peakCoverage, conflictingMasses, conflictingAas, nterm, cterm,
					out EtdSeriesType etdType, out EthcdSeriesType _, connected, (float) connectedScore0,
					(float) connectedScore1, (float) connectedScore2, etdIncludeB, modelL, topIntens);
				scored.Add(new Tuple<double, AndromedaPeptide, PeptideModificationState>(score, candidate, mods));
				if (score <= bestScore)
				{
					continue;
				}
				bestScore = score;
				Sequence = seq;
				Charge = candidate.Charge;
				Score = (float) score;
				ScoreDiff = delta;
				TrueModifications = (mods ?? candidate.Peptide1.Modifications).GetTrueModifications();
				Annotation = annotation ?? new PeakAnnotation[0];
				AnnotationMasses = matchedMasses ?? new double[0];
				AnnotationIntensities = matchedIntensities ?? new float[0];
				MassDiffs = massDiffs == null ? new double[0] : Array.ConvertAll(massDiffs, x => (double) x);
				IntensityCoverage = intensityCoverage;
				PeakCoverage = peakCoverage;
				Nloss = nloss;
				EtdType = etdType;
				modProbabilities.Clear();
				modScoreDiffs.Clear();
				foreach (KeyValuePair<ushort, float[]> kv in probabilities ?? new Dictionary<ushort, float[]>())
				{
					modProbabilities[kv.Key] = kv.Value;
				}
				foreach (KeyValuePair<ushort, float[]> kv in scoreDiffs ?? new Dictionary<ushort, float[]>())
				{
					modScoreDiffs[kv.Key] = kv.Value;
				}
			}
			scoresArray = scored.Select(t => (float) t.Item1).OrderByDescending(x => x).ToArray();
			double other = scored.Where(t => t.Item2.Peptide1.Sequence != Sequence).Select(t => t.Item1)
				.DefaultIfEmpty(0).Max();
			DeltaScore = (float) (Score - other);
			LocalizationProb = modProbabilities.Count == 0
				? 1
				: modProbabilities.Values.Select(p => p.Max()).DefaultIfEmpty(1).Min();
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
			Peptides = new AndromedaPeptide[reader.ReadInt32()];
			for (int i = 0; i < Peptides.Length; i++)
			{
				Peptides[i] = new AndromedaPeptide(reader);
			}
			Type = (QueryType) reader.ReadInt32();
			EvidenceId = reader.ReadInt32();
			Ms2Ind = reader.ReadInt32();
			MonoisotopicMz = reader.ReadDouble();
			IntensityFractionWindow = reader.ReadDouble();
			IntensityFractionTotal = reader.ReadDouble();
			BasePeakFraction = reader.ReadDouble();
			PrecursorIsolationPeaks = reader.ReadInt32();
			PrecursorIntensity = reader.ReadDouble();
			PrecursorIntensityRatio = reader.ReadDouble();
			PrecursorPeaks = reader.ReadInt32();
			PrecursorMsMsIntensity = reader.ReadDouble();
			PrecursorFullScanNumber = reader.ReadInt32();
			PrecursorApexFraction = reader.ReadDouble();
			PrecursorApexOffset = reader.ReadInt32();
			PrecursorApexOffsetTime = reader.ReadDouble();
			scoresArray = FileUtils.ReadFloatArray(reader);
			ScoreDiff = reader.ReadDouble();
			LocalizationProb = reader.ReadDouble();
			MassDiffs = FileUtils.ReadDoubleArray(reader);
			IntensityCoverage = reader.ReadSingle();
			PeakCoverage = reader.ReadSingle();
			Nloss = reader.ReadInt32();
			EtdType = (EtdSeriesType) reader.ReadInt32();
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
			writer.Write(Peptides.Length);
			foreach (AndromedaPeptide p in Peptides)
			{
				p.Write(writer);
			}
			writer.Write((int) Type);
			writer.Write(EvidenceId);
			writer.Write(Ms2Ind);
			writer.Write(MonoisotopicMz);
			writer.Write(IntensityFractionWindow);
			writer.Write(IntensityFractionTotal);
			writer.Write(BasePeakFraction);
			writer.Write(PrecursorIsolationPeaks);
			writer.Write(PrecursorIntensity);
			writer.Write(PrecursorIntensityRatio);
			writer.Write(PrecursorPeaks);
			writer.Write(PrecursorMsMsIntensity);
			writer.Write(PrecursorFullScanNumber);
			writer.Write(PrecursorApexFraction);
			writer.Write(PrecursorApexOffset);
			writer.Write(PrecursorApexOffsetTime);
			FileUtils.Write(scoresArray, writer);
			writer.Write(ScoreDiff);
			writer.Write(LocalizationProb);
			FileUtils.Write(MassDiffs, writer);
			writer.Write(IntensityCoverage);
			writer.Write(PeakCoverage);
			writer.Write(Nloss);
			writer.Write((int) EtdType);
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

		/// <summary>
		/// The fixed (and fixed label) modifications placed on the sequence: a residue modification
		/// on every residue it acts on, an N- or C-terminal one on the terminus (when it names
		/// residues, only if the terminal residue is one of them). Unknown names are skipped.
		/// </summary>
		public static PeptideModificationState GetFixedAndLabelModifications(string[] fixedModifications, string sequence)
		{
			PeptideModificationState result = new PeptideModificationState(sequence.Length);
			foreach (string name in fixedModifications ?? new string[0])
			{
				if (!Tables.Modifications.TryGetValue(name, out Modification mod))
				{
					continue;
				}
				if (mod.IsNterminal)
				{
					if (sequence.Length > 0 && (mod.AaCount == 0 || mod.HasAa(sequence[0])))
					{
						result.NTermModification = mod.Index;
					}
					continue;
				}
				if (mod.IsCterminal)
				{
					if (sequence.Length > 0 && (mod.AaCount == 0 || mod.HasAa(sequence[sequence.Length - 1])))
					{
						result.CTermModification = mod.Index;
					}
					continue;
				}
				for (int i = 0; i < sequence.Length; i++)
				{
					if (mod.HasAa(sequence[i]))
					{
						result.SetModificationAt(i, mod.Index);
					}
				}
			}
			return result;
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
