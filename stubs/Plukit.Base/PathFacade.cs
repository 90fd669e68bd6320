// Stands in for Plukit.Base's PathFacade (the maker's base library, outside this repository): the
// path, file and directory calls the game makes, in one place. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.IO;

namespace Plukit.Base {
	/// <summary>
	/// Path, file and directory calls. Where the system separator is '/', a '\' in a path given
	/// here is taken as a separator too, since the game writes some paths with '\'.
	/// </summary>
	public static class PathFacade {
		public static readonly char DirectorySeparatorChar = Path.DirectorySeparatorChar;
		public static readonly char AltDirectorySeparatorChar = Path.AltDirectorySeparatorChar;

		public static string EnvironmentCurrentDirectory {
			get { return Environment.CurrentDirectory; }
		}

		private static string Native(string path) {
			if (path == null) return null;
			if (Path.DirectorySeparatorChar == '/' && path.IndexOf('\\') >= 0) return path.Replace('\\', '/');
			return path;
		}

		public static string GetCurrentDirectory() {
			return Directory.GetCurrentDirectory();
		}

		public static string Combine(params string[] parts) {
			var native = new string[parts.Length];
			for (int i = 0; i < parts.Length; i++) native[i] = Native(parts[i]);
			return Path.Combine(native);
		}

		public static string GetFullPath(string path) {
			return Path.GetFullPath(Native(path));
		}

		public static string GetFileName(string path) {
			return Path.GetFileName(Native(path));
		}

		public static string GetDirectoryName(string path) {
			return Path.GetDirectoryName(Native(path));
		}

		/// <summary>Like Path.ChangeExtension; the separators in path are kept as given.</summary>
		public static string ChangeExtension(string path, string extension) {
			return Path.ChangeExtension(path, extension);
		}

		public static char[] GetInvalidFileNameChars() {
			return Path.GetInvalidFileNameChars();
		}

		public static bool FileExists(string path) {
			return File.Exists(Native(path));
		}

		public static bool DirectoryExists(string path) {
			return Directory.Exists(Native(path));
		}

		public static void CreateDirectory(string path) {
			Directory.CreateDirectory(Native(path));
		}

		public static void FileCopy(string source, string destination, bool overwrite) {
			File.Copy(Native(source), Native(destination), overwrite);
		}

		public static string[] DirectoryGetFiles(string path, string searchPattern, SearchOption option) {
			return Directory.GetFiles(Native(path), searchPattern, option);
		}

		public static string[] DirectoryGetDirectories(string path, string searchPattern, SearchOption option) {
			return Directory.GetDirectories(Native(path), searchPattern, option);
		}

		public static IEnumerable<string> DirectoryEnumerateFiles(string path, string searchPattern, SearchOption option) {
			return Directory.EnumerateFiles(Native(path), searchPattern, option);
		}
	}
}
