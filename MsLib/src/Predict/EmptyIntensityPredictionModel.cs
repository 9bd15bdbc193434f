using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;

namespace MsLib.Predict
{
	/// <summary>
	/// The model without predictions: all theoretical fragments are kept as they are.
	/// </summary>
	public class EmptyIntensityPredictionModel : IntensityPredictionModel
	{
		public override double[] Predict(string sequence, PeptideModificationState modifications, int charge,
			IList<PeakAnnotation> annotations)
		{
			return null;
		}
	}
}
