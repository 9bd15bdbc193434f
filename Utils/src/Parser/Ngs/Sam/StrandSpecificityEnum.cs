namespace Utils.Parser.Ngs.Sam
{
	/// <summary>
	/// Level: b
	/// </summary>
	public enum StrandSpecificityEnum
	{
		/// <summary>
		/// StrandedForward is 0 and therefore the default when no strand specificity is set.
		/// </summary>
		StrandedForward, // ISR
		StrandedReverse, // ISF
		NotStranded // IU
	}
}
