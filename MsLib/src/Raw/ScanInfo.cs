using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;

namespace MsLib.Raw
{
	/// <summary>
	/// What a raw-file reader reports about one scan.
	/// </summary>
	public class ScanInfo
	{
		public MsLevel msLevel;
		public bool positiveIonMode;
		public bool isSim;
		public bool hasProfile;
		public bool hasCentroid;
		public double min;
		public double max;
		public float tic;
		public float rt;
		public float basepeakIntensity;
		public double resolution;
		public float elapsedTime;
		public float ionInjectionTime;
		public int summations = 1;
		public MsmsMassAnalyzerEnum analyzer;
		public FragmentationTypeEnum ms2FragType;
		public float energy;
		public double ms2ParentMz = double.NaN;
		public double ms3ParentMz = double.NaN;
		public double ms2MonoMz = double.NaN;
		public double ms2IsolationMin = double.NaN;
		public double ms2IsolationMax = double.NaN;
		public double intenseCompFactor = double.NaN;
		public double emIntenseComp = double.NaN;
		public double rawOvFtT = double.NaN;
		public float agcFill = float.NaN;
		/// <summary>
		/// Number of ion-mobility steps of the scan (frame); 1 without ion mobility.
		/// </summary>
		public int numIms = 1;
	}
}
