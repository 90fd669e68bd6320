/*
 * Shared helpers for the test suite: locating the repository root and its out/ folder, picking a
 * free loopback port, polling until something arrives, and running a built program under Mono
 * while collecting its output. The assembly attribute turns off parallel test runs. Tests change
 * the process's current directory, set a static port and rewrite a shared content config, so
 * running them in parallel would let them interfere. Running starts its process in the constructor
 * and gathers stdout and stderr into one buffer under a lock. Dispose kills the process if it is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dornenor.Tests {
    /// <summary>
    /// The three programs as the README starts them: built into out/ beside content_root.txt and
    /// run under Mono from there.
    /// </summary>
    internal static class Programs {
        /// <summary>
        /// Computed once, when the class is first used, and every other path here is built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Out = Path.Combine(Root, "out");

        private static string FindRoot() {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Dornenor.sln"))) dir = dir.Parent;
            if (dir == null) throw new InvalidOperationException("Dornenor.sln not found above the tests");
            return dir.FullName;
        }

        /// <summary>The game reads ./content_root.txt, so in-process code runs from out/ like the programs.</summary>
        public static void EnterOut() {
            Directory.SetCurrentDirectory(Out);
        }

        public static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped before the port is returned, so the port is only known to be
            // free at that moment.
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Calls pump (if one is given) and then poll every 5 ms until poll returns non-null, and
        /// throws TimeoutException after 120 seconds; the class constraint is what lets null mean
        /// "not yet".
        /// </summary>
        public static T WaitFor<T>(Func<T> poll, Action pump = null) where T : class {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(120)) {
                if (pump != null) pump();
                var result = poll();
                if (result != null) return result;
                Thread.Sleep(5);
            }
            throw new TimeoutException("Nothing arrived");
        }

        public sealed class Running : IDisposable {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();

            /// <param name="environment">More environment variables for the program (e.g. libfaketime's LD_PRELOAD and FAKETIME).</param>
            public Running(string exe, string arguments, System.Collections.Generic.IDictionary<string, string> environment = null) {
                var info = new ProcessStartInfo("mono", "--debug " + exe + " " + arguments) {
                    WorkingDirectory = Out,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // MONO_IOMAP=all makes Mono map file paths case-insensitively and accept
                // backslashes, for every program started here.
                info.EnvironmentVariables["MONO_IOMAP"] = "all";
                if (environment != null) foreach (var pair in environment) info.EnvironmentVariables[pair.Key] = pair.Value;
                _process = new Process { StartInfo = info };
                // Both streams append to the same builder under its lock because the handlers run
                // on other threads; e.Data is null at end of stream, which adds an empty line.
                _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public string Output {
                get { lock (_output) return _output.ToString(); }
            }

            public bool HasExited {
                get { return _process.HasExited; }
            }

            /// <summary>Waits until the output holds the text; fails with the output if the program ends first.</summary>
            public void WaitFor(string text, int seconds = 120) {
                var watch = Stopwatch.StartNew();
                while (watch.Elapsed.TotalSeconds < seconds) {
                    if (Output.Contains(text)) return;
                    // After the process ends, WaitForExit with no timeout also waits for the
                    // redirected output to drain, so the last lines are checked before giving up.
                    if (_process.HasExited && !Output.Contains(text)) {
                        _process.WaitForExit();
                        if (!Output.Contains(text)) break;
                    }
                    System.Threading.Thread.Sleep(50);
                }
                // Reached on timeout or on early exit, and the failure message carries the whole
                // output.
                Assert.True(Output.Contains(text), "'" + text + "' never came:\n" + Output);
            }

            public void Dispose() {
                if (!_process.HasExited) {
                    _process.Kill();
                }
                // Waits at most 10 seconds for the process to end, whether it was killed or had
                // already exited.
                _process.WaitForExit(10000);
            }
        }
    }
}
