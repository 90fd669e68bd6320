// Stands in for Plukit.Base's BinBlobDb (the maker's base library, outside this repository): a
// store of byte records by 64-bit key, one per world region or player. Written from the callers
// in src/; the file layout is this replacement's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Plukit.Base {
	/// <summary>
	/// Records (byte strings) by ulong key, kept in memory and written as a whole by Flush.
	/// The database lives in the folder given as its path, in the file "records.bbdb":
	/// "BBDB", a version byte, a Vlqu record count, then per record the key (8 bytes, little-endian),
	/// a Vlqu length and the bytes. Writes go through AtomicFile, so a crash leaves the last
	/// flushed state. With allowBackup, the previous file is kept as "records.bbdb.bak" and used
	/// when the main file cannot be read.
	/// Initialize loads the file; other threads wait for it in EnsureInitialized.
	/// </summary>
	public sealed class BinBlobDb : IDisposable {
		private const string FileName = "records.bbdb";
		private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BBDB");
		private const byte Version = 1;

		private readonly string _directory;
		private readonly Dictionary<ulong, byte[]> _records = new Dictionary<ulong, byte[]>();
		private readonly ManualResetEvent _initialized = new ManualResetEvent(false);
		private Exception _initializeFailure;
		private bool _allowBackup;
		private bool _dirty;
		private bool _disposed;

		/// <param name="path">The folder of the database.</param>
		/// <param name="create">Create the folder and an empty file now rather than on the first Flush.</param>
		public BinBlobDb(string path, bool create) {
			if (path == null) throw new ArgumentNullException("path");
			_directory = Native(path);
			if (create && !File.Exists(DataFile(_directory))) {
				Directory.CreateDirectory(_directory);
				_dirty = true;
			}
		}

		private static string Native(string path) {
			if (Path.DirectorySeparatorChar == '/' && path.IndexOf('\\') >= 0) return path.Replace('\\', '/');
			return path;
		}

		private static string DataFile(string directory) {
			return Path.Combine(directory, FileName);
		}

		public static bool Exists(string path) {
			return File.Exists(DataFile(Native(path)));
		}

		/// <summary>Moves the database at path to newPath (which must not hold one).</summary>
		public static void Move(string path, string newPath) {
			path = Native(path);
			newPath = Native(newPath);
			if (Directory.Exists(newPath) && File.Exists(DataFile(newPath))) throw new IOException("A database already exists at " + newPath);
			if (Directory.Exists(newPath)) Directory.Delete(newPath, true);
			Directory.Move(path, newPath);
		}

		/// <summary>Loads the records from disk. Call once; other users wait in EnsureInitialized.</summary>
		public void Initialize(bool allowBackup) {
			try {
				_allowBackup = allowBackup;
				var file = DataFile(_directory);
				lock (_records) {
					if (File.Exists(file)) {
						try {
							Load(file);
						} catch (Exception e) {
							var backup = file + ".bak";
							if (allowBackup && File.Exists(backup)) {
								Logger.LogException("Database " + file + " cannot be read; using its backup.", e);
								_records.Clear();
								Load(backup);
								_dirty = true;
							} else {
								throw new InvalidDataException("Database " + file + " cannot be read.", e);
							}
						}
					}
				}
			} catch (Exception e) {
				_initializeFailure = e;
				throw;
			} finally {
				_initialized.Set();
			}
		}

		/// <summary>Waits until Initialize has run; throws if it failed.</summary>
		public void EnsureInitialized() {
			_initialized.WaitOne();
			if (_initializeFailure != null) throw new InvalidOperationException("Database " + _directory + " failed to initialize.", _initializeFailure);
			if (_disposed) throw new ObjectDisposedException("BinBlobDb");
		}

		private void Load(string file) {
			var bytes = File.ReadAllBytes(file);
			using (var stream = new MemoryStream(bytes, false)) {
				for (int i = 0; i < Magic.Length; i++) {
					if (stream.ReadByte() != Magic[i]) throw new InvalidDataException("Not a record database.");
				}
				if (stream.ReadByte() != Version) throw new InvalidDataException("Unknown record database version.");
				ulong count = stream.ReadVlqu();
				for (ulong n = 0; n < count; n++) {
					ulong key = stream.ReadULong();
					_records[key] = stream.ReadBytes();
				}
			}
		}

		public bool Contains(ulong key) {
			lock (_records) {
				return _records.ContainsKey(key);
			}
		}

		/// <summary>
		/// Writes the record into stream at its position and moves the position back there, so the
		/// caller reads it next. False when there is no such record.
		/// </summary>
		public bool TryGetStream(ulong key, MemoryStream stream) {
			byte[] record;
			lock (_records) {
				if (!_records.TryGetValue(key, out record)) return false;
			}
			long start = stream.Position;
			stream.Write(record, 0, record.Length);
			stream.Position = start;
			return true;
		}

		/// <summary>Stores the bytes from the stream's position to its end under key.</summary>
		public void Set(ulong key, MemoryStream stream) {
			var length = (int)(stream.Length - stream.Position);
			var record = new byte[length];
			stream.ReadFull(record, 0, length);
			lock (_records) {
				if (_disposed) throw new ObjectDisposedException("BinBlobDb");
				_records[key] = record;
				_dirty = true;
			}
		}

		public void Remove(ulong key) {
			lock (_records) {
				if (_records.Remove(key)) _dirty = true;
			}
		}

		/// <summary>The keys present now.</summary>
		public List<ulong> Keys() {
			lock (_records) {
				return new List<ulong>(_records.Keys);
			}
		}

		/// <summary>Writes the records to disk if anything changed since the last Flush.</summary>
		public void Flush() {
			lock (_records) {
				if (!_dirty || _disposed) return;
				using (var stream = new MemoryStream()) {
					stream.Write(Magic, 0, Magic.Length);
					stream.WriteByte(Version);
					stream.WriteVlqu((ulong)_records.Count);
					foreach (var pair in _records) {
						stream.WriteULong(pair.Key);
						stream.WriteBytes(pair.Value, 0, pair.Value.Length);
					}
					Directory.CreateDirectory(_directory);
					var file = DataFile(_directory);
					if (_allowBackup && File.Exists(file)) File.Copy(file, file + ".bak", true);
					AtomicFile.WriteStream(file, stream);
				}
				_dirty = false;
			}
		}

		/// <summary>Flushes and closes the database.</summary>
		public void Dispose() {
			lock (_records) {
				if (_disposed) return;
				if (_initialized.WaitOne(0) && _initializeFailure == null) Flush();
				_disposed = true;
				_records.Clear();
			}
		}
	}
}
