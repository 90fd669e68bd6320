// Stands in for Plukit.Base's AtomicFile (the maker's base library, outside this repository):
// reads and writes whole files so a crash never leaves half a file. Written from the callers in
// src/.
using System;
using System.IO;
using System.Text;

namespace Plukit.Base {
	/// <summary>
	/// Every write goes to a temporary file of its own, "&lt;path&gt;.&lt;unique&gt;.new", first, is
	/// flushed to disk, and then renamed over the target in one step, so the target holds either the
	/// old or the new content. Reads take the whole file at once.
	/// </summary>
	public static class AtomicFile {
		private const string TempSuffix = ".new";

		private static string Native(string path) {
			if (path == null) throw new ArgumentNullException("path");
			if (Path.DirectorySeparatorChar == '/' && path.IndexOf('\\') >= 0) return path.Replace('\\', '/');
			return path;
		}

		/// <summary>
		/// The whole file, positioned at its start. A missing file throws when required, and
		/// otherwise gives an empty stream.
		/// </summary>
		public static MemoryStream ReadStream(string path, bool required = true) {
			path = Native(path);
			if (!File.Exists(path)) {
				if (required) throw new FileNotFoundException("File not found: " + path, path);
				return new MemoryStream();
			}
			var bytes = File.ReadAllBytes(path);
			var stream = new MemoryStream(bytes.Length);
			stream.Write(bytes, 0, bytes.Length);
			stream.Seek(0L, SeekOrigin.Begin);
			return stream;
		}

		/// <summary>The whole file as text (byte order marks honoured, UTF-8 otherwise). A missing file throws when required, and otherwise gives "".</summary>
		public static string ReadText(string path, bool required = true) {
			path = Native(path);
			if (!File.Exists(path)) {
				if (required) throw new FileNotFoundException("File not found: " + path, path);
				return "";
			}
			return File.ReadAllText(path, new UTF8Encoding(false));
		}

		/// <summary>Writes text in encoding (UTF-8 without a byte order mark when null).</summary>
		public static void WriteText(string path, string text, Encoding encoding = null) {
			var bytes = (encoding ?? new UTF8Encoding(false)).GetBytes(text ?? "");
			var preamble = encoding == null ? new byte[0] : encoding.GetPreamble();
			Write(path, file => {
				if (preamble.Length > 0) file.Write(preamble, 0, preamble.Length);
				file.Write(bytes, 0, bytes.Length);
			});
		}

		public static void WriteBytes(string path, byte[] bytes) {
			Write(path, file => file.Write(bytes, 0, bytes.Length));
		}

		/// <summary>Writes the whole content of stream (from its start when it can seek); its position is kept.</summary>
		public static void WriteStream(string path, Stream stream) {
			Write(path, file => {
				var memory = stream as MemoryStream;
				if (memory != null) {
					memory.WriteTo(file);
					return;
				}
				long position = 0;
				if (stream.CanSeek) {
					position = stream.Position;
					stream.Seek(0L, SeekOrigin.Begin);
				}
				stream.CopyTo(file);
				if (stream.CanSeek) stream.Seek(position, SeekOrigin.Begin);
			});
		}

		private static void Write(string path, Action<FileStream> write) {
			path = Native(path);
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			var temp = path + "." + Guid.NewGuid().ToString("N") + TempSuffix;
			using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
				write(file);
				file.Flush(true);
			}
			Replace(temp, path);
		}

		/// <summary>Renames source to destination in one step, replacing destination.</summary>
		private static void Replace(string source, string destination) {
			if (!File.Exists(destination)) {
				try {
					File.Move(source, destination);
					return;
				} catch (IOException) {
					// Another writer put the destination there first: replace it as below.
					if (!File.Exists(destination)) throw;
				}
			}
			try {
				File.Replace(source, destination, null);
			} catch (PlatformNotSupportedException) {
				File.Delete(destination);
				File.Move(source, destination);
			}
		}

		/// <summary>Moves a file, replacing the destination.</summary>
		public static void Move(string source, string destination) {
			source = Native(source);
			destination = Native(destination);
			if (!File.Exists(source)) throw new FileNotFoundException("File not found: " + source, source);
			var dir = Path.GetDirectoryName(Path.GetFullPath(destination));
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			Replace(source, destination);
		}

		/// <summary>Deletes the file (and leftover temporary files); a missing file is not an error.</summary>
		public static void Delete(string path) {
			path = Native(path);
			if (File.Exists(path)) File.Delete(path);
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!Directory.Exists(dir)) return;
			foreach (var temp in Directory.GetFiles(dir, Path.GetFileName(path) + ".*" + TempSuffix)) File.Delete(temp);
		}

		internal static bool Exists(string path) {
			return File.Exists(Native(path));
		}

		/// <summary>Deletes a directory with everything in it; a missing directory is not an error.</summary>
		public static void DeleteDirectoryAndContents(string path) {
			path = Native(path);
			if (!Directory.Exists(path)) return;
			foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) {
				File.SetAttributes(file, FileAttributes.Normal);
			}
			Directory.Delete(path, true);
		}
	}
}
