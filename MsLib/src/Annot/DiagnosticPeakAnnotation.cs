namespace MsLib.Annot
{
	/// <summary>
	/// A diagnostic (marker) ion of a modification; it covers no residues.
	/// </summary>
	public class DiagnosticPeakAnnotation : PeakAnnotation
	{
		public string Name { get; }
		/// <summary>
		/// The modification (index into the modification table) and residue the ion is diagnostic
		/// for.
		/// </summary>
		public ushort ModInd { get; }
		public char Aa { get; }

		public DiagnosticPeakAnnotation(string name) : this(name, ushort.MaxValue, '-')
		{
		}

		public DiagnosticPeakAnnotation(string name, ushort modInd, char aa)
			: base(name, 0, 1, false)
		{
			Name = name;
			ModInd = modInd;
			Aa = aa;
		}

		public override void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(Name ?? "");
			writer.Write(ModInd);
			writer.Write(Aa);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
