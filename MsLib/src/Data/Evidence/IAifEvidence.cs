using MsLib.Data.Psm;

namespace MsLib.Data.Evidence
{
	/// <summary>
	/// Evidence identified from all-ion fragmentation spectra.
	/// </summary>
	public interface IAifEvidence
	{
		MsmsHitAif AifHit { get; }
	}
}
