using System;
using BaseLibS.Num.Vector;

namespace BaseLibS.Api {
	/// <summary>
	/// A trained regression: predicts the target value of a feature vector.
	/// </summary>
	[Serializable]
	public abstract class RegressionModel {
		public abstract double Predict(BaseVector x);

		public double[] Predict(BaseVector[] x) {
			double[] result = new double[x.Length];
			for (int i = 0; i < x.Length; i++) {
				result[i] = Predict(x[i]);
			}
			return result;
		}
	}
}
