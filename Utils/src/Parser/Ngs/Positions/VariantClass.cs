namespace Utils.Parser.Ngs.Positions
{
	/// <summary>
	/// Note, default value is 'None'
	/// Translation.Extrons, Utils.Parser.Ngs.Core.Positions.IPositons.Vcf() and Variants.TabVar.Read() must be changed accordingly
	/// Level: a
	/// </summary>
	public enum VariantClass
	{
		// 0 - no ppositions at all
		None,
		// extron related
		Intron,
		// ORF, not TSS, not TTS
		Synonymous,
		NonSynonymous,
		NonSense,
		InsertionInFrame,
		DeletionInFrame,
		InsertionFrameShift,
		DeletionFrameShift,
		// TSS, TTS
		TranslationStartSite,
		TranslationStopSite,
		DeNovoStartInFrame,
		DeNovoStartOutFrame,
		// non-extron related
		UTR3, 
		UTR5,
		Flank3,
		Flank5,
		Intergenic,
		// undetermined
		RNA,
		/// <summary>
		/// TargetedRegion is last; inserting members earlier shifts every later numeric value the
		/// summary's readers depend on.
		/// </summary>
		TargetedRegion
	}
}
