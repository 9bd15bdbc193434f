/*
 * Lists mass analyzer kinds; capitalized members alias the lowercase ones.
 */
namespace MsLib.Analyzer
{
	public enum MsmsMassAnalyzerEnum
	{
		unknown = 0,
		ftms = 1,
		itms = 2,
		tof = 3,
		sector = 4,
		sq = 5,
		qq = 6,
		astral = 7,
		Unknown = unknown,
		Ftms = ftms,
		Itms = itms,
		Tof = tof
	}
}
