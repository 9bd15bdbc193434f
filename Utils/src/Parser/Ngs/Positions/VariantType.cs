namespace Utils.Parser.Ngs.Positions
{
	/// <summary>
	/// Note, default value is 'None'
	/// </summary>
	public enum VariantType
	{
		None,
		Snp, // 1-1
		Dnp, // 2-2
		Tnp, // 3-3
		Onp, // m-m
		Ins, // h-0, h-Iq, h-Del
		Del, // k-0, k-Iq, kADel
		/// <summary>
		/// Consolidated is last and follows none of the length patterns noted on the other members.
		/// </summary>
		Consolidated
	}
}
