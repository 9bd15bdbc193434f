namespace MsLib.Util
{
	/// <summary>
	/// File name suffixes (mostly extensions) of the files the program writes and reads, e.g.
	/// peak lists (apl), search results (res), and the parts of peak detection results.
	/// </summary>
	public static class Suffix
	{
		public const string I = "I";
		public const string If = ".If";
		public const string analysisBaf = "analysis.baf";
		public const string apar = ".apar";
		public const string apl = ".apl";
		public const string aplBin = ".aplBin";
		public const string aplBin3 = ".aplBin3";
		public const string aplFiles = "aplfiles";
		public const string aplInd = ".aplInd";
		public const string aplInd3 = ".aplInd3";
		public const string cPairs = ".cPairs";
		public const string cal = ".cal";
		public const string calTims = ".calTims";
		public const string compl = ".compl";
		public const string compred = ".compred";
		public const string count = ".count";
		public const string countDia = ".countDia";
		public const string countNeucode = ".countNeucode";
		public const string diaCount = ".diaCount";
		public const string dot = ".";
		public const string dotVer = ".ver";
		public const string errNorm = ".errNorm";
		public const string fullApar = ".full.apar";
		public const string fullApl = ".full.apl";
		public const string fullAplBin = ".full.aplBin";
		public const string fullAplInd = ".full.aplInd";
		public const string idenDiaNoPrec = ".idenDiaNoPrec";
		public const string idenDiaPrec = ".idenDiaPrec";
		public const string idenSp = ".idenSp";
		public const string ifm = ".ifm";
		public const string index = ".index";
		public const string intCor = ".intCor";
		public const string iso = ".iso";
		public const string isoApar = ".iso.apar";
		public const string isoApl = ".iso.apl";
		public const string isoCalc = ".isoCalc";
		public const string isoUnderscore = "_iso_";
		public const string libMatch = ".libMatch";
		public const string mDiff = ".mDiff";
		public const string match = ".match";
		public const string matchesFilePos = ".matchesFilePos";
		public const string mbrFdr = ".mbrFdr";
		public const string msmsMat = ".msmsMat";
		public const string msmsMatSil = ".msmsMatSil";
		public const string mzRtInfo = ".mzRtInfo";
		public const string neuQuant = ".neuQuant";
		public const string neucode = ".neucode";
		public const string neucodeClusters = ".neucodeClusters";
		public const string neucodePeakToCluster = ".neucodePeakToCluster";
		public const string pd = ".pd";
		public const string peakApl = ".peak.apl";
		public const string peaks = ".peaks";
		public const string peaksCmz = ".peaksCmz";
		public const string peaksCmzNeucode = ".peaksCmzNeucode";
		public const string peaksFilePos = ".peaksFilePos";
		public const string peaksFilePosNeucode = ".peaksFilePosNeucode";
		public const string peaksI = ".peaksI";
		public const string peaksIcl = ".peaksIcl";
		public const string peaksInt = ".peaksInt";
		public const string peaksIntNeucode = ".peaksIntNeucode";
		public const string peaksMaxM = ".peaksMaxM";
		public const string peaksMaxMNeucode = ".peaksMaxMNeucode";
		public const string peaksMaxT = ".peaksMaxT";
		public const string peaksMaxTNeucode = ".peaksMaxTNeucode";
		public const string peaksMinM = ".peaksMinM";
		public const string peaksMinMNeucode = ".peaksMinMNeucode";
		public const string peaksMinT = ".peaksMinT";
		public const string peaksMinTNeucode = ".peaksMinTNeucode";
		public const string peaksNeucodeI = ".peaksNeucodeI";
		public const string peaksT2 = ".peaksT2";
		public const string peptides = ".peptides";
		public const string peptidesInd = ".peptidesInd";
		public const string peptidesIndTmp = ".peptidesIndTmp";
		public const string peptidesShort = ".peptidesShort";
		public const string peptidesStat = ".peptidesStat";
		public const string quart = ".quart";
		public const string recal = "recal.txt";
		public const string repQuant = ".repQuant";
		public const string requant = ".requant";
		public const string res = ".res";
		public const string scanInfoI = ".scanInfoI";
		public const string scanInfoP = ".scanInfoP";
		public const string scanInfoS = ".scanInfoS";
		public const string scanNum = ".scanNum";
		public const string sil = ".sil";
		public const string sil0Apl = ".sil0.apl";
		public const string t1 = ".t1";
		public const string t2 = ".t2";
		public const string tags = ".tags";
		public const string tmp1 = ".tmp1";
		public const string tmpClusters = ".tmpClusters";
		public const string tmpMassLists = ".tmpMassLists";
		public const string underscore = "_";
		public const string ver = ".ver";
	

		/// <summary>
		/// The base name of the files that hold all spectra of a group of raw files, e.g.
		/// "exp1" gives "exp1.allSpectra".
		/// </summary>
		public static string AppendAllSpectra(string baseName) => baseName + ".allSpectra";

		/// <summary>
		/// The suffix of the identification files of one query type, e.g. ".idenMultiplet".
		/// </summary>
		public static string Iden(QueryType type) => ".iden" + Name(type);

		/// <summary>
		/// The suffix of the cross-link identification files of one query type.
		/// </summary>
		public static string IdenCross(QueryType type) => ".idenCross" + Name(type);

		/// <summary>
		/// The suffix of the dependent-peptide files of one query type.
		/// </summary>
		public static string Dep(QueryType type) => ".dep" + Name(type);

		/// <summary>
		/// The kind of query in file names: one name per value, whichever alias the caller used.
		/// </summary>
		private static string Name(QueryType type)
		{
			switch (type)
			{
				case QueryType.Multiplet: return "Multi";
				case QueryType.Isotope: return "Isotope";
				case QueryType.Peak: return "Peak";
				default: return ((int) type).ToString();
			}
		}
	}
}
