using System;
using System.Collections.Generic;

namespace BaseLibS.Param {
	/// <summary>
	/// The index of one item of <see cref="Values"/>. As text, the item itself.
	/// </summary>
	[Serializable]
	public class SingleChoiceParam : Parameter<int> {
		public SingleChoiceParam(string name) : this(name, 0) { }

		public SingleChoiceParam(string name, int value) : base(name) {
			Value = value;
			Default = value;
		}

		public IList<string> Values { get; set; } = new string[0];

		public string SelectedValue => Value >= 0 && Value < Values.Count ? Values[Value] : null;

		public override string StringValue {
			get => SelectedValue ?? "";
			set => Value = ChoiceUtils.IndexOf(Values, value);
		}
	}
}
