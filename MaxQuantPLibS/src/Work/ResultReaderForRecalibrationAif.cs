/*
 * Runs reading of AIF results for recalibration with both base counts set to 1. GetArguments
 * passes the combined folder, then the parameter file, which is the order in which Calculation
 * hands them to ReadAndromedaResults.ReadResultsAif.
 */
using MaxQuantLibS.Base;
using MaxQuantPLibS.Search;

namespace MaxQuantPLibS.Work{
	internal class ResultReaderForRecalibrationAif : MaxQuantWorkDispatcher{
		private readonly ExecutionParams epar;

		internal ResultReaderForRecalibrationAif(ExecutionParams epar) : base(1, 1, epar.InfoFolder){
			this.epar = epar;
		}

		internal ResultReaderForRecalibrationAif(){}

		public override void Calculation(string[] args){
			ReadAndromedaResults.ReadResultsAif(args[0], args[1]);
		}

		protected override object[] GetArguments(int taskIndex){
			return new object[]{epar.CombinedFolder, epar.ParameterFile};
		}

		protected override int Id{
			get { return 17; }
		}

		protected override string MessagePrefix{
			get { return "Read search results for recalibration (AIF)"; }
		}
	}
}
