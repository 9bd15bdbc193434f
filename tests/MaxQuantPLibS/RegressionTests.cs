/*
 * Trains two regression plug-ins through the shared Parameters interface and checks their
 * predictions: a kernel support vector regression on y = x² and a nearest-neighbour regression on
 * four 2-D points.
 */
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using NumPluginBase.Regression;
using NumPluginSvm;
using Xunit;

namespace Tests.MaxQuantPLibS
{
	public class RegressionTests
	{
		[Fact]
		public void RbfSupportVectorRegressionFollowsANonlinearCurve()
		{
			BaseVector[] x = new BaseVector[41];
			double[] y = new double[x.Length];
			for (int i = 0; i < x.Length; i++)
			{
				double v = -2 + 0.1 * i;
				x[i] = new DoubleArrayVector(new[] {v});
				y[i] = v * v;
			}
			RegressionMethod method = new SvmRegression();
			Parameters p = method.Parameters;
			p.GetParam<double>("C").Value = 100;
			p.GetParam<double>("Epsilon").Value = 0.01;
			ParameterWithSubParams<int> kernel = p.GetParamWithSubParams<int>("Kernel");
			kernel.Value = 2;
			kernel.GetSubParameters().GetParam<double>("Gamma").Value = 1;
			RegressionModel model = method.Train(x, y, p, 1);
			// 1.25 lies between training points spaced 0.1 apart, so this checks interpolation:
			// 1.25² = 1.5625, within 0.1.
			Assert.InRange(model.Predict(new DoubleArrayVector(new[] {1.25})), 1.5625 - 0.1, 1.5625 + 0.1);
			Assert.InRange(model.Predict(new DoubleArrayVector(new[] {0.0})), -0.1, 0.1);
		}

		[Fact]
		public void NearestNeighbourRegressionAveragesTheClosestTargets()
		{
			BaseVector[] x = {
				new DoubleArrayVector(new[] {0.0, 0.0}), new DoubleArrayVector(new[] {1.0, 0.0}),
				new DoubleArrayVector(new[] {0.0, 5.0}), new DoubleArrayVector(new[] {4.0, 4.0})
			};
			double[] y = {1, 3, 10, 20};
			RegressionMethod knn = new KnnRegression();
			Parameters p = knn.Parameters;
			p.GetParam<int>("Number of neighbours").Value = 1;
			// The nearest point to (0.9, 0.2) is (1, 0), at squared distance 0.05, whose target is
			// 3.
			Assert.Equal(3, knn.Train(x, y, p, 1).Predict(new DoubleArrayVector(new[] {0.9, 0.2})));
			p.GetParam<int>("Number of neighbours").Value = 2;
			// The two nearest to (0.4, 0.1) are (0, 0) at 0.17 and (1, 0) at 0.37, squared; the
			// mean of 1 and 3 is 2.
			Assert.Equal(2, knn.Train(x, y, p, 1).Predict(new DoubleArrayVector(new[] {0.4, 0.1})));
		}
	}
}
