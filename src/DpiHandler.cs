/*
 * Marks the running Windows process as DPI aware, calling each native API only after confirming
 * that its export exists, so a system lacking an export skips that call instead of failing.
 */
using System;
using System.Runtime.InteropServices;
using Plukit.Base;

namespace Dornenor {
	public class DpiHandler {
		private enum PROCESS_DPI_AWARENESS
		{
			PROCESS_DPI_UNAWARE = 0,
			PROCESS_SYSTEM_DPI_AWARE = 1,
			PROCESS_PER_MONITOR_DPI_AWARE = 2
		}

		public static class NativeMethodResolver
		{
			[DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, 
				EntryPoint = "LoadLibrary")]
			private static extern UIntPtr LoadLibrary(string lpFileName);

			[DllImport("Kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, 
				EntryPoint = "GetProcAddress")]
			private static extern UIntPtr GetProcAddress(UIntPtr hModule, string lpProcName);

			/// <summary>
			/// Loads the library, which then stays loaded, and looks up the export; returns true
			/// only when both the module handle and the function address are non-zero.
			/// </summary>
			public static bool MethodExists(string libraryName, string methodName)
			{
				var libPtr = LoadLibrary(libraryName);
				var funcPtr = GetProcAddress(libPtr, methodName);
				return libPtr != UIntPtr.Zero && funcPtr != UIntPtr.Zero;
			}
		}

		[DllImport("SHCore.dll", SetLastError = true)]
		private static extern bool SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetProcessDPIAware();

		/// <summary>
		/// Requests per-monitor awareness first, then also makes the older process-wide call when
		/// it is present; any exception from either is logged and swallowed so the caller
		/// continues.
		/// </summary>
		public static void SignalDpiAware() {
			// DPI awareness is a Windows process setting; the Kernel32/SHCore/user32 exports exist only there.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
			try {
				if (NativeMethodResolver.MethodExists("SHCore.dll", "SetProcessDpiAwareness")) {
					SetProcessDpiAwareness(PROCESS_DPI_AWARENESS.PROCESS_PER_MONITOR_DPI_AWARE);
				}
				if (NativeMethodResolver.MethodExists("user32.dll", "SetProcessDPIAware")) {
					SetProcessDPIAware();
				}
			} catch (Exception e) {
				Logger.LogException("Failed to mark process as dpi aware, ignoring.", e);
			}
		}
	}
}
