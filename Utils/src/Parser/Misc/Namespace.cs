namespace Utils.Parser.Misc
{
	/// <summary>
	/// Level: b
	/// </summary>
	public enum Namespace
	{
		/// <summary>
		/// BiologicalProcess is 0, so a namespace that was never set reads as BiologicalProcess.
		/// </summary>
		BiologicalProcess,
		MolecularFunction,
		CellularComponent
	}
}
