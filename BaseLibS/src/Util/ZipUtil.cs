using System;
using System.IO;
using System.IO.Compression;

namespace BaseLibS.Util {
	/// <summary>
	/// Gzip compression of single files: "x" and "x.gz".
	/// </summary>
	public static class ZipUtil {
		/// <summary>
		/// Writes the file compressed as file + ".gz" (replacing an existing one); the file itself stays.
		/// </summary>
		public static void ZipFile(string file) {
			using (FileStream input = File.OpenRead(file))
			using (FileStream output = File.Create(file + ".gz"))
			using (GZipStream gz = new GZipStream(output, CompressionMode.Compress)) {
				input.CopyTo(gz);
			}
		}

		/// <summary>
		/// Writes the content of a ".gz" file beside it, under the name without ".gz"; the ".gz" file stays.
		/// </summary>
		public static void UnzipFile(string file) {
			if (!file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) {
				throw new ArgumentException("Not a .gz file: " + file);
			}
			using (FileStream input = File.OpenRead(file))
			using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
			using (FileStream output = File.Create(file.Substring(0, file.Length - 3))) {
				gz.CopyTo(output);
			}
		}
	}
}
