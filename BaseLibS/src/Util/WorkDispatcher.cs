using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BaseLibS.Util {
	/// <summary>
	/// Runs the tasks 0..NTasks-1 of one processing step, at most NThreads at a time. Each task is
	/// described by its arguments (<see cref="GetArguments"/>); they are passed as text to
	/// <see cref="Calculation"/>, either on a thread of this process or, with
	/// <see cref="Util.CalculationType.ExternalProcess"/>, in a process of the task program
	/// (<see cref="Executable"/> beside the program) that is started with the arguments
	/// "Id arg0 arg1 ..." and is expected to call Calculation on the worker of that Id. Where the task
	/// program is not present, tasks run on threads.
	/// While a task runs, the info folder holds a file "Id_taskIndex.txt" with its message; a task that
	/// failed leaves "Id_taskIndex.error.txt" with the error.
	/// </summary>
	public abstract class WorkDispatcher {
		private readonly object locker = new object();
		private readonly List<Process> runningProcesses = new List<Process>();
		private volatile bool aborted;

		protected WorkDispatcher() : this(0, 0, "", CalculationType.Thread, false) { }

		protected WorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
			bool dotNetCore) : this(nThreads, nTasks, infoFolder, calculationType, dotNetCore, 1) { }

		protected WorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType,
			bool dotNetCore, int numInternalThreads) {
			NThreads = nThreads;
			NTasks = nTasks;
			InfoFolder = infoFolder;
			CalculationType = calculationType;
			DotNetCore = dotNetCore;
			NumInternalThreads = numInternalThreads;
		}

		public int NThreads { get; }
		/// <summary>Same as <see cref="NThreads"/> (the spelling the task classes use).</summary>
		protected int Nthreads => NThreads;
		public int NTasks { get; }
		public string InfoFolder { get; }
		public CalculationType CalculationType { get; }
		public bool DotNetCore { get; }
		public int NumInternalThreads { get; }

		/// <summary>
		/// Runs one task, from the text form of the values <see cref="GetArguments"/> gave for it.
		/// </summary>
		public abstract void Calculation(string[] args);

		protected abstract object[] GetArguments(int taskIndex);

		/// <summary>
		/// Identifies the step to the task program.
		/// </summary>
		protected abstract int Id { get; }

		/// <summary>
		/// Describes the step to the user.
		/// </summary>
		protected abstract string MessagePrefix { get; }

		protected abstract string Executable { get; }

		/// <summary>
		/// The task program used where dotNetCore was chosen.
		/// </summary>
		protected virtual string ExecutableCore => Executable;

		/// <summary>
		/// What a single task works on, shown after the message prefix.
		/// </summary>
		protected virtual string GetComment(int taskIndex) {
			return "";
		}

		/// <summary>
		/// Whether processing can be resumed from this step.
		/// </summary>
		public virtual bool IsFallbackPosition => true;

		public string Title => MessagePrefix;

		public int TaskId => Id;

		/// <summary>
		/// Runs all tasks and returns when they are done. Throws when a task failed (after the others ended).
		/// </summary>
		public void Start() {
			aborted = false;
			if (NTasks <= 0) {
				return;
			}
			string exe = GetExecutablePath();
			bool external = CalculationType == CalculationType.ExternalProcess && exe != null;
			int next = -1;
			List<Exception> errors = new List<Exception>();
			void Work() {
				while (!aborted) {
					int taskIndex = Interlocked.Increment(ref next);
					if (taskIndex >= NTasks) {
						return;
					}
					try {
						RunTask(taskIndex, external ? exe : null);
					} catch (Exception e) {
						lock (errors) {
							errors.Add(new Exception(MessagePrefix + " " + GetComment(taskIndex) + ": task " + taskIndex +
													" failed.", e));
						}
						WriteInfo(taskIndex, ".error.txt", e.ToString());
					}
				}
			}
			int nthreads = Math.Max(1, Math.Min(NThreads, NTasks));
			Thread[] threads = new Thread[nthreads];
			for (int i = 0; i < nthreads; i++) {
				threads[i] = new Thread(Work) {IsBackground = true};
				threads[i].Start();
			}
			foreach (Thread t in threads) {
				t.Join();
			}
			if (errors.Count == 1) {
				throw errors[0];
			}
			if (errors.Count > 1) {
				throw new AggregateException(MessagePrefix + ": " + errors.Count + " tasks failed.", errors);
			}
		}

		/// <summary>
		/// Stops starting new tasks and ends the running task processes.
		/// </summary>
		public void Abort() {
			aborted = true;
			lock (locker) {
				foreach (Process p in runningProcesses) {
					try {
						if (!p.HasExited) {
							p.Kill();
						}
					} catch (InvalidOperationException) {
						// the process ended in the meantime
					}
				}
			}
		}

		private void RunTask(int taskIndex, string exe) {
			string[] args = GetArguments(taskIndex).Select(Parser.ToString).ToArray();
			WriteInfo(taskIndex, ".txt", MessagePrefix + " " + GetComment(taskIndex));
			try {
				if (exe == null) {
					Calculation(args);
				} else {
					RunProcess(exe, args);
				}
			} finally {
				DeleteInfo(taskIndex, ".txt");
			}
		}

		private void RunProcess(string exe, string[] args) {
			ProcessStartInfo psi = new ProcessStartInfo(exe,
				Id + " " + string.Join(" ", args.Select(Quote))) {
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardError = true
			};
			using (Process p = new Process {StartInfo = psi}) {
				lock (locker) {
					p.Start();
					runningProcesses.Add(p);
				}
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				lock (locker) {
					runningProcesses.Remove(p);
				}
				if (p.ExitCode != 0 && !aborted) {
					throw new Exception("Task process exited with code " + p.ExitCode + ". " + err);
				}
			}
		}

		private static string Quote(string s) {
			if (s.Length > 0 && s.IndexOfAny(new[] {' ', '\t', '"'}) < 0) {
				return s;
			}
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in s) {
				if (c == '\\') {
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? 2 * backslashes + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', 2 * backslashes);
			return sb.Append('"').ToString();
		}

		private string GetExecutablePath() {
			string name = DotNetCore ? ExecutableCore : Executable;
			if (string.IsNullOrEmpty(name)) {
				return null;
			}
			string path = Path.Combine(FileUtils.executablePath, name);
			return File.Exists(path) ? path : null;
		}

		private void WriteInfo(int taskIndex, string suffix, string text) {
			if (string.IsNullOrEmpty(InfoFolder) || !Directory.Exists(InfoFolder)) {
				return;
			}
			try {
				File.WriteAllText(Path.Combine(InfoFolder, Id + "_" + taskIndex + suffix), text);
			} catch (IOException) {
				// progress information is not essential
			}
		}

		private void DeleteInfo(int taskIndex, string suffix) {
			if (string.IsNullOrEmpty(InfoFolder)) {
				return;
			}
			try {
				FileUtils.DeleteFile(Path.Combine(InfoFolder, Id + "_" + taskIndex + suffix));
			} catch (IOException) {
				// progress information is not essential
			}
		}
	}
}
