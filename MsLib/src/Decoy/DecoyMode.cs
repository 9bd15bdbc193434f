namespace MsLib.Decoy
{
	/// <summary>
	/// How decoy peptides are made from target peptides. Reverse is the name used in parameter
	/// files for Revert.
	/// </summary>
	public enum DecoyMode
	{
		None,
		Revert,
		Randomize,
		Reward,
		Reverse = Revert
	}
}
