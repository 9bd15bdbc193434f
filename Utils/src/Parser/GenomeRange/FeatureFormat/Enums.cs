namespace Utils.Parser.GenomeRange.FeatureFormat
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum FeatureEnum
	{
		Exon,
		Cds,
		Snp,
		InDel,
		Substitution,
		Mixed,
		Selenocysteine,
		InterCns,
		Inter,
		IntronCns,
		RegulatoryFeature,
		StartCodon,
		StopCodon,
		Gene,
		Transcript,
		Utr,
		Utr5,
		Utr3
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum StrandEnum
	{
		/// <summary>
		/// None is 0, so a record without a strand defaults to None.
		/// </summary>
		None,
		Neg,
		Pos
	}


	/// <summary>
	/// Level: a
	/// </summary>
	public enum FrameEnum
	{
		/// <summary>
		/// Explicit values let a frame be cast to its number, with 0 meaning no frame.
		/// </summary>
		None = 0,
		First = 1,
		Second = 2,
		Third = 3
	}
}
