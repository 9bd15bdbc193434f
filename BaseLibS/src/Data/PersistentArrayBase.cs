using System;
using System.IO;
using BaseLibS.Util;

namespace BaseLibS.Data {
	/// <summary>
	/// An array kept in a file of its own: setting <see cref="Data"/> writes the file, reading it
	/// loads the file on first use. <see cref="Dispose"/> drops the copy in memory. Subclasses fix
	/// the file layout.
	/// </summary>
	public abstract class PersistentArrayBase<T> : IDisposable {
		private T[] data;

		/// <param name="name">The file name; <see cref="PrependPath"/> puts the folder or path prefix before it.</param>
		protected PersistentArrayBase(string name) {
			Path = name;
		}

		public string Path { get; private set; }

		public void PrependPath(string prefix) {
			Path = prefix + Path;
		}

		public bool Exists => data != null || File.Exists(Path);

		public T[] Data {
			get {
				if (data == null && File.Exists(Path)) {
					using (BinaryReader reader = FileUtils.GetBinaryReader(Path)) {
						data = ReadData(reader);
					}
				}
				return data;
			}
			set {
				data = value;
				if (value == null) {
					return;
				}
				using (BinaryWriter writer = FileUtils.GetBinaryWriter(Path)) {
					WriteData(value, writer);
				}
			}
		}

		public void Dispose() {
			data = null;
		}

		protected abstract T[] ReadData(BinaryReader reader);
		protected abstract void WriteData(T[] x, BinaryWriter writer);
	}
}
