using System.Collections.Generic;
using System.IO;


namespace Utils.Parser.Ngs
{
	/// <summary>
	/// Head as a result of parsing NGS stream. Different instances
	/// contain different information.
	/// </summary>
	public interface IHead
	{
		/// <summary>
		/// Lookups run in both directions, by id and by name, each with the average constant-time
		/// cost of Dictionary.
		/// </summary>
		Dictionary<int, string> Id2RefName { get; }
		Dictionary<string, int> RefName2Id { get; }

		void Write(BinaryWriter bw);
	}
}
