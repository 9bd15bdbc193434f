using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Predict
{
	/// <summary>
	/// Predicted relative intensities of the theoretical fragment peaks of a peptide.
	/// </summary>
	public abstract class IntensityPredictionModel
	{
		/// <summary>
		/// The predicted intensity for each annotation (0 where a fragment is predicted not to be
		/// seen), or null when the model has no prediction for this peptide and charge.
		/// </summary>
		public abstract double[] Predict(string sequence, PeptideModificationState modifications, int charge,
			IList<PeakAnnotation> annotations);
	}
}
