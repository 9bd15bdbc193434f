using System.IO;


namespace Utils.Parser.Ngs.Positions.VCF
{
	/// <summary>
	/// IGenotypeInfo is the base for all genotype data classes.  It provides 
	/// the Type and Data properties.
	/// The Type is determined and the Data remainder is stored.  
	/// This is necessary because the VCF spec dictates that the order of the GT field
	/// values determine the order of the remaining field values.  It is possible for 
	/// a file to indicate GT:AD:DP, but actual values to be represented by DP:GT:AD, or
	/// similar.  Because of this, the Data property is available for all subclasses 
	/// to utilize after determining the order in which the values are presented.
	/// *See http://www.1000genomes.org/wiki/Analysis/Variant\%20Call\%20Format/vcf-variant-call-format-version-41
	/// Level: a
	/// </summary>
	public interface IGenotypeInfo
	{
		string Type { get; }
		string Data { get; }

		/// <summary>
		/// Two outputs: binary through the BinaryWriter, and the text form returned as a string.
		/// </summary>
		void Write(BinaryWriter bw);
		string Write();
	}
}
