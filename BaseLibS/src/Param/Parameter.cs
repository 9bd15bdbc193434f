using System;

namespace BaseLibS.Param {
	/// <summary>
	/// One named setting of a parameter page. The value lives in <see cref="Parameter{T}"/>; a user
	/// interface may create a control for it and copy between the control and the value.
	/// </summary>
	[Serializable]
	public abstract class Parameter : ICloneable {
		protected Parameter(string name) {
			Name = name;
		}

		public string Name { get; set; }
		public string Help { get; set; } = "";
		public bool Visible { get; set; } = true;

		/// <summary>
		/// The height a control for this parameter takes on a page.
		/// </summary>
		public virtual float Height => 26;

		/// <summary>
		/// The value as text, as it is stored in files.
		/// </summary>
		public abstract string StringValue { get; set; }

		/// <summary>
		/// Whether the value differs from the default.
		/// </summary>
		public abstract bool IsModified { get; }

		/// <summary>
		/// Resets the value to the empty state of this kind of parameter.
		/// </summary>
		public abstract void Clear();

		/// <summary>
		/// Resets the value to the default.
		/// </summary>
		public abstract void ResetValue();

		/// <summary>
		/// Copies the value shown by the control (if one was created) into the value.
		/// </summary>
		public virtual void SetValueFromControl() { }

		/// <summary>
		/// Shows the value in the control (if one was created).
		/// </summary>
		public virtual void UpdateControlFromValue() { }

		/// <summary>
		/// Creates the control that edits this parameter; null where the parameter has no control of its own.
		/// </summary>
		public virtual object CreateControl() {
			return null;
		}

		public virtual object Clone() {
			return MemberwiseClone();
		}

		public override string ToString() {
			return Name + ": " + StringValue;
		}
	}
}
