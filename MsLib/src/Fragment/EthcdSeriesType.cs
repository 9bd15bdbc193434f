namespace MsLib.Fragment
{
	/// <summary>
	/// Which ion series an EThcD spectrum is matched with: the ETD series or the CID series.
	/// </summary>
	public enum EthcdSeriesType
	{
		Unknown,
		Etd,
		Cid
	}
}
