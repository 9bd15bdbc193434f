/*
 * Declares what other code reads from a peptide-spectrum match: raw file, charge, scores, and
 * per-position modification localization values.
 */
using BaseLibS.Mol;

namespace MsLib.Data.Psm
{
	/// <summary>
	/// A peptide-spectrum match.
	/// </summary>
	public interface IMsmsHit
	{
		int Id { get; set; }
		int RawFileIndex { get; }
		int Charge { get; }
		double Pep { get; }
		float Score { get; }
		float DeltaScore { get; }
		/// <summary>
		/// Of the members here, only Id and TrueModifications can be set.
		/// </summary>
		PeptideModificationState TrueModifications { get; set; }
		double GetPositionalProbability(ushort mod, int pos);
		double GetScoreDiff(ushort mod, int pos);
	}
}
