namespace Utils.Num
{
	/// <summary>
	/// Method for robust covariance calculation.
	/// </summary>
	public enum CovRobMethod
	{
		/// <summary>
		/// Mve is 0, so a method that was never set defaults to Mve, not Classical.
		/// </summary>
		Mve,
		Mcd,
		Classical
	}
}
