using MsLib.Fragment;

namespace MsLib.Util
{
	/// <summary>
	/// What an mzML file says about one spectrum.
	/// </summary>
	public class MzMlScanHeader
	{
		public ScanType ScanType { get; set; } = ScanType.Unknown;
		public int MsLevel { get; set; }
		public double RetentionTime { get; set; }
		public double PrecursorMz { get; set; }
		public int PrecursorCharge { get; set; }
		public FragmentationTypeEnum FragmentationType { get; set; } = FragmentationTypeEnum.None;
	}
}
