namespace BaseLibS.Util {
	/// <summary>
	/// How the tasks of a <see cref="WorkDispatcher"/> are run.
	/// </summary>
	public enum CalculationType {
		/// <summary>On threads of this process.</summary>
		Thread,
		/// <summary>Each task in a process of its own (the task program), where that program is present.</summary>
		ExternalProcess
	}
}
