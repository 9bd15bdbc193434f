namespace MsLib.Search
{
	/// <summary>
	/// The Andromeda score function with its values cached: the best over the peak depths t of
	/// -10·log10 of the binomial probability to match at least k[t] of n theoretical ions by
	/// chance when t peaks are kept per m/z window of width TopxWindow.
	/// </summary>
	public interface ICachedAndromedaScore
	{
		double TopxWindow { get; }
		double ScoreFunc(int n, int[] k, double mass);
	}
}
