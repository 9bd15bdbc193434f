/*
 * Range record contract: chromosome, uint start and end, written as binary, text, or a string
 * list.
 */
using System.Collections.Generic;
using System.IO;


namespace Utils.Parser.GenomeRange
{
	/// <summary>
	/// Level: a
	/// </summary>
	public interface IGenomeRangeRecord
	{
		string Chr { get; set; }
		uint Start { get; set; }
		uint End { get; set; }

		void Write(BinaryWriter stream);
		void Write(StreamWriter stream);
		List<string> Write();
	}
}
