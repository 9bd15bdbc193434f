/*
 * Holds a folder path as a string parameter whose text form is the value itself; clearing sets the
 * empty string instead of the default.
 */
using System;

namespace BaseLibS.Param {
	/// <summary>
	/// The path of one folder.
	/// </summary>
	[Serializable]
	public class FolderParam : Parameter<string> {
		public FolderParam(string name) : this(name, "") { }

		public FolderParam(string name, string value) : base(name) {
			Value = value;
			Default = value;
		}

		public override string StringValue {
			get => Value;
			set => Value = value;
		}

		public override void Clear() {
			Value = "";
		}
	}
}
