namespace MsLib.Sequence
{
	/// <summary>
	/// Modification sites of a protein found in the data: type and protein position of each.
	/// </summary>
	public class MeasuredModsTrackInfo
	{
		public string[] ModTypes { get; }
		public int[] ModPositions { get; }

		public MeasuredModsTrackInfo(string[] modTypes, int[] modPositions)
		{
			ModTypes = modTypes;
			ModPositions = modPositions;
		}
	}
}
