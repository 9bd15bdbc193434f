/*
 * Holds a list of file paths, with an optional Filter string, as a string-array parameter whose
 * text form joins the paths with ';'.
 */
using System;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A list of file paths; as text they are separated by ';'.
	/// </summary>
	[Serializable]
	public class MultiFileParam : Parameter<string[]> {
		public MultiFileParam(string name) : this(name, new string[0]) { }

		public MultiFileParam(string name, string[] value) : base(name) {
			Value = value;
			// The default is a copy, so writing into an element of Value leaves Default unchanged.
			Default = (string[]) value.Clone();
		}

		public string Filter { get; set; }

		public override string StringValue {
			get => string.Join(";", Value);
			// Empty segments are dropped and each path trimmed, so " a.txt;;b.txt " gives two
			// paths; a segment of spaces only survives as "".
			set => Value = value.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
		}

		public override void Clear() {
			Value = new string[0];
		}

		public override void ResetValue() {
			Value = (string[]) Default.Clone();
		}
	}
}
