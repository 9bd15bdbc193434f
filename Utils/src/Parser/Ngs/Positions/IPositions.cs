using System.Collections.Generic;


namespace Utils.Parser.Ngs.Positions
{
	/// <summary>
	/// Drop-in replacement for SortedList<int, List<char>> since char is not part of the .NET framework
	/// </summary>
	public interface IPositions : IDictionary<int, IPosition>
	{
		/// <summary>
		/// Each overload adds a single value under the key, while IDictionary.Add takes a whole
		/// IPosition.
		/// </summary>
		void Add(int key, char value);
		void Add(int key, string value);
		void Add(int key, ushort value);
	}
}
