/*
 * Exposes a parsed head, with its reference-name maps, together with its data stream.
 */
using System.IO;


namespace Utils.Parser.Ngs
{
	public interface INgsStream
	{
		IHead Head { get; }
		Stream Stream { get; }
	}
}
