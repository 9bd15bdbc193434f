using System;

namespace BaseLibS.Param {
	/// <summary>
	/// A parameter whose value chooses one of several sets of further parameters.
	/// </summary>
	[Serializable]
	public abstract class ParameterWithSubParams<T> : Parameter<T> {
		protected ParameterWithSubParams(string name) : base(name) { }

		public float ParamNameWidth { get; set; } = 200;
		public float TotalWidth { get; set; } = 600;

		/// <summary>
		/// The sub-parameters that belong to the current value.
		/// </summary>
		public abstract Parameters GetSubParameters();

		public override bool IsModified => base.IsModified || (GetSubParameters()?.IsModified ?? false);
	}
}
