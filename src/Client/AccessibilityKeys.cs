using System;
using System.Runtime.InteropServices;

namespace Dornenor.Client {
	/// <summary>
	/// While the game runs, the Windows accessibility shortcuts (Shift pressed five times for
	/// sticky keys, Shift held for filter keys, Num Lock held for toggle keys) are switched off
	/// when their feature is off, so sprinting with Shift does not pop up a dialog. Allowing them
	/// again restores the settings found at the first call. Features the player has turned on are
	/// never touched. Elsewhere than Windows nothing happens.
	/// </summary>
	public static class AccessibilityKeys {
		private const uint SpiGetStickyKeys = 0x003A;
		private const uint SpiSetStickyKeys = 0x003B;
		private const uint SpiGetToggleKeys = 0x0034;
		private const uint SpiSetToggleKeys = 0x0035;
		private const uint SpiGetFilterKeys = 0x0032;
		private const uint SpiSetFilterKeys = 0x0033;

		// The same two flags in all three structures.
		private const uint On = 0x00000001;
		private const uint HotKeyActive = 0x00000004;
		private const uint ConfirmHotKey = 0x00000008;

		private static bool _saved;
		private static SimpleKeys _stickyKeys;
		private static SimpleKeys _toggleKeys;
		private static FilterKeys _filterKeys;

		public static void AllowAccessibilityShortcutKeys(bool allow) {
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
				return;
			}

			if (!_saved) {
				_stickyKeys = new SimpleKeys { Size = (uint)Marshal.SizeOf(typeof(SimpleKeys)) };
				_toggleKeys = new SimpleKeys { Size = (uint)Marshal.SizeOf(typeof(SimpleKeys)) };
				_filterKeys = new FilterKeys { Size = (uint)Marshal.SizeOf(typeof(FilterKeys)) };
				if (!SystemParametersInfo(SpiGetStickyKeys, _stickyKeys.Size, ref _stickyKeys, 0) ||
				    !SystemParametersInfo(SpiGetToggleKeys, _toggleKeys.Size, ref _toggleKeys, 0) ||
				    !SystemParametersInfo(SpiGetFilterKeys, _filterKeys.Size, ref _filterKeys, 0)) {
					return;
				}
				_saved = true;
			}

			if (allow) {
				var sticky = _stickyKeys;
				var toggle = _toggleKeys;
				var filter = _filterKeys;
				SystemParametersInfo(SpiSetStickyKeys, sticky.Size, ref sticky, 0);
				SystemParametersInfo(SpiSetToggleKeys, toggle.Size, ref toggle, 0);
				SystemParametersInfo(SpiSetFilterKeys, filter.Size, ref filter, 0);
				return;
			}

			if ((_stickyKeys.Flags & On) == 0) {
				var sticky = _stickyKeys;
				sticky.Flags &= ~(HotKeyActive | ConfirmHotKey);
				SystemParametersInfo(SpiSetStickyKeys, sticky.Size, ref sticky, 0);
			}
			if ((_toggleKeys.Flags & On) == 0) {
				var toggle = _toggleKeys;
				toggle.Flags &= ~(HotKeyActive | ConfirmHotKey);
				SystemParametersInfo(SpiSetToggleKeys, toggle.Size, ref toggle, 0);
			}
			if ((_filterKeys.Flags & On) == 0) {
				var filter = _filterKeys;
				filter.Flags &= ~(HotKeyActive | ConfirmHotKey);
				SystemParametersInfo(SpiSetFilterKeys, filter.Size, ref filter, 0);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SimpleKeys {
			public uint Size;
			public uint Flags;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct FilterKeys {
			public uint Size;
			public uint Flags;
			public uint WaitMSec;
			public uint DelayMSec;
			public uint RepeatMSec;
			public uint BounceMSec;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SystemParametersInfo(uint action, uint param, ref SimpleKeys value, uint winIni);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SystemParametersInfo(uint action, uint param, ref FilterKeys value, uint winIni);
	}
}
