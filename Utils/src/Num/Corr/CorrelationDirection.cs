namespace Utils.Num.Corr
{
	/// <summary>
	/// Level: c
	/// Used in CorrelationResult
	/// </summary>
	public enum CorrelationDirection
	{
		/// <summary>
		/// Positive is 0, so a default direction means Positive rather than Both.
		/// </summary>
		Positive,
		Negative,
		Both
	}
}
