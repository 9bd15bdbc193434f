namespace BaseLibS.Util {
	/// <summary>
	/// A <see cref="WorkDispatcher"/> whose tasks run in processes of a 64-bit task program
	/// (where it is present) or on threads.
	/// </summary>
	public abstract class GenericWorkDispatcher : WorkDispatcher {
		protected readonly int nThreads;
		protected readonly bool externalCalculations;

		protected GenericWorkDispatcher() { }

		protected GenericWorkDispatcher(int nThreads, int nTasks, string infoFolder, bool externalCalculations) : base(
			nThreads, nTasks, infoFolder, externalCalculations ? CalculationType.ExternalProcess : CalculationType.Thread,
			false) {
			this.nThreads = nThreads;
			this.externalCalculations = externalCalculations;
		}

		protected abstract string Executable64Bit { get; }

		protected sealed override string Executable => Executable64Bit;
	}
}
