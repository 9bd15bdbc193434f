namespace MsLib.Data.Protein
{
	/// <summary>
	/// How a protein ratio was estimated: from all ratios, leaving out ratios of isotope
	/// patterns, or by the linear or plateau fit of ratios against intensities.
	/// </summary>
	public enum RatioEstimation
	{
		Normal,
		LeaveOutIso,
		Linear,
		Plateau,
		LeaveIsoOut = LeaveOutIso
	}
}
