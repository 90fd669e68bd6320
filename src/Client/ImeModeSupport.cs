using System;
using System.Runtime.InteropServices;

namespace Dornenor.Client {
	/// <summary>
	/// Turns the Windows input method (IME, for typing e.g. Japanese or Chinese) on while the
	/// player types in menus and off while the game has the mouse, so keys reach the game rather
	/// than the composition window. Only with the "ime" start option; elsewhere nothing happens.
	/// </summary>
	public static class ImeModeSupport {
		private static bool _enabled;
		private static bool? _current;

		public static void Initialize(bool enabled) {
			_enabled = enabled && Environment.OSVersion.Platform == PlatformID.Win32NT;
			_current = null;
		}

		/// <summary>
		/// Called every frame; the window is told only when the wanted state changes.
		/// </summary>
		public static void SetImeMode(bool open) {
			if (!_enabled || _current == open) {
				return;
			}

			var window = NativeMethods.GetActiveWindow();
			if (window == IntPtr.Zero) {
				return;
			}
			var context = NativeMethods.ImmGetContext(window);
			if (context == IntPtr.Zero) {
				return;
			}
			NativeMethods.ImmSetOpenStatus(context, open);
			NativeMethods.ImmReleaseContext(window, context);
			_current = open;
		}

		private static class NativeMethods {
			[DllImport("user32.dll")]
			public static extern IntPtr GetActiveWindow();

			[DllImport("Imm32.dll")]
			public static extern IntPtr ImmGetContext(IntPtr hWnd);

			[DllImport("Imm32.dll")]
			public static extern bool ImmSetOpenStatus(IntPtr hImc, bool open);

			[DllImport("Imm32.dll")]
			public static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hImc);
		}
	}
}
