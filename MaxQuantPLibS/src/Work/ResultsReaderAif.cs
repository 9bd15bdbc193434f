/*
 * Two dispatchers for AIF search results, both sized by epar's thread and file counts: one reads
 * the results and one finishes them. Each passes the parameter file, the combined folder and the
 * task index, and Calculation reads them back in that order, parsing the index as an int.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work{
	internal class ResultsReaderAif : MaxQuantWorkDispatcher{
		private readonly ExecutionParams epar;

		internal ResultsReaderAif(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder){
			this.epar = epar;
		}

		/// <summary>
		/// Leaves epar unset, so only Calculation may be used on instances built this way.
		/// </summary>
		internal ResultsReaderAif(){}

		public override void Calculation(string[] args){
			ReadAndromedaResults.ReadSearchEngineResultsAifTask(args[0], args[1], int.Parse(args[2]));
		}

		protected override object[] GetArguments(int taskIndex){
			return new object[]{epar.ParameterFile, epar.CombinedFolder, taskIndex};
		}

		protected override int Id{
			get { return 37; }
		}

		protected override string MessagePrefix{
			get { return "Reading search engine results (AIF)"; }
		}

		/// <summary>
		/// The task index also indexes epar.Filenames, so each task is labelled with the file at
		/// that position.
		/// </summary>
		protected override string GetComment(int taskIndex){
			return epar.Filenames[taskIndex];
		}
	}

	internal class ResultsReaderAifFinish : MaxQuantWorkDispatcher{
		private readonly ExecutionParams epar;

		internal ResultsReaderAifFinish(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder){
			this.epar = epar;
		}

		/// <summary>
		/// Like the reader's parameterless constructor, this leaves epar unset for use through
		/// Calculation alone.
		/// </summary>
		internal ResultsReaderAifFinish(){}

		public override bool IsFallbackPosition{
			get { return false; }
		}

		public override void Calculation(string[] args){
			ReadAndromedaResults.FinishSearchEngineResultsAif(args[0], args[1], int.Parse(args[2]));
		}

		protected override object[] GetArguments(int taskIndex){
			return new object[]{epar.ParameterFile, epar.CombinedFolder, taskIndex};
		}

		protected override int Id{
			get { return 56; }
		}

		protected override string MessagePrefix{
			get { return "Finish search engine results (AIF)"; }
		}
	}
}
