namespace Utils.Parser.Ngs.Positions
{

	/// <summary>
	/// Note, default value is 'None'
	/// </summary>
	public enum VariantStatus
	{
		None,
		Germline,
		Somatic,
		LOH,
		PostTranscriptionalModification,
		/// <summary>
		/// Unknown is an explicit value, distinct from None, which is the 0 default for unset
		/// status.
		/// </summary>
		Unknown
	}
}
