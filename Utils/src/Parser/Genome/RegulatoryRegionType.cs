namespace Utils.Parser.Genome
{
	/// <summary>
	/// Type of regulatory region, according to the sources listed in http://encodeproject.org/ENCODE/regulatoryPage.html
	/// Level: b
	/// </summary>
	public enum RegulatoryRegionType
	{
		/// <summary>
		/// Members number from 0 in this order; adding new kinds after RegulatoryRegion keeps
		/// existing values unchanged.
		/// </summary>
		TfBindingSite,
		Enhancer,
		CtcfBindingSite,
		OpenChromatinRegion,
		Promoter,
		PromoterFlankingRegion,
		H3K36TrimethylationSite,
		H3K27TrimethylationSite,
		HistoneMethylationSite,
		H3K9TrimethylationSite,
		H3K4TrimethylationSite,
		ChipSeqRegion,
		H3K4DimethylationSite,
		H3K4MonomethylationSite,
		H3K9AcetylationSite,
		RegulatoryRegion
	}
}
