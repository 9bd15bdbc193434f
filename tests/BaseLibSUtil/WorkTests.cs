/*
 * Runs ten squaring tasks on three threads through WorkDispatcher. Each task's arguments reach
 * Calculation as strings, are parsed back and squared, and the result is stored under the task
 * index in a concurrent dictionary. The checks then require every index to be present.
 */
using System.Collections.Concurrent;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Util;
using Xunit;

namespace Tests.BaseLibSUtil {
	public class WorkTests {
		private class SquareTasks : WorkDispatcher {
			public readonly ConcurrentDictionary<int, double> results = new ConcurrentDictionary<int, double>();

			public SquareTasks(int nThreads, int nTasks) : base(nThreads, nTasks, null, CalculationType.Thread, false) { }

			/// <summary>
			/// args[0] is the task index and args[1] is index + 0.5, both as text.
			/// </summary>
			public override void Calculation(string[] args) {
				double x = Parser.Double(args[1]);
				results[int.Parse(args[0])] = x * x;
			}

			protected override object[] GetArguments(int taskIndex) => new object[] {taskIndex, taskIndex + 0.5};
			protected override int Id => 1;
			protected override string MessagePrefix => "Squaring";
			protected override string Executable => "";
		}

		[Fact]
		public void DispatcherRunsEveryTaskWithItsArgumentsAsText() {
			SquareTasks work = new SquareTasks(3, 10);
			// The checks read the results right after Start, so they rely on Start returning only
			// when all tasks are done.
			work.Start();
			Assert.Equal(Enumerable.Range(0, 10), work.results.Keys.OrderBy(k => k));
			// Task 4 gets 4.5, and 4.5² = 20.25.
			Assert.Equal(20.25, work.results[4]);
		}
	}
}
