using System;

namespace MsLib.Analyzer
{
	/// <summary>
	/// A mass analyzer of MS/MS spectra with the default settings for matching its spectra.
	/// </summary>
	[Serializable]
	public class MsmsMassAnalyzer
	{
		public static readonly MsmsMassAnalyzer ftms = new MsmsMassAnalyzer(0, "FTMS", MsmsMassAnalyzerEnum.ftms, 20, true, 10, true, 7, true, 12, true);
		public static readonly MsmsMassAnalyzer itms = new MsmsMassAnalyzer(1, "ITMS", MsmsMassAnalyzerEnum.itms, 0.5, false, 0.25, false, 0.15, false, 8, false);
		public static readonly MsmsMassAnalyzer tof = new MsmsMassAnalyzer(2, "TOF", MsmsMassAnalyzerEnum.tof, 40, true, 0.02, false, 0.01, false, 10, true);
		public static readonly MsmsMassAnalyzer unknown = new MsmsMassAnalyzer(3, "Unknown", MsmsMassAnalyzerEnum.unknown, 0.5, false, 0.25, false, 0.15, false, 8, false);

		/// <summary>
		/// All analyzers; an analyzer's Index is its position here.
		/// </summary>
		public static readonly MsmsMassAnalyzer[] AllMassAnalyzers = {ftms, itms, tof, unknown};

		private MsmsMassAnalyzer(int index, string name, MsmsMassAnalyzerEnum type, double matchTolerance, bool matchPpm,
			double deNovoTolerance, bool deNovoPpm, double deisotopeTolerance, bool deisotopePpm, int topx, bool deisotope)
		{
			Index = index;
			Name = name;
			Type = type;
			MatchToleranceDefault = matchTolerance;
			MatchToleranceInPpmDefault = matchPpm;
			DeNovoToleranceDefault = deNovoTolerance;
			DeNovoToleranceInPpmDefault = deNovoPpm;
			DeisotopeToleranceDefault = deisotopeTolerance;
			DeisotopeToleranceInPpmDefault = deisotopePpm;
			TopxDefault = topx;
			DeisotopeDefault = deisotope;
		}

		public int Index { get; }
		public string Name { get; }
		public MsmsMassAnalyzerEnum Type { get; }
		public double MatchToleranceDefault { get; }
		public bool MatchToleranceInPpmDefault { get; }
		public double DeNovoToleranceDefault { get; }
		public bool DeNovoToleranceInPpmDefault { get; }
		public double DeisotopeToleranceDefault { get; }
		public bool DeisotopeToleranceInPpmDefault { get; }
		public int TopxDefault { get; }
		/// <summary>
		/// Width in Da of the m/z windows in which the top x peaks are kept.
		/// </summary>
		public double TopxIntervalDefault => 100;
		public bool DeisotopeDefault { get; }
		public bool HigherChargesDefault => true;
		public bool WaterDefault => true;
		public bool AmmoniaDefault => true;
		public bool DependentLossesDefault => true;
		public bool RecalibrationDefault => false;

		/// <summary>
		/// The analyzer for a type reported by a raw file; analyzers without own settings (sector,
		/// quadrupoles) map to Unknown, Astral to TOF-like settings of FTMS.
		/// </summary>
		public static MsmsMassAnalyzer FromEnum(MsmsMassAnalyzerEnum e)
		{
			switch (e)
			{
				case MsmsMassAnalyzerEnum.ftms:
				case MsmsMassAnalyzerEnum.astral:
					return ftms;
				case MsmsMassAnalyzerEnum.itms: return itms;
				case MsmsMassAnalyzerEnum.tof: return tof;
				default: return unknown;
			}
		}

		public static MsmsMassAnalyzer FromEnum(BaseLibS.Ms.MassAnalyzerEnum e) => FromEnum((MsmsMassAnalyzerEnum)e);

		public static BaseLibS.Ms.MassAnalyzerEnum ToEnum(MsmsMassAnalyzer a) => (BaseLibS.Ms.MassAnalyzerEnum)(a?.Type ?? MsmsMassAnalyzerEnum.unknown);

		/// <summary>
		/// The analyzer with the given name (case-insensitive), or null.
		/// </summary>
		public static MsmsMassAnalyzer FromName(string name)
		{
			foreach (MsmsMassAnalyzer a in AllMassAnalyzers)
			{
				if (string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return a;
				}
			}
			return null;
		}

		public override string ToString() => Name;
	}
}
