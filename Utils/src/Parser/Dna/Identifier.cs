namespace Utils.Parser.Dna
{
	/// <summary>
	/// Level: a
	/// </summary>
	public enum Identifier
	{
		/// <summary>
		/// Simple is 0 and the default; the trailing comments show the header prefix pattern each
		/// member stands for.
		/// </summary>
		Simple, // >ID
		GenBank, // gb|accessionnumber|locus_name
		EmblDataLibrary, // em|accessionnumber|locus_name
		Ddbj, // dbj|accessionnumber|locus_name
		NbrfPir, // pir|accessionnumber|locus_name
		ProteinResearchFoundation, //prf|accessionnumber|name
		SwissProt, // sp|accessionnumber|entry_name
		BrookhavenProteinDataBank, // pdb|entry|chain
		Patents, // pat|country|number
		GenInfoBackboneId, // bbs|number_id
		GeneralDatabaseIdentifier, // gnl|databasename|identifier
		NcbiReferenceSequence, // ref|accessionnumber|locus_name
		LocalSequenceidentifier // lcl|identifier  (may be empty)
	}
}
