using System;
using System.IO;
using System.Threading;

namespace MsLib.Util
{
	/// <summary>
	/// A lock on a folder shared between processes: a file "folder.lock" created exclusively.
	/// Lock waits until no other holder has it; Release deletes it.
	/// </summary>
	public class LockFile
	{
		private readonly string path;
		private FileStream stream;

		public LockFile(string folder)
		{
			path = folder.TrimEnd('/', '\\') + ".lock";
		}

		public void Lock()
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir))
			{
				Directory.CreateDirectory(dir);
			}
			while (true)
			{
				try
				{
					stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
					return;
				}
				catch (IOException)
				{
					Thread.Sleep(100);
				}
			}
		}

		public void Release()
		{
			stream?.Dispose();
			stream = null;
		}
	}
}
