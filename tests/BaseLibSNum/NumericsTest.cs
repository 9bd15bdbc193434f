/*
 * Exercises numeric helpers: sort order and neighbour lookups in sorted arrays, isotope pattern
 * fitting, bounded nonlinear least squares, average-linkage hierarchical clustering, a linear
 * interpolator with node weights, and a posterior error probability built from target and decoy
 * scores. The tests share no state, and each one checks fixed values that can be worked out by
 * hand.
 */
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Matrix;
using Xunit;

namespace Tests.BaseLibSNum {
    public class NumericsTest {
        [Fact]
        public void OrderIsStableAndSearchesFindNeighbours() {
            double[] x = {3, 1, 2, 1};
            // Order gives the indices that sort x ascending, and the tied 1s at indices 1 and 3
            // keep their input order, then come 2 (value 2) and 0 (value 3).
            Assert.Equal(new[] {1, 3, 2, 0}, ArrayUtils.Order(x));
            double[] sorted = {1, 2, 4, 8};
            // FloorIndex gives the last index with a value ≤ 3 (index 1, value 2); CeilIndex gives
            // the first with a value ≥ 3 (index 2, value 4).
            Assert.Equal(1, ArrayUtils.FloorIndex(sorted, 3.0));
            Assert.Equal(2, ArrayUtils.CeilIndex(sorted, 3.0));
            // Both lookups return -1 when no element lies on the asked side.
            Assert.Equal(-1, ArrayUtils.FloorIndex(sorted, 0.5));
            Assert.Equal(-1, ArrayUtils.CeilIndex(sorted, 9.0));
            // 5 is 1 away from 4 and 3 away from 8, so index 2 is closest.
            Assert.Equal(2, ArrayUtils.ClosestIndex(sorted, 5.0));
        }

        [Fact]
        public void FitFindsIsotopePatternStart() {
            double[] theor = {0.5, 1, 0.6, 0.2, 0.05};
            // The measured pattern starts at the second theoretical isotope.
            Assert.Equal(1, NumUtils.Fit(theor, new[] {1.0, 0.62, 0.19}, out double corr));
            Assert.Equal(0.9204, corr, 3);
            // A spurious peak in front of the monoisotope gives a negative start.
            Assert.Equal(-1, NumUtils.Fit(new[] {1, 0.6, 0.2}, new[] {0.05, 1.0, 0.62, 0.19}, out _));
        }

        [Fact]
        public void FitNonlinFindsBreakpointWithinBounds() {
            double[] x = {0, 1, 2, 3, 4, 5};
            double[] y = {1, 3, 5, 7, 7, 7};
            double[] sig = {1, 1, 1, 1, 1, 1};
            // a line up to a breakpoint, flat beyond it; the true breakpoint is 3
            double Plateau(double x1, double[] aa) => x1 >= aa[2] ? aa[0] * aa[2] + aa[1] : aa[0] * x1 + aa[1];
            double[] a = {1, 0, 2.5};
            // Slope and intercept are unbounded; the breakpoint is kept within 0 to 4.
            NumUtils.FitNonlin(x, y, sig, a, new[] {double.MinValue, double.MinValue, 0.0},
                new[] {double.MaxValue, double.MaxValue, 4.0}, out double chisq, Plateau, 1e-12, 1);
            // The fit recovers slope 2, intercept 1 and breakpoint 3 with chi-square near zero.
            Assert.Equal(2, a[0], 3);
            Assert.Equal(1, a[1], 3);
            Assert.Equal(3, a[2], 3);
            Assert.True(chisq < 1e-6);
            double[] b = {1, 0, 2};
            // The upper bound 2.5 lies below the true breakpoint 3, so the fitted breakpoint ends
            // at the bound.
            NumUtils.FitNonlin(x, y, sig, b, new[] {double.MinValue, double.MinValue, 0.0},
                new[] {double.MaxValue, double.MaxValue, 2.5}, out _, Plateau, 1e-12, 1);
            Assert.Equal(2.5, b[2], 6);
        }

        [Fact]
        public void AverageLinkageMergesClosestFirst() {
            // Items 0 and 1 are 1 apart and items 2 and 3 are 2 apart; all cross distances are 5
            // or 6.
            double[,] d = {
                {0, 1, 5, 6},
                {1, 0, 5, 6},
                {5, 5, 0, 2},
                {6, 6, 2, 0}
            };
            HierarchicalClusterNode[] nodes = new HierarchicalClustering().TreeCluster(new DoubleMatrixIndexer(d),
                HierarchicalClusterLinkage.Average, false, false, 1, i => { });
            // Four items need three merges, closest pair first.
            Assert.Equal(3, nodes.Length);
            Assert.Equal(1.0, nodes[0].distance);
            Assert.Equal(2.0, nodes[1].distance);
            // the last merge joins the two earlier clusters at the mean distance 5.5
            Assert.Equal(5.5, nodes[2].distance);
            // Negative child indices refer to earlier merges: -1 is nodes[0] and -2 is nodes[1].
            Assert.Equal(new[] {-1, -2}, new[] {nodes[2].left, nodes[2].right});
        }

        [Fact]
        public void LinearInterpolatorExtrapolatesUntilEndsAreFlattened() {
            // Nodes given out of order are sorted; the weights (derivatives by the node values)
            // follow the order the nodes were given in.
            LinearInterpolator li = new LinearInterpolator(new double[] {10, 0, 5}, new double[] {2, 0, 1});
            // Sorted, the nodes are 0, 5 and 10 with values 0, 1 and 2; 7.5 is half way between 5
            // and 10, giving 1.5.
            Assert.Equal(1.5, li.Get(7.5, out double[] w), 10);
            // Weights follow the given order 10, 0, 5: half on node 10, none on 0 and half on 5.
            Assert.Equal(new[] {0.5, 0.0, 0.5}, w);
            // Past the last node the last segment's slope 0.2 continues: 2 + 5 × 0.2 = 3.
            Assert.Equal(3, li.Get(15), 10);
            li.FlattenEnds();
            // After FlattenEnds, points past the last node take its value 2.
            Assert.Equal(2, li.Get(15));
            // Points inside the node range are unchanged by flattening.
            Assert.Equal(0.5, li.Get(2.5), 10);
        }

        [Fact]
        public void PosteriorErrorProbabilityFallsWithScore() {
            // decoys score low, targets spread over low and high scores
            double[] score = {10, 12, 14, 40, 50, 60, 70, 80, 11, 13, 15};
            double[] len = {2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2};
            bool[] target = {true, true, true, true, true, true, true, true, false, false, false};
            // Every entry has length 2, so only the score axis separates targets from decoys.
            BayesianInversion2D bi = new BayesianInversion2D(score, len, target, 1);
            Assert.True(bi.IsValid());
            // Score 12 lies among the decoys, so the error probability is above one half; 75 lies
            // among targets only.
            Assert.True(bi.GetValue(12, 2) > 0.5);
            Assert.True(bi.GetValue(75, 2) < 0.05);
        }
    }
}
