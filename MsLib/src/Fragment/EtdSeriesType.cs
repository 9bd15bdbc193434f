namespace MsLib.Fragment
{
	/// <summary>
	/// Which ion series an ETD spectrum is matched with: c, z-dot and z-prime ("Restricted"),
	/// also c-minus and c-plus ("Complete"), optionally with y ions and b ions.
	/// </summary>
	public enum EtdSeriesType
	{
		Unknown,
		Restricted,
		RestrictedPlusY,
		Complete,
		CompletePlusY,
		CompletePlusYb
	}
}
