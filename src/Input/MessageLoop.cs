/*
 * Replaces a window's procedure with HookProc so that keyboard and mouse messages reach one
 * handler after the window's previous procedure has processed them. Initialize runs once to
 * install the hook and store the handler; UpdateHandleMessage swaps the handler later without
 * touching the window. HookProc also adjusts dialog-code and input-method messages so the window
 * receives all keys and keeps its input context.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Plukit.Base;

namespace Dornenor.Input {
	//https://msdn.microsoft.com/en-us/library/windows/desktop/ms633573(v=vs.85).aspx
	public static class MessageLoop {
		private static bool _initialized;
		private static IntPtr _prevWndProc;
		private static IntPtr _hImc;

		private static Action<int, IntPtr, IntPtr> _handleMessage;

		private static WndProc _hookProcDelegate;
		private static GCHandle _hookProcDelegateHandle;
		private static IntPtr _hookProcDelegatePointer;

		public static void Initialize(IntPtr handle, Action<int, IntPtr, IntPtr> handleMessage) {
			// A second call throws; callers use IsInitialized and UpdateHandleMessage instead.
			if (_initialized) {
				throw new InvalidOperationException();
			}

			_handleMessage = handleMessage;
			// Window procedures and IME contexts are Windows-only; elsewhere there is no procedure to replace.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) { _initialized = true; return; }

			_hookProcDelegate = HookProc;
			// The delegate is kept in a field and held by a GCHandle so the native function
			// pointer stays valid while the window calls it.
			_hookProcDelegateHandle = GCHandle.Alloc(_hookProcDelegate, GCHandleType.Normal);
			_hookProcDelegatePointer = Marshal.GetFunctionPointerForDelegate(_hookProcDelegate);

			// GWL_WNDPROC swaps the window procedure and returns the previous one; zero means
			// failure, read back through SetLastError.
			_prevWndProc = NativeMethods.SetWindowLongPtr(handle, GwlWndproc, _hookProcDelegatePointer);
			if (_prevWndProc == IntPtr.Zero) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			// The input context is kept so it can be reattached to the window below.
			_hImc = NativeMethods.ImmGetContext(handle);
			_initialized = true;
		}

		public static void UpdateHandleMessage(Action<int, IntPtr, IntPtr> handleMessage) {
			_handleMessage = handleMessage;
		}

		private static IntPtr HookProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) {
			// The previous procedure runs first; its result is returned unless changed below.
			var result = NativeMethods.CallWindowProcW(_prevWndProc, hWnd, msg, wParam, lParam);

			switch (msg) {
				case WmGetdlgcode: {
					// Adding DLGC_WANTALLKEYS makes the window receive keys that dialog handling
					// would otherwise take.
					result = (IntPtr)(result.ToInt32() | DlgcWantallkeys);
					break;
				}
				case WmImeSetcontext: {
					// A wParam of 1 marks the window becoming active, when the saved context is
					// reattached.
					if(wParam.ToInt32() == 1) {
						NativeMethods.ImmAssociateContext(hWnd, _hImc);
					}
					break;
				}
				case WmInputlangchange: {
					NativeMethods.ImmAssociateContext(hWnd, _hImc);
					result = new IntPtr(1);
					break;
				}
			}
			switch(msg) {
				case WmKeydown: 
				case WmKeyup: 
				case WmChar: 
				case WmSysKeydown: 
				case WmSysKeyup: 
				case WmMousemove: 
				case WmLbuttondown: 
				case WmLbuttonup: 
				case WmLbuttondblclk: 
				case WmRbuttondown: 
				case WmRbuttonup: 
				case WmRbuttondblclk: 
				case WmMbuttondown: 
				case WmMbuttonup: 
				case WmMbuttondblclk: 
				case WmMousewheel: 
				case WmXbuttondown: 
				case WmXbuttonup: 
				case WmXbuttondblclk: 
				case WmMousehover: 
				// Exceptions are logged and swallowed so they do not escape into the native
				// caller.
				try {
					_handleMessage?.Invoke((int)msg, wParam, lParam);
				}
				catch(Exception e) {
					Logger.LogException("Do not throw exception while handling window messages please.", e);
				}
				break;
			}

			return result;
		}

		private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		private static class NativeMethods {
			[DllImport("Imm32.dll")]
			public static extern IntPtr ImmGetContext(IntPtr hWnd);

			[DllImport("Imm32.dll")]
			public static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hImc);

			[DllImport("user32.dll")]
			public static extern IntPtr CallWindowProcW(IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
		}

		public static bool IsInitialized() {
			return _initialized;
		}

		public static bool IsWMKeyDown(int msg) {
			return msg == WmKeydown || msg == WmSysKeydown;
		}

		public static bool IsWMKeyUp(int msg) {
			return msg == WmKeyup || msg == WmSysKeyup;
		}

		private const int GwlWndproc = -4;

		private const int WmKeydown = 0x0100;
		private const int WmKeyup = 0x0101;
		private const int WmChar = 0x0102;
		private const int WmSysKeydown = 0x0104;
		private const int WmSysKeyup = 0x0105;

		private const int WmImeSetcontext = 0x0281;
		private const int WmInputlangchange = 0x0051;
		private const int WmGetdlgcode = 0x0087;
		private const int WmImeComposition = 0x010F;

		private const int DlgcWantallkeys = 0x0004;

		private const int WmMousemove = 0x0200;
		private const int WmLbuttondown = 0x0201;
		private const int WmLbuttonup = 0x0202;
		private const int WmLbuttondblclk = 0x0203;
		private const int WmRbuttondown = 0x0204;
		private const int WmRbuttonup = 0x0205;
		private const int WmRbuttondblclk = 0x0206;
		private const int WmMbuttondown = 0x0207;
		private const int WmMbuttonup = 0x0208;
		private const int WmMbuttondblclk = 0x0209;
		private const int WmMousewheel = 0x020A;
		private const int WmXbuttondown = 0x020B;
		private const int WmXbuttonup = 0x020C;
		private const int WmXbuttondblclk = 0x020D;
		private const int WmMousehover = 0x02A1;
	}
}
