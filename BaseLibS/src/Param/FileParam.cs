using System;

namespace BaseLibS.Param {
	/// <summary>
	/// The path of one file. <see cref="Filter"/> is the file dialog filter ("Text (*.txt)|*.txt").
	/// </summary>
	[Serializable]
	public class FileParam : Parameter<string> {
		public FileParam(string name) : this(name, "") { }

		public FileParam(string name, string value) : base(name) {
			Value = value;
			Default = value;
		}

		public string Filter { get; set; }
		public bool Save { get; set; }

		public override string StringValue {
			get => Value;
			set => Value = value;
		}

		public override void Clear() {
			Value = "";
		}
	}
}
