// Stands in for Plukit.Base.ConsoleHandler (the maker's base library): gives a windowed program a
// console to write its log to. Written from the callers in src/ (Program.AllocConsole).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Plukit.Base
{
	public static class ConsoleHandler
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool AllocConsole();

		/// <summary>On Windows opens a console window for the process and points Console.Out and
		/// Console.Error at it. Elsewhere a program started from a terminal already writes to it,
		/// so nothing is done.</summary>
		public static void AllocateConsole()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
			if (!AllocConsole()) throw new IOException("AllocConsole failed: error " + Marshal.GetLastWin32Error());
			var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
			Console.SetOut(output);
			var error = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
			Console.SetError(error);
		}
	}
}
