using System.IO;


namespace Utils.Parser.GenomeRange.FeatureFormat
{
	/// <summary>
	/// Level: a
	/// </summary>
	public interface ISavable
	{
		/// <summary>
		/// Implementers write themselves to a BinaryWriter; the interface fixes no layout.
		/// </summary>
		void Write(BinaryWriter writer);
	}
}
