namespace MsLib.Search
{
	/// <summary>
	/// Andromeda score over all peak depths that the match counts are given for.
	/// </summary>
	public class CachedAndromedaScoreDynamic : CachedAndromedaScore
	{
		public CachedAndromedaScoreDynamic(double topxWindow, int maxN) : base(int.MaxValue, topxWindow, maxN, false)
		{
		}
	}
}
