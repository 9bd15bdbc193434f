namespace MsLib.Data.Protein
{
	/// <summary>
	/// Which peptides of a protein group are used for its quantification: all, unique and razor,
	/// or unique only. The other names are the spellings used by the parameter code.
	/// </summary>
	public enum QuantMode
	{
		All,
		Razor,
		Unique,
		all = All,
		razor = Razor,
		unique = Unique,
		AllPeptides = All,
		DistinctPeptides = Razor,
		UniquePeptides = Unique
	}
}
