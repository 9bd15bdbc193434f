namespace MsLib.Sequence
{
	/// <summary>
	/// Pfam domains of a protein: id, name, first and last residue of each.
	/// </summary>
	public class PfamDomainsTrackInfo
	{
		public string[] PfamIds { get; }
		public string[] PfamNames { get; }
		public int[] Starts { get; }
		public int[] Ends { get; }

		public PfamDomainsTrackInfo(string[] pfamIds, string[] pfamNames, int[] starts, int[] ends)
		{
			PfamIds = pfamIds;
			PfamNames = pfamNames;
			Starts = starts;
			Ends = ends;
		}
	}
}
