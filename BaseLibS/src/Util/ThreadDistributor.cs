using System;
using System.Collections.Generic;
using System.Threading;

namespace BaseLibS.Util {
	/// <summary>
	/// Runs the tasks 0..ntasks-1 on up to nthreads threads; each thread takes the next task that is
	/// not yet taken. <see cref="Start"/> returns when all tasks are done.
	/// </summary>
	public class ThreadDistributor {
		private readonly int nthreads;
		private readonly int ntasks;
		private readonly Action<int, int> task;
		private volatile bool aborted;

		public ThreadDistributor(int nthreads, int ntasks, Action<int> task) : this(nthreads, ntasks,
			(itask, ithread) => task(itask)) { }

		/// <param name="task">Called with the task index and the index of the thread it runs on
		/// (0..nthreads-1, so that threads can have their own buffers).</param>
		public ThreadDistributor(int nthreads, int ntasks, Action<int, int> task) {
			this.nthreads = Math.Max(1, Math.Min(nthreads, ntasks));
			this.ntasks = ntasks;
			this.task = task;
		}

		/// <summary>
		/// Pause in milliseconds between the starts of the threads (0: none), so that they do not all
		/// read their first data at the same moment.
		/// </summary>
		public int DelayMs { get; set; }

		/// <summary>
		/// Runs all tasks. An exception thrown by a task stops the distribution of further tasks and
		/// is thrown here once the running tasks have ended.
		/// </summary>
		public void Start() {
			if (ntasks <= 0) {
				return;
			}
			aborted = false;
			int next = -1;
			List<Exception> errors = new List<Exception>();
			Thread[] threads = new Thread[nthreads];
			for (int t = 0; t < nthreads; t++) {
				int ithread = t;
				threads[t] = new Thread(() => {
					while (!aborted) {
						int itask = Interlocked.Increment(ref next);
						if (itask >= ntasks) {
							return;
						}
						try {
							task(itask, ithread);
						} catch (Exception e) {
							lock (errors) {
								errors.Add(e);
							}
							aborted = true;
						}
					}
				}) {IsBackground = true};
				threads[t].Start();
				if (DelayMs > 0 && t < nthreads - 1) {
					Thread.Sleep(DelayMs);
				}
			}
			foreach (Thread thread in threads) {
				thread.Join();
			}
			if (errors.Count == 1) {
				throw new Exception(errors[0].Message, errors[0]);
			}
			if (errors.Count > 1) {
				throw new AggregateException(errors);
			}
		}

		/// <summary>
		/// Stops handing out tasks; the running ones finish.
		/// </summary>
		public void Abort() {
			aborted = true;
		}
	}
}
