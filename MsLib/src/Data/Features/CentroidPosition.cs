namespace MsLib.Data.Features
{
	/// <summary>
	/// How the m/z of a centroid is taken from its profile peak: by a Gaussian fit to the top
	/// points, as the intensity-weighted mean, or at the left or right flank of the maximum.
	/// The default is the Gaussian fit.
	/// </summary>
	public enum CentroidPosition
	{
		Gaussian,
		WeightedMean,
		Left,
		Right
	}
}
