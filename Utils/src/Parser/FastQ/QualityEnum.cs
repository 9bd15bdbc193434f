namespace Utils.Parser.FastQ
{
	/// <summary>
	/// Level: b
	/// </summary>
	public enum QualityEnum
	{
		/// <summary>
		/// Sanger is 0, so a quality encoding that was never set defaults to Sanger.
		/// </summary>
		Sanger,
		Solexa,
		Illumina13,
		Illumina15,
		Illumina18
	}
}
