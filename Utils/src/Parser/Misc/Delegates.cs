using Utils.Parsing.Misc;

namespace Utils.Parser.Misc
{
	/// <summary>
	/// Unlike the other handlers here, this one returns a bool to its caller for each header and
	/// sequence.
	/// </summary>
	public delegate bool HandleFastaEntry(string header, string sequence);

	/// <summary>
	/// Level: a
	/// </summary>
	public delegate void HandleDsspEntry(DsspEntry entry);
	/// <summary>
	/// Level: a
	/// </summary>
	public delegate void HandleEmblEntry(EmblEntry entry);
	/// <summary>
	/// Level: a
	/// </summary>
	public delegate void HandlePfamEntry(PfamEntry entry);
}
