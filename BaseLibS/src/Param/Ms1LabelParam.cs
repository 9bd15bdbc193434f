using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// The labels of each channel of an MS1-labelled experiment: for each channel, the indices of
	/// its labels in <see cref="Values"/>. As text, channels are separated by ';' and the labels of
	/// one channel by ','.
	/// </summary>
	[Serializable]
	public class Ms1LabelParam : JaggedArrayParam<int> {
		public Ms1LabelParam(string name, int[][] value) : base(name, value) { }

		public IList<string> Values { get; set; } = new string[0];

		/// <summary>
		/// The number of channels; setting it keeps the labels of the first channels and adds
		/// channels with no label (also to the default).
		/// </summary>
		public int Multiplicity {
			get => Value.Length;
			set {
				Value = Resize(Value, value);
				Default = Resize(Default, value);
			}
		}

		private static int[][] Resize(int[][] x, int n) {
			int[][] result = new int[n][];
			for (int i = 0; i < n; i++) {
				result[i] = x != null && i < x.Length ? x[i] : new int[0];
			}
			return result;
		}

		public string[] GetLabels(int channel) {
			return Value[channel].Select(i => Values[i]).ToArray();
		}

		public void SetLabels(string[][] labels) {
			Value = labels.Select(x => x.Select(l => ChoiceUtils.IndexOf(Values, l)).ToArray()).ToArray();
		}

		public override string StringValue {
			get => string.Join(";", Value.Select((x, i) => string.Join(",", GetLabels(i))));
			set {
				string[] channels = value.Split(';');
				SetLabels(channels.Select(c => c.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)).ToArray());
			}
		}

		/// <summary>
		/// Keeps the number of channels, with no label on any.
		/// </summary>
		public override void Clear() {
			Value = Value.Select(x => new int[0]).ToArray();
		}
	}
}
