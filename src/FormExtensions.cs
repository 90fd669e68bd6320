using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dornenor {
	/// <summary>
	/// Process helpers for the local server. The command line follows the Windows convention: it
	/// starts with the quoted executable path. Under Mono on other systems the executable is a
	/// .NET assembly that mono runs, so that leading path becomes mono's first argument.
	/// </summary>
	public static class FormExtensions {
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Starts the program without a shell. processHandle is a native handle of the caller's
		/// own, to close with CloseProcessHandle; IntPtr.Zero where the system has none.
		/// </summary>
		public static Process StartProcess(string path, string commandLine, out IntPtr processHandle) {
			var info = new ProcessStartInfo {
				UseShellExecute = false,
				CreateNoWindow = false,
				WorkingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))
			};
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
				info.FileName = path;
				info.Arguments = WithoutProgram(commandLine);
			} else {
				info.FileName = "mono";
				info.Arguments = commandLine.TrimStart().StartsWith("\"", StringComparison.Ordinal) ? commandLine : "\"" + path + "\" " + WithoutProgram(commandLine);
			}
			var process = Process.Start(info);
			if (process == null) throw new Exception("Failed to start " + path);
			processHandle = IntPtr.Zero;
			return process;
		}

		public static void CloseProcessHandle(IntPtr processHandle) {
			if (processHandle == IntPtr.Zero) return;
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) CloseHandle(processHandle);
		}

		/// <summary>
		/// The command line without its leading (quoted) program path.
		/// </summary>
		private static string WithoutProgram(string commandLine) {
			var line = commandLine.TrimStart();
			if (line.StartsWith("\"", StringComparison.Ordinal)) {
				var close = line.IndexOf('"', 1);
				return close < 0 ? "" : line.Substring(close + 1).TrimStart();
			}
			var space = line.IndexOf(' ');
			return space < 0 ? "" : line.Substring(space + 1).TrimStart();
		}
	}
}
