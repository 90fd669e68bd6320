/*
 * Manages a locally launched game server process and reads its crash logs, and also provides a
 * small reference-counted holder. StartPrivateServer probes for a usable loopback port, builds a
 * quoted command line and launches the server. It keeps the Process so later calls reuse it until
 * it exits; PrimeServer drops an exited process so the next start launches a fresh one.
 * StopPrivateServer and Dispose share one shutdown sequence. GetServerCrashException looks for a
 * fresh crash log beside the server executable and reads it through the versioned
 * GetCrashException readers.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Plukit.Base;
using Dornenor.Core;

#endregion

namespace Dornenor {
	public class LocalServerManager {
		/// <summary>
		/// Read-only view of a started server; a default instance, which has no process, reports
		/// that it has exited.
		/// </summary>
		public struct ServerProcess {
			readonly Process _process;

			public ServerProcess(Process process) {
				_process = process;
			}

			public bool HasExited() {
				return _process == null || _process.HasExited;
			}
		}

		/// <summary>
		/// Launched server process, or null when none is running or after PrimeServer cleared an
		/// exited one.
		/// </summary>
		Process _process;
		/// <summary>
		/// Set only when this manager launched the process; otherwise shutdown skips waiting and
		/// killing and just disposes the Process.
		/// </summary>
		bool _shutDownOnExit;

		/// <summary>
		/// Port of the last launch; PickFreeTcpPort tries it first, so a restarted server tends to
		/// keep the same port.
		/// </summary>
		int? _portNumber;

		public void Initialize() {
			PrimeServer();
		}

		/// <summary>
		/// Waits up to 10 s, asks the main window to close, waits another 10 s, and kills the
		/// process only if it is still running after that. Errors from the graceful steps are
		/// logged and errors from Kill are swallowed, so the Process is always disposed and
		/// cleared.
		/// </summary>
		public void Dispose() {
			if(_process != null) {
				if(_shutDownOnExit) {
					try {
						if(!_process.HasExited) {
							_process.WaitForExit(10*1000);
						}
						if(!_process.HasExited) {
							_process.CloseMainWindow();
						}
						if(!_process.HasExited) {
							_process.WaitForExit(10*1000);
						}
					} catch(Exception e) {
						Logger.LogException(e);
					}
					try {
						if(!_process.HasExited) {
							_process.Kill();
						}
					}
					catch {
						// ignored
					}
				}

				_process.Dispose();
				_process = null;
			}
		}

		/// <summary>
		/// Tests a port by briefly binding a loopback listener: first the stored or default port,
		/// then port 0 so the OS assigns one. Returns the first port that binds, or the default
		/// port if both attempts fail. Zero linger makes Stop reset instead of lingering, and
		/// SocketExceptions are treated as a busy port and not logged. The finally block makes
		/// every call wait one second before returning.
		/// </summary>
		int PickFreeTcpPort() {
			try {
				try {
					int portNumber = _portNumber ?? Constants.PortNumber;
					TcpListener tcpListener = new TcpListener(IPAddress.Loopback, portNumber);
					tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger,
						new LingerOption(true, 0));
					tcpListener.Start();
					tcpListener.Stop();
					return portNumber;
				} catch(Exception e) {
					if(!(e is SocketException)) {
						Logger.LogException(e);
					}
				}
				try {
					TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
					tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger,
						new LingerOption(true, 0));
					tcpListener.Start();
					int portNumber = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
					tcpListener.Stop();
					return portNumber;
				} catch(Exception e) {
					if(!(e is SocketException)) {
						Logger.LogException(e);
					}
				}
				return Constants.PortNumber;
			} finally {
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Escapes a value for use between double quotes under the Windows command-line rule that
		/// backslashes are literal unless they precede a quote. A run of n backslashes before a
		/// quote becomes 2n+1, so the quote stays literal; trailing backslashes are doubled because
		/// the caller appends a closing quote. Example: a\"b becomes a\\\"b, and C:\dir\ becomes
		/// C:\dir\\.
		/// </summary>
		static string EscapeQuotedArgument(string value) {
			StringBuilder builder = new StringBuilder();
			int backslashes = 0;
			foreach(char c in value) {
				if(c == '\\') {
					backslashes++;
					continue;
				}
				if(c == '"') {
					builder.Append('\\', backslashes*2 + 1);
				} else {
					builder.Append('\\', backslashes);
				}
				builder.Append(c);
				backslashes = 0;
			}
			builder.Append('\\', backslashes*2);
			return builder.ToString();
		}

		/// <summary>
		/// Launches only when no live process exists; otherwise the running one is returned and
		/// every argument is ignored. Optional settings become flags only when given. The chosen
		/// port is stored before launch so that GetServerPortNumber reports it.
		/// </summary>
		public ServerProcess StartPrivateServer(string storage, string name, bool? creativeMode, bool steamNetworking,
			bool dornenorNetNetworking, string seed, float? worldSize, int? farmCount) {
			PrimeServer();
			if(_process == null) {
				String path = GetServerExecutablePath();

				if(!PathFacade.FileExists(path)) {
					throw new Exception("Failed to find server executable: " + path +
							".\n Head to http://wiki.game-support.example/Troubleshooting for more information.");
				}

				int port = PickFreeTcpPort();
				_portNumber = port;
				// The quoted executable path is repeated as the first token of the argument
				// string, ahead of the fixed private-server arguments.
				String arguments = "\"" + path + "\" " + Constants.ServerBinaryArgumentsPrivateServer + " --port=" + _portNumber;
				if(creativeMode != null) {
					arguments += " --creative=" + creativeMode.Value;
				}
				if(!name.IsNullOrEmpty()) {
					arguments += " --name=\"" + EscapeQuotedArgument(name) + "\"";
				}
				if(!storage.IsNullOrEmpty()) {
					arguments += " --storage=\"" + EscapeQuotedArgument(storage) + "\"";
				}
				if(steamNetworking) {
					arguments += " --steamNetworking";
				}

				if(dornenorNetNetworking) {
					arguments += " --dornenorNetAddress=\"" + GameContext.DornenorNetRelays.GenerateDornenorNetAddress() + "\"";
				}

				if(seed != null) {
					arguments += " --seed=\"" + EscapeQuotedArgument(seed) + "\"";
				}

				if(worldSize != null) {
					arguments += " --worldSize=" + worldSize;
				}

				if(farmCount != null) {
					arguments += " --farmCount=" + farmCount;
				}

				_process = FormExtensions.StartProcess(path, arguments, out IntPtr processHandle);
				// Only the raw handle returned alongside the Process is closed; the Process object
				// stays in _process for later checks.
				FormExtensions.CloseProcessHandle(processHandle);
				_shutDownOnExit = true;
			}
			return new ServerProcess(_process);
		}

		public int? GetServerPortNumber() {
			return _portNumber;
		}

		/// <summary>
		/// Clearing an exited process makes CheckPrivateServer report false and lets
		/// StartPrivateServer launch a new one.
		/// </summary>
		void PrimeServer() {
			if(_process != null) {
				if(_process.HasExited) {
					_process.Dispose();
					_process = null;
				}
			}
		}

		public bool CheckPrivateServer() {
			PrimeServer();
			return _process != null;
		}

		/// <summary>
		/// Same shutdown sequence as Dispose, except that failures while waiting are logged as
		/// unimportant.
		/// </summary>
		public void StopPrivateServer() {
			if(_process != null) {
				if(_shutDownOnExit) {
					try {
						if(!_process.HasExited) {
							_process.WaitForExit(10*1000);
						}
						if(!_process.HasExited) {
							_process.CloseMainWindow();
						}
						if(!_process.HasExited) {
							_process.WaitForExit(10*1000);
						}
					} catch (Exception e) {
						Logger.LogUnimportantException("Failed to wait for process shutdown", e);
					}
					try {
						if(!_process.HasExited) {
							_process.Kill();
						}
					}
					catch {
						// ignored
					}
				}

				_process.Dispose();
				_process = null;
			}
		}

		/// <summary>
		/// Picks the console or no-console server binary under the current directory. Replace
		/// changes only paths inside the client's debug output folder, pointing them at the
		/// matching server project's debug folder; any other path passes through unchanged.
		/// </summary>
		public String GetServerExecutablePath() {
			string path;
			if(Constants.ShowConsole) {
				path = PathFacade.Combine(PathFacade.EnvironmentCurrentDirectory, Constants.ServerBinaryPath);
				path = path.Replace("\\Dornenor\\Dornenor.Client\\bin\\Debug\\", "\\Dornenor\\Dornenor.Server\\bin\\Debug\\");
			} else {
				path = PathFacade.Combine(PathFacade.EnvironmentCurrentDirectory, Constants.ServerBinaryNoConsolePath);
				path = path.Replace("\\Dornenor\\Dornenor.Client\\bin\\Debug\\",
						"\\Dornenor\\Dornenor.Server.NoConsole\\bin\\Debug\\");
			}
			return path;
		}

		/// <summary>
		/// Reads a leading tag string and dispatches to the reader for that record layout. An
		/// unrecognized tag returns null, which GetServerCrashException treats as no usable log.
		/// </summary>
		public static string GetCrashException(Stream stream) {
			string version = stream.ReadString();
			if(version == "pbcl1lce4") {
				return GetCrashExceptionV4(stream);
			}
			if(version == "pbcl1lce5") {
				return GetCrashExceptionV5(stream);
			}
			if(version == "pbcl1lce6") {
				return GetCrashExceptionV6(stream);
			}
			return null;
		}

		/// <summary>
		/// The three layouts differ only in the number of log lines: three here, four in V5 and
		/// five in V6. Each reader consumes its strings in order and returns the last one read.
		/// </summary>
		static string GetCrashExceptionV4(Stream stream) {
			string exceptionType = stream.ReadString();
			string exceptionMessage = stream.ReadString();
			string logLine0 = stream.ReadString();
			string logLine1 = stream.ReadString();
			string logLine2 = stream.ReadString();
			string threadName = stream.ReadString();
			return threadName;
		}

		static string GetCrashExceptionV5(Stream stream) {
			string exceptionType = stream.ReadString();
			string exceptionMessage = stream.ReadString();
			string logLine0 = stream.ReadString();
			string logLine1 = stream.ReadString();
			string logLine2 = stream.ReadString();
			string logLine3 = stream.ReadString();
			string threadName = stream.ReadString();
			return threadName;
		}

		static string GetCrashExceptionV6(Stream stream) {
			string exceptionType = stream.ReadString();
			string exceptionMessage = stream.ReadString();
			string logLine0 = stream.ReadString();
			string logLine1 = stream.ReadString();
			string logLine2 = stream.ReadString();
			string logLine3 = stream.ReadString();
			string logLine4 = stream.ReadString();
			string threadName = stream.ReadString();
			return threadName;
		}

		/// <summary>
		/// First waits up to 2 s for a still-running server to exit. Returns e wrapped with
		/// crash-log text when the newest .crash file in the crashlogs folder is under 30 s old and
		/// yields a string. If any step throws, it returns e's message wrapping that error;
		/// otherwise it returns e unchanged.
		/// </summary>
		public Exception GetServerCrashException(Exception e) {
			try {
				if(_process != null && !_process.HasExited) {
					_process.WaitForExit(2*1000);
				}

				string crashLogsPath = PathFacade.Combine(
					PathFacade.GetDirectoryName(ClientContext.LocalServerManager.GetServerExecutablePath()),
					"crashlogs"
				);

				if(PathFacade.DirectoryExists(crashLogsPath)) {
					DirectoryInfo crashLogsDirectory = new DirectoryInfo(crashLogsPath);
					FileInfo[] fileInfoList = crashLogsDirectory.GetFiles("*.crash");
					if(fileInfoList.Length > 0) {
						FileInfo fileInfo = fileInfoList.OrderBy(x => x.LastWriteTimeUtc).Last();
						if(fileInfo != null) {
							if((DateTime.UtcNow - fileInfo.LastWriteTimeUtc).TotalSeconds < 30) {
								string crashException;
								using(FileStream fs = fileInfo.OpenRead()) {
									crashException = GetCrashException(fs);
								}
								if(crashException != null) {
									return new Exception(crashException, e);
								}
							}
						}
					}
				}
			} catch(Exception error) {
				return new Exception(e.Message, error);
			}
			return e;
		}
	}

	/// <summary>
	/// Shares one value among holders and runs the cleanup action once, when the count reaches
	/// zero. The creator holds the first reference. Example: new (1), Acquire (2), Release (1),
	/// Release (0: cleanup runs and Value resets to default); one more Release reaches -1 and
	/// throws.
	/// </summary>
	public class Refcnt<T> {
		public T Value {
			get;
			private set;
		}

		private int _refcount;
		private Action<T> _cleanup;

		public Refcnt(T value, Action<T> cleanup) {
			Value = value;
			_cleanup = cleanup;
			_refcount = 1;
		}

		/// <summary>
		/// A result of 1 or less means the count had already reached zero; the increment has still
		/// happened when this throws.
		/// </summary>
		public void Acquire() {
			int val = Interlocked.Increment(ref _refcount);
			if (val <= 1) {
				throw new Exception("Refcount out of range " + val);
			}
		}

		public void Release() {
			int val = Interlocked.Decrement(ref _refcount);
			if (val < 0) {
				throw new Exception("Refcount out of range " + val);
			}
			if (val > 0) {
				return;
			}
			// Only the call that moves the count to zero gets here, because Interlocked gives each
			// caller a distinct result.
			_cleanup(Value);
			Value = default(T);
			_cleanup = null;
		}
	}
}
