/*
 * Bundles parameters under a heading with a collapsed flag, exposing them by index and as a
 * mutable list that callers may rewrite in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A headed section of a parameter page.
	/// </summary>
	[Serializable]
	public class ParameterGroup : ICloneable {
		private readonly List<Parameter> parameters;

		public ParameterGroup(IEnumerable<Parameter> parameters, string name, bool collapsed) {
			// Copies the sequence, so later changes to the caller's collection do not reach the
			// group.
			this.parameters = new List<Parameter>(parameters);
			Name = name;
			Collapsed = collapsed;
		}

		public string Name { get; }
		public bool Collapsed { get; set; }
		public int Count => parameters.Count;
		public Parameter this[int i] => parameters[i];
		public IList<Parameter> ParameterList => parameters;

		public object Clone() {
			// Each parameter is cloned through its own Clone, so the copy's values can change
			// without touching this group.
			return new ParameterGroup(parameters.Select(p => (Parameter) p.Clone()), Name, Collapsed);
		}
	}
}
