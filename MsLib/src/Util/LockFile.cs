using System;
using System.IO;
using System.Threading;

namespace MsLib.Util
{
	/// <summary>
	/// A lock on a folder shared between processes: a file "folder.lock" created exclusively.
	/// Lock makes the folder (the holder fills it) and waits until no other holder has the lock;
	/// Release deletes the lock file.
	/// </summary>
	public class LockFile
	{
		private readonly string folder;
		private readonly string path;
		private FileStream stream;

		public LockFile(string folder)
		{
			this.folder = folder;
			path = folder.TrimEnd('/', '\\') + ".lock";
		}

		public void Lock()
		{
			Directory.CreateDirectory(folder);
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
