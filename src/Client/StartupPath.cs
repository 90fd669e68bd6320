using System;
using System.IO;
using Plukit.Base;

namespace Dornenor.Client {
	/// <summary>
	/// The game finds its content relative to the working directory (content_root.txt and the
	/// paths in it), so it is moved to the folder of the executable, wherever the game was
	/// started from.
	/// </summary>
	public static class StartupPath {
		public static void SetupCurrentPath() {
			var folder = AppDomain.CurrentDomain.BaseDirectory;
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) {
				return;
			}
			if (Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar) != Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) {
				Logger.WriteLine("Working directory set to: " + folder);
				Environment.CurrentDirectory = folder;
			}
		}
	}
}
