using System;

namespace BaseLibS.Util {
	/// <summary>
	/// Runs a task for every cell (i, j) with j &lt; i &lt; n of a lower triangular matrix on up to
	/// nthreads threads. The rows are handed out as tasks, the long rows first.
	/// </summary>
	public class ThreadDistributorTriangularMatrix {
		private readonly ThreadDistributor distributor;

		public ThreadDistributorTriangularMatrix(int nthreads, int n, Action<int, int> task) {
			distributor = new ThreadDistributor(nthreads, Math.Max(0, n - 1), k => {
				int i = n - 1 - k;
				for (int j = 0; j < i; j++) {
					task(i, j);
				}
			});
		}

		/// <summary>
		/// Returns when all cells are done.
		/// </summary>
		public void Start() {
			distributor.Start();
		}
	}
}
