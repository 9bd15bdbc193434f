/*
 * Enumerable character sequence indexed by long, with single and range getters and BinaryWriter
 * output.
 */
using System.Collections.Generic;
using System.IO;


namespace Utils.Parser.Dna
{
	/// <summary>
	/// Level: a
	/// </summary>
	public interface IBitArray : IEnumerable<char>
	{
		long Length { get; }
		char this[long index] { get; }
		IEnumerable<char> this[long index, long length] { get; }

		long Write(BinaryWriter bw);
	}
}
