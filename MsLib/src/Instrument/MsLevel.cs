namespace MsLib.Instrument
{
	/// <summary>
	/// The level of a scan. The plugins name the levels in different styles, so the aliases map
	/// them onto the same three values.
	/// </summary>
	public enum MsLevel
	{
		ms1 = 1,
		ms2 = 2,
		ms3 = 3,
		Ms = ms1,
		MsMs = ms2,
		ms = ms1,
		msn = ms2
	}
}
