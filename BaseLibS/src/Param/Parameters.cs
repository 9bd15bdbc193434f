using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// The parameters of a page, in groups. Parameters are found by name across all groups (not
	/// inside sub-parameters).
	/// </summary>
	[Serializable]
	public class Parameters : ICloneable {
		private readonly List<ParameterGroup> groups = new List<ParameterGroup>();

		public Parameters() { }

		public Parameters(params Parameter[] parameters) : this((IEnumerable<Parameter>) parameters) { }

		public Parameters(IEnumerable<Parameter> parameters) {
			AddParameterGroup(parameters, null, false);
		}

		/// <summary>
		/// The parameters as one group with the given heading.
		/// </summary>
		public Parameters(IEnumerable<Parameter> parameters, string name) {
			AddParameterGroup(parameters, name, false);
		}

		public void AddParameterGroup(IEnumerable<Parameter> parameters, string name, bool collapsed) {
			groups.Add(new ParameterGroup(parameters, name, collapsed));
		}

		public int GroupCount => groups.Count;
		public ParameterGroup GetGroup(int i) => groups[i];
		public IEnumerable<Parameter> GetAllParameters() => groups.SelectMany(g => g.ParameterList);
		public int Count => GetAllParameters().Count();
		public bool IsModified => GetAllParameters().Any(p => p.IsModified);

		public string[] GetAllGroupHeadings() => groups.Select(g => g.Name).ToArray();

		/// <summary>
		/// The group at the index as parameters of its own (sharing the parameter objects).
		/// </summary>
		public Parameters GetSubGroupAt(int i) {
			Parameters result = new Parameters();
			result.groups.Add(groups[i]);
			return result;
		}

		public Parameter GetParam(string name) {
			foreach (Parameter p in GetAllParameters()) {
				if (p.Name == name) {
					return p;
				}
			}
			throw new ArgumentException("No parameter named '" + name + "'.");
		}

		/// <summary>
		/// The parameter with the name, or null if there is none.
		/// </summary>
		public Parameter FindParameter(string name) {
			return GetAllParameters().FirstOrDefault(p => p.Name == name);
		}

		public Parameter<T> GetParam<T>(string name) {
			Parameter p = GetParam(name);
			if (p is Parameter<T> result) {
				return result;
			}
			throw new ArgumentException("Parameter '" + name + "' is a " + p.GetType().Name + ", not of value type " +
										typeof(T).Name + ".");
		}

		public ParameterWithSubParams<T> GetParamWithSubParams<T>(string name) {
			Parameter p = GetParam(name);
			if (p is ParameterWithSubParams<T> result) {
				return result;
			}
			throw new ArgumentException("Parameter '" + name + "' has no sub-parameters of value type " +
										typeof(T).Name + ".");
		}

		/// <summary>
		/// Replaces every parameter, in every group and in all sub-parameters, by map(parameter), in place.
		/// Sub-parameters are converted before the parameter that holds them.
		/// </summary>
		public void Convert(Func<Parameter, Parameter> map) {
			foreach (ParameterGroup g in groups) {
				for (int i = 0; i < g.Count; i++) {
					switch (g[i]) {
						case BoolWithSubParams b:
							b.SubParamsTrue?.Convert(map);
							b.SubParamsFalse?.Convert(map);
							break;
						case SingleChoiceWithSubParams c:
							foreach (Parameters sub in c.SubParams) {
								sub?.Convert(map);
							}
							break;
					}
					g.ParameterList[i] = map(g[i]);
				}
			}
		}

		public bool HasParam(string name) => GetAllParameters().Any(p => p.Name == name);

		public void UpdateControlsFromValue() {
			foreach (Parameter p in GetAllParameters()) {
				p.UpdateControlFromValue();
			}
		}

		public void SetValuesFromControl() {
			foreach (Parameter p in GetAllParameters()) {
				p.SetValueFromControl();
			}
		}

		public void ResetValues() {
			foreach (Parameter p in GetAllParameters()) {
				p.ResetValue();
			}
		}

		public void Clear() {
			foreach (Parameter p in GetAllParameters()) {
				p.Clear();
			}
		}

		public object Clone() {
			Parameters result = new Parameters();
			foreach (ParameterGroup g in groups) {
				result.groups.Add((ParameterGroup) g.Clone());
			}
			return result;
		}
	}
}
