namespace Utils.Parser.Ngs.Positions
{
	/// <summary>
	/// Note, default value is 'None'
	/// </summary>
	public enum ProteinVariantClass
	{
		None,
		/// <summary>
		/// Insertions and deletions have no in-frame split here, unlike VariantClass; only frame
		/// shifts are separated.
		/// </summary>
		DeNovoStart, 
		NonSynonymous, 
		NonSense, 
		Insertion, 
		Deletion,
		InsertionFrameShift,
		DeletionFrameShift,
		TranslationStopSite,
		TranslationStartSite,
		DeNovoStartInFrame,
		DeNovoStartOutFrame
	}
}
