/*
 * Dispatches the AIF identification filter with worker counts taken from epar. GetArguments passes
 * the parameter file and the task index, and Calculation parses the index back and calls
 * MaxQuantTasks.FilterIdentificationsAif.
 */
using System;
using MaxQuantLibS.Base;
using MaxQuantPLibS.Basic;

namespace MaxQuantPLibS.Work{
	internal class IdentificationFilterAif : MaxQuantWorkDispatcher{
		private readonly ExecutionParams epar;

		internal IdentificationFilterAif(ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles,
																	  epar.InfoFolder){
			this.epar = epar;
		}

		/// <summary>
		/// Leaves epar unset, so only Calculation, which reads nothing but its arguments, works on
		/// such an instance.
		/// </summary>
		internal IdentificationFilterAif(){}

		public override void Calculation(string[] args){
			MaxQuantTasks.FilterIdentificationsAif(args[0], Int32.Parse(args[1]));
		}

		protected override object[] GetArguments(int taskIndex){
			return new object[]{epar.ParameterFile, taskIndex};
		}

		protected override int Id{
			get { return 42; }
		}

		protected override string MessagePrefix{
			get { return "Filter identifications (AIF)"; }
		}

		public override bool IsFallbackPosition{
			get { return false; }
		}
	}
}
