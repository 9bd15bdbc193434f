using BaseLibS.Parse.Uniprot;

namespace MsLib.Sequence
{
	/// <summary>
	/// The UniProt features of one type annotated on a protein.
	/// </summary>
	public class UniprotFeatureTrackInfo
	{
		public UniprotFeature[] Features { get; }

		public UniprotFeatureTrackInfo(UniprotFeature[] features)
		{
			Features = features;
		}
	}
}
