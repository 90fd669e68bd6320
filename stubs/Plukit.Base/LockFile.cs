// Stands in for Plukit.Base.LockFile (the maker's base library): a file that one process at a
// time holds open to claim a folder (a world's "lockfile.txt"). Written from the callers in src/
// (SingleplayerWorldDatabase and StartMenu test whether a world is held by taking the lock and
// letting it go at once).
using System;
using System.IO;

namespace Plukit.Base
{
	public sealed class LockFile
	{
		private readonly string _path;
		private FileStream _stream;

		public LockFile(string path)
		{
			if (path == null) throw new ArgumentNullException("path");
			_path = path;
		}

		/// <summary>Takes the lock: opens (creating) the file for this process alone and locks its
		/// first byte (a lock that other processes see under Mono too). Throws an IOException when
		/// another holder has it.</summary>
		public void Lock()
		{
			if (_stream != null) return;
			var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
			if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
			var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			try {
				stream.Lock(0, 1);
			} catch {
				stream.Dispose();
				throw;
			}
			_stream = stream;
		}

		/// <summary>As Lock, but false instead of an exception when the file is held elsewhere.</summary>
		public bool TryLock()
		{
			try {
				Lock();
				return true;
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}

		/// <summary>Lets the lock go; nothing happens when it is not held.</summary>
		public void Unlock()
		{
			var stream = _stream;
			if (stream == null) return;
			_stream = null;
			try {
				stream.Unlock(0, 1);
			} catch (IOException) {
				// closing the file below drops the lock anyway
			}
			stream.Dispose();
		}
	}
}
