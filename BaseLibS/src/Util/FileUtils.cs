using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace BaseLibS.Util {
	public static partial class FileUtils {
		/// <summary>
		/// The folder that holds the program's assemblies.
		/// </summary>
		public static readonly string executablePath = GetExecutablePath();

		private static string GetExecutablePath() {
			string location = typeof(FileUtils).GetTypeInfo().Assembly.Location;
			if (string.IsNullOrEmpty(location)) {
				return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
			}
			return Path.GetDirectoryName(location);
		}

		/// <summary>
		/// The configuration folder "conf" beside the program.
		/// </summary>
		public static string GetConfigPath() {
			return Path.Combine(executablePath, "conf");
		}

		public static string GetContaminantFilePath() {
			return Path.Combine(GetConfigPath(), "contaminants.fasta");
		}

		/// <summary>
		/// The rule that takes the identifier from a header line of the contaminant file: the text
		/// after '>' up to the first blank.
		/// </summary>
		public static string GetContaminantParseRule() {
			return ">([^ ]*)";
		}

		public static bool IsUnix() {
			int p = (int) Environment.OSVersion.Platform;
			return p == 4 || p == 6 || p == 128;
		}

		/// <summary>
		/// Checks the program can run from where it is; returns an error message, or null when all is fine.
		/// </summary>
		public static string BasicChecks() {
			if (executablePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
				return "The path of the program contains invalid characters: " + executablePath;
			}
			if (executablePath.Contains(";")) {
				return "The path of the program must not contain ';': " + executablePath;
			}
			string temp = Path.GetTempPath();
			if (string.IsNullOrEmpty(temp) || !Directory.Exists(temp)) {
				return "There is no temporary folder.";
			}
			return null;
		}

		public static BinaryReader GetBinaryReader(string file) {
			return new BinaryReader(new BufferedStream(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read),
				1 << 16));
		}

		public static BinaryWriter GetBinaryWriter(string file) {
			return new BinaryWriter(new BufferedStream(new FileStream(file, FileMode.Create, FileAccess.Write), 1 << 16));
		}

		/// <summary>
		/// A text reader for the file; files ending in .gz are decompressed.
		/// </summary>
		public static StreamReader GetReader(string file) {
			Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)) {
				stream = new GZipStream(stream, CompressionMode.Decompress);
			}
			return new StreamReader(stream, Encoding.UTF8, true, 1 << 16);
		}

		public static void DeleteFile(string file) {
			if (File.Exists(file)) {
				File.Delete(file);
			}
		}

		/// <summary>
		/// Deletes the folder with everything in it, if it exists.
		/// </summary>
		public static void Rmdir(string dir) {
			if (!Directory.Exists(dir)) {
				return;
			}
			foreach (string f in Directory.GetFiles(dir)) {
				File.SetAttributes(f, FileAttributes.Normal);
				File.Delete(f);
			}
			foreach (string d in Directory.GetDirectories(dir)) {
				Rmdir(d);
			}
			Directory.Delete(dir, false);
		}

		/// <summary>
		/// Deletes the files in the folder whose names end with the given extension.
		/// </summary>
		public static void RemoveFiles(string folder, string extension) {
			if (!Directory.Exists(folder)) {
				return;
			}
			foreach (string f in Directory.GetFiles(folder)) {
				if (f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) {
					File.Delete(f);
				}
			}
		}

		/// <summary>
		/// Moves a file into a folder (keeping its name) or, where the target is no folder, to that path.
		/// An existing target file is replaced.
		/// </summary>
		public static void Move(string file, string target) {
			if (Directory.Exists(target)) {
				target = Path.Combine(target, Path.GetFileName(file));
			}
			if (File.Exists(target)) {
				File.Delete(target);
			}
			File.Move(file, target);
		}

		/// <summary>
		/// Copies a file into a folder, keeping its name; an existing copy is replaced.
		/// </summary>
		public static void Copy(string file, string folder) {
			if (!Directory.Exists(folder)) {
				Directory.CreateDirectory(folder);
			}
			File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
		}

		/// <summary>
		/// Copies the content of a folder to another folder (created where missing).
		/// </summary>
		public static void CopyFolder(string source, string target, bool recursive) {
			Directory.CreateDirectory(target);
			foreach (string f in Directory.GetFiles(source)) {
				File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
			}
			if (!recursive) {
				return;
			}
			foreach (string d in Directory.GetDirectories(source)) {
				CopyFolder(d, Path.Combine(target, Path.GetFileName(d)), true);
			}
		}

		/// <summary>
		/// Moves the content of a folder into another folder (merging with what is there) and removes the source.
		/// </summary>
		public static void MoveFolder(string source, string target) {
			if (!Directory.Exists(target)) {
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
				Directory.Move(source, target);
				return;
			}
			foreach (string f in Directory.GetFiles(source)) {
				Move(f, Path.Combine(target, Path.GetFileName(f)));
			}
			foreach (string d in Directory.GetDirectories(source)) {
				MoveFolder(d, Path.Combine(target, Path.GetFileName(d)));
			}
			Directory.Delete(source, false);
		}

		public static string GetMd5HashFromFile(string file) {
			using (MD5 md5 = MD5.Create())
			using (FileStream stream = File.OpenRead(file)) {
				byte[] hash = md5.ComputeHash(stream);
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash) {
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
