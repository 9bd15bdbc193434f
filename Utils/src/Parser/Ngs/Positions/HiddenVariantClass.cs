/*
 * Four categories; None is 0, so unassigned values read as None.
 */
namespace Utils.Parser.Ngs.Positions
{
	public enum HiddenVariantClass
	{
		None,
		IntronSplice,
		IntronRest,
		Synonymous
	}
}
