/*
 * Holds a list of strings as a string-array parameter shown one per line.
 */
using System;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A list of strings, one per line when shown as text.
	/// </summary>
	[Serializable]
	public class MultiStringParam : Parameter<string[]> {
		public MultiStringParam(string name) : this(name, new string[0]) { }

		public MultiStringParam(string name, string[] value) : base(name) {
			Value = value;
			// Copying the array keeps element edits on Value from reaching Default.
			Default = (string[]) value.Clone();
		}

		public override string StringValue {
			get => string.Join("\n", Value);
			// Splitting on both '\n' and '\r' handles Windows line ends; trimming then dropping
			// blanks turns "a", "  ", "b" lines into two entries.
			set => Value = value.Split(new[] {'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
				.Where(s => s.Length > 0).ToArray();
		}

		public override void Clear() {
			Value = new string[0];
		}

		public override void ResetValue() {
			Value = (string[]) Default.Clone();
		}
	}
}
