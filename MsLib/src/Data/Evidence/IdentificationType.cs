namespace MsLib.Data.Evidence
{
	/// <summary>
	/// How a peptide or protein was identified: not at all, by an MS/MS spectrum, or by
	/// matching between runs.
	/// </summary>
	public enum IdentificationType
	{
		NotIdentified,
		ByMsms,
		ByMatching,
		None = NotIdentified,
		MsMs = ByMsms,
		Matching = ByMatching
	}
}
