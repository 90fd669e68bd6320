// Stands in for Plukit.Base's Logger (the maker's base library, outside this repository): lines and
// exceptions to the console and to a log file, with context descriptors that go with every
// exception report. Written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Plukit.Base {
	/// <summary>Called before an OutOfMemoryException is logged; may rewrite the message.</summary>
	public delegate void OutOfMemoryExceptionHandlerDelegate(ref string message, ref Exception exception);

	/// <summary>
	/// Writes time-stamped lines to the console (unless SuppressConsoleWrite) and to
	/// logs/&lt;process&gt;.log beside the program. Lines are buffered and written to the file by
	/// WriteLogs, and at most a second after they were logged by any later call.
	/// Exception reports carry the context descriptors (assembly, world, mods, options).
	/// </summary>
	public static class Logger {
		private static readonly object Sync = new object();
		private static readonly StringBuilder Pending = new StringBuilder();
		private static readonly List<string> ContextDescriptors = new List<string>();
		private static string _serverWorldDescriptor;
		private static string _modContextDescriptor;
		private static string _optionsString;
		private static string _logPath;
		private static bool _fileFailed;
		private static DateTime _lastFlush = DateTime.UtcNow;

		/// <summary>When true, lines go only to the log file.</summary>
		public static bool SuppressConsoleWrite;

		public static OutOfMemoryExceptionHandlerDelegate OutOfMemoryExceptionHandler;

		/// <summary>The file the lines are written to.</summary>
		private static string LogFilePath {
			get {
				lock (Sync) {
					if (_logPath == null) {
						string name;
						try {
							name = Process.GetCurrentProcess().ProcessName;
						} catch {
							name = "plukit";
						}
						if (string.IsNullOrEmpty(name)) name = "plukit";
						if (name == "mono" || name.StartsWith("mono-", StringComparison.Ordinal)) {
							var entry = System.Reflection.Assembly.GetEntryAssembly();
							if (entry != null) name = entry.GetName().Name;
						}
						_logPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), name + ".log");
					}
					return _logPath;
				}
			}
		}

		public static void WriteLine(string line) {
			Write(line ?? "", false);
		}

		public static void LogException(Exception exception) {
			LogException(null, exception);
		}

		public static void LogException(string message, Exception exception) {
			Report("Exception", message, exception);
		}

		/// <summary>An exception that is expected now and then; logged in short form.</summary>
		public static void LogUnimportantException(string message, Exception exception) {
			var text = (message ?? "") + (exception == null ? "" : " (" + exception.GetType().Name + ": " + exception.Message + ")");
			Write("Unimportant exception: " + text, false);
		}

		/// <summary>An exception that stops the program or a major part of it; the file is written at once.</summary>
		public static void LogCriticalException(string message, Exception exception) {
			Report("Critical exception", message, exception);
			WriteLogs();
		}

		private static void Report(string title, string message, Exception exception) {
			if (exception is OutOfMemoryException) {
				var handler = OutOfMemoryExceptionHandler;
				if (handler != null) {
					try {
						handler(ref message, ref exception);
					} catch {
						// the report goes on without the handler's additions
					}
				}
			}
			var sb = new StringBuilder();
			sb.Append(title);
			if (!string.IsNullOrEmpty(message)) sb.Append(": ").Append(message);
			sb.AppendLine();
			sb.Append(ContextDescription());
			if (exception != null) sb.Append(exception);
			Write(sb.ToString(), true);
		}

		private static string ContextDescription() {
			var sb = new StringBuilder();
			lock (Sync) {
				foreach (var d in ContextDescriptors) sb.Append("context: ").AppendLine(d);
				if (_serverWorldDescriptor != null) sb.Append("world: ").AppendLine(_serverWorldDescriptor);
				if (_modContextDescriptor != null) sb.Append("mods: ").AppendLine(_modContextDescriptor);
				if (_optionsString != null) sb.Append("options: ").AppendLine(_optionsString);
			}
			return sb.ToString();
		}

		/// <summary>Adds a "key=value;..." description that is written with every exception report.</summary>
		public static void AppendContextDescriptor(string descriptor) {
			lock (Sync) {
				ContextDescriptors.Add(descriptor);
			}
		}

		public static void SetServerWorldDescriptor(string descriptor) {
			lock (Sync) {
				_serverWorldDescriptor = descriptor;
			}
		}

		public static void ChangeModContextDesciptor(string descriptor) {
			lock (Sync) {
				_modContextDescriptor = descriptor;
			}
		}

		public static void SetOptionsString(string options) {
			lock (Sync) {
				_optionsString = options;
			}
		}

		private static void Write(string text, bool error) {
			var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
			bool flush;
			lock (Sync) {
				Pending.Append('[').Append(stamp).Append("] ").Append(text).Append(Environment.NewLine);
				flush = (DateTime.UtcNow - _lastFlush).TotalSeconds >= 1 || Pending.Length > 65536;
			}
			if (!SuppressConsoleWrite) {
				try {
					if (error) Console.Error.WriteLine(text);
					else Console.WriteLine(text);
				} catch {
					// no console to write to
				}
			}
			if (flush) WriteLogs();
		}

		/// <summary>Writes the buffered lines to the log file.</summary>
		public static void WriteLogs() {
			lock (Sync) {
				_lastFlush = DateTime.UtcNow;
				if (Pending.Length == 0) return;
				var text = Pending.ToString();
				Pending.Length = 0;
				if (_fileFailed) return;
				try {
					var path = LogFilePath;
					var dir = Path.GetDirectoryName(path);
					if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
					File.AppendAllText(path, text, new UTF8Encoding(false));
				} catch {
					// the log file cannot be written (read-only folder...): keep to the console
					_fileFailed = true;
				}
			}
		}
	}
}

namespace Plukit.Base.Logging {
	/// <summary>
	/// Stands in for Plukit.Base.Logging.ConsoleCtrlCHandler: runs a handler when the console asks
	/// the program to stop (Ctrl+C, Ctrl+Break). The handler runs on a thread of its own and the
	/// program keeps running unless it returns false.
	/// </summary>
	public static class ConsoleCtrlCHandler {
		public enum CtrlTypes {
			CtrlCEvent = 0,
			CtrlBreakEvent = 1,
			CtrlCloseEvent = 2,
			CtrlLogoffEvent = 5,
			CtrlShutdownEvent = 6,
		}

		public delegate bool HandlerRoutine(CtrlTypes ctrlType);

		private static readonly List<HandlerRoutine> Handlers = new List<HandlerRoutine>();
		private static bool _hooked;

		public static bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add) {
			lock (Handlers) {
				if (add) {
					if (handler != null) Handlers.Add(handler);
					if (!_hooked) {
						try {
							Console.CancelKeyPress += OnCancelKeyPress;
							_hooked = true;
						} catch {
							return false;
						}
					}
				} else if (handler != null) {
					Handlers.Remove(handler);
				}
			}
			return true;
		}

		private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e) {
			HandlerRoutine[] handlers;
			lock (Handlers) {
				handlers = Handlers.ToArray();
			}
			if (handlers.Length == 0) return;
			e.Cancel = true;
			var type = e.SpecialKey == ConsoleSpecialKey.ControlBreak ? CtrlTypes.CtrlBreakEvent : CtrlTypes.CtrlCEvent;
			var thread = new System.Threading.Thread(() => {
				bool handled = false;
				for (int i = handlers.Length - 1; i >= 0 && !handled; i--) {
					try {
						handled = handlers[i](type);
					} catch (Exception ex) {
						Logger.LogException("Console control handler failed.", ex);
					}
				}
				if (!handled) {
					Logger.WriteLogs();
					Environment.Exit(1);
				}
			});
			thread.IsBackground = true;
			thread.Name = "ConsoleCtrlCHandler";
			thread.Start();
		}
	}
}
