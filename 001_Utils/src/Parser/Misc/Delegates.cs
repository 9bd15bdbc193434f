namespace Utils.Parser.Misc
{
	/// <summary>
	/// Unlike the other handlers here, this one returns a bool to its caller for each header and
	/// sequence.
	/// </summary>
	public delegate bool HandleFastaEntry(string header, string sequence);

}
