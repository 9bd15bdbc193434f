using System;

namespace BaseLibS.Util {
	/// <summary>
	/// Describes one value of a settings object as it is stored in a settings file: the element
	/// name in the file, the name of the field or property that holds it, its type and default.
	/// </summary>
	public abstract class InputParameter {
		protected InputParameter(string name, string variableName) {
			Name = name;
			VariableName = variableName;
		}

		public string Name { get; }
		public string VariableName { get; }
		public abstract Type Type { get; }
		public abstract object DefaultValue { get; }
		public bool IsArray => Type.IsArray;
		public bool IsFastaFileInfo => Type.IsArray && Type.GetElementType()?.Name == "FastaFileInfo";

		public override string ToString() {
			return Name + " (" + VariableName + ")";
		}
	}
}
