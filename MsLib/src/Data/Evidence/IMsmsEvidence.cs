namespace MsLib.Data.Evidence
{
	/// <summary>
	/// Evidence that rests on MS/MS spectra and may carry isobaric reporter intensities.
	/// </summary>
	public interface IMsmsEvidence
	{
		int RawFileIndex { get; }
		ReporterResult[] GetReporterResults();
	}
}
