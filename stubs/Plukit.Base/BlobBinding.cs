// Stands in for Plukit.Base's BlobBinding (the maker's base library, outside this repository): a
// blob bound to a .bsdb file. Written from the callers in src/.
using System;
using System.IO;

namespace Plukit.Base {
	/// <summary>
	/// A blob kept in a file in the binary construction form (Blob.WriteFull). The file is read
	/// when the binding is made (a missing file gives an empty blob); Flush writes the blob back
	/// through AtomicFile when its bytes differ from what the file holds.
	/// </summary>
	public sealed class BlobBinding {
		private readonly string _path;
		private readonly Blob _blob;
		private byte[] _written;

		public BlobBinding(string path) {
			if (path == null) throw new ArgumentNullException("path");
			_path = path;
			_blob = BlobAllocator.Blob(true);
			if (AtomicFile.Exists(path)) {
				using (var stream = AtomicFile.ReadStream(path, true)) {
					_written = stream.ToArray();
					if (stream.Length > 0) {
						try {
							_blob.ReadConstructionStream(stream, null);
						} catch (Exception e) {
							// An unreadable file is kept aside and the binding starts empty.
							Logger.LogException("Failed to read blob file " + path + "; it is kept as " + path + ".corrupt", e);
							AtomicFile.Move(path, path + ".corrupt");
							_blob.Clear();
							_blob.ResetUpdated();
							_written = null;
						}
					}
				}
			}
		}

		/// <summary>The bound blob; change it in place and call Flush to keep the changes.</summary>
		public Blob Get() {
			return _blob;
		}

		/// <summary>Writes the blob to its file if it changed since the last write.</summary>
		public void Flush() {
			lock (_blob) {
				byte[] bytes;
				using (var stream = new MemoryStream()) {
					_blob.WriteFull(stream);
					bytes = stream.ToArray();
				}
				if (_written != null && Same(bytes, _written)) return;
				AtomicFile.WriteBytes(_path, bytes);
				_written = bytes;
			}
		}

		private static bool Same(byte[] a, byte[] b) {
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
			return true;
		}
	}
}
