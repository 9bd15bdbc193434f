namespace Utils.Parser.Ngs.Sam
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum SamFlagEnum
	{
		/// <summary>
		/// Each member is a single bit, so a SAM flag combines several with bitwise or. Example:
		/// 0x1 | 0x2 | 0x40 = 67. Test one bit with (flag &amp; (int)Duplicate) != 0.
		/// </summary>
		PairedRead = 0x1, //000000000001   paired read
		MappedInProperPair = 0x2, //000000000010   mapped in proper pair
		UnmappedQuery = 0x4, //000000000100   unmapped query
		UnmappedMate = 0x8, //000000001000   unmapped mate
		QueryOnReverseStrand = 0x10, //000000010000   query on reverse strand
		MateOnReverseStrand = 0x20, //000000100000   mate on reverse strand
		FirstReadInPair = 0x40, //000001000000   first read in pair 
		SecondReadInPair = 0x80, //000010000000   second read in pair
		NonPrimeAlignment = 0x100, //000100000000   non-primary alignment
		QualityCheckFailure = 0x200, //001000000000   quality check failure
		Duplicate = 0x400, //010000000000   duplicate
		SupAlignment = 0x800 //100000000000   supplementary alignment
	}
}
