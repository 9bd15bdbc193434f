using System;
using System.Linq;

namespace BaseLibS.Param {
	/// <summary>
	/// A parameter whose value is an array of rows. The default is a copy of the initial rows, and
	/// resetting copies the default's rows, so that editing the value's rows leaves the default alone.
	/// </summary>
	[Serializable]
	public abstract class JaggedArrayParam<T> : Parameter<T[][]> {
		protected JaggedArrayParam(string name, T[][] value) : base(name) {
			Value = value;
			Default = CloneRows(value);
		}

		public override bool IsModified {
			get {
				if (Value.Length != Default.Length) {
					return true;
				}
				for (int i = 0; i < Value.Length; i++) {
					if (!Value[i].SequenceEqual(Default[i])) {
						return true;
					}
				}
				return false;
			}
		}

		public override void ResetValue() {
			Value = CloneRows(Default);
		}

		private static T[][] CloneRows(T[][] rows) {
			return rows.Select(x => (T[]) x.Clone()).ToArray();
		}
	}
}
