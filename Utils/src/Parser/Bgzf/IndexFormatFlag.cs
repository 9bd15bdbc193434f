namespace Utils.Parser.Bgzf
{
	/// <summary>
	/// Level: b
	/// </summary>
	public enum IndexFormatFlag
	{
		/// <summary>
		/// Bai is 0 and therefore the default index format.
		/// </summary>
		Bai,
		Tabix
	}
}
