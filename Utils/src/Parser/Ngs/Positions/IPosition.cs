using System.IO;


namespace Utils.Parser.Ngs.Positions
{
	/// <summary>
	/// Drop-in replacement for a single entry in the SortedList<int, List<char>> since char is not part of the .NET framework
	/// </summary>
	public interface IPosition
	{
		int Size { get; }

		// parsing SAM
		void Add(char value);
		// parsing VCF
		void Add(string value);
		// parsing TAB
		void Add(ushort value);

		/// <summary>
		/// Fills all three arrays in one call, one per value kind: char from SAM, string from VCF,
		/// ushort from TAB.
		/// </summary>
		void Get(out Element<char>[] c, out Element<string>[] s, out Element<ushort>[] u);
		void Get(out Element<char>[] values);
		void Get(out Element<string>[] values);
		void Get(out Element<ushort>[] values);

		void Write(BinaryWriter w);
	}
}
