namespace MsLib.Annot
{
	/// <summary>
	/// A fragment that lost a neutral molecule (water, ammonia or a modification's loss).
	/// </summary>
	public class LossPeakAnnotation : PeakAnnotation
	{
		public PeakAnnotation Parent { get; }
		public string LossName { get; }

		public LossPeakAnnotation(PeakAnnotation parent, string lossName)
			: base(parent.Series, parent.Index, parent.Charge, parent.IsNTerminal)
		{
			Parent = parent;
			LossName = lossName;
		}

		public override void Write(System.IO.BinaryWriter writer)
		{
			Parent.Write(writer);
			writer.Write(LossName ?? "");
		}

		/// <summary>
		/// E.g. "y7-H2O".
		/// </summary>
		public override string ToString()
		{
			return Parent + "-" + LossName;
		}
	}
}
