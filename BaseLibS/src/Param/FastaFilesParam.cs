using System;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A list of FASTA files, each with its settings: one string array per file whose first entry
	/// is the path. As text, files are separated by ';' and the entries of one file by '\t'.
	/// </summary>
	[Serializable]
	public class FastaFilesParam : JaggedArrayParam<string> {
		public FastaFilesParam(string name) : this(name, new string[0][]) { }

		public FastaFilesParam(string name, string[][] value) : base(name, value) { }

		public override string StringValue {
			get => string.Join(";", Value.Select(x => string.Join("\t", x)));
			set => Value = value.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('\t'))
				.ToArray();
		}

		/// <summary>
		/// Whether the files' settings offer a parse rule for sequence variation data.
		/// </summary>
		public bool HasVariationData { get; set; }

		/// <summary>
		/// Whether the files' settings offer a parse rule for modifications.
		/// </summary>
		public bool HasModifications { get; set; }

		public string[] FilePaths => Value.Select(x => x.Length > 0 ? x[0] : "").ToArray();

		public override void Clear() {
			Value = new string[0][];
		}
	}
}
