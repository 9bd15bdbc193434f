using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// The indices of the selected items of <see cref="Values"/>. As text, the selected items
	/// separated by ';'.
	/// </summary>
	[Serializable]
	public class MultiChoiceParam : Parameter<int[]> {
		public MultiChoiceParam(string name) : this(name, new int[0]) { }

		public MultiChoiceParam(string name, int[] value) : base(name) {
			Value = value;
			Default = (int[]) value.Clone();
		}

		public IList<string> Values { get; set; } = new string[0];

		/// <summary>
		/// Named presets of items that a user interface offers for selection in one step.
		/// </summary>
		public List<string> DefaultSelectorNames { get; } = new List<string>();
		public List<string[]> DefaultSelectors { get; } = new List<string[]>();

		public void AddDefaultSelector(string name, string[] values) {
			DefaultSelectorNames.Add(name);
			DefaultSelectors.Add(values);
		}

		/// <summary>
		/// Selects the items of the named preset (those of its items that are among <see cref="Values"/>).
		/// </summary>
		public void SelectDefault(string name) {
			string[] values = DefaultSelectors[DefaultSelectorNames.IndexOf(name)];
			Value = values.Select(v => Values.IndexOf(v)).Where(i => i >= 0).ToArray();
		}

		public string[] SelectedValues => Value.Where(i => i >= 0 && i < Values.Count).Select(i => Values[i]).ToArray();

		public override string StringValue {
			get => string.Join(";", SelectedValues);
			set => Value = ChoiceUtils.IndicesOf(Values, value, ';');
		}

		public override void Clear() {
			Value = new int[0];
		}

		public override void ResetValue() {
			Value = (int[]) Default.Clone();
		}
	}
}
