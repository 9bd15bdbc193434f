namespace MsLib.Sequence
{
	/// <summary>
	/// Known modification sites of a protein (from a site database): type and position of each.
	/// </summary>
	public class KnownModsTrackInfo
	{
		public string[] ModTypes { get; }
		public int[] ModPositions { get; }

		public KnownModsTrackInfo(string[] modTypes, int[] modPositions)
		{
			ModTypes = modTypes;
			ModPositions = modPositions;
		}
	}
}
