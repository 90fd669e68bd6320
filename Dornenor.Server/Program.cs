using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Plukit.Base;
using Plukit.Base.Logging;
using Dornenor.Core;
using Dornenor.Data;

namespace Dornenor.Server {
    /// <summary>
    /// Process entry for Dornenor.Server.exe and Dornenor.Server.NoConsole.exe. It reads the
    /// arguments LocalServerManager passes (--local --port= --name= --storage= --creative= --seed=
    /// --worldSize= --farmCount= --steamNetworking --dornenorNetAddress=), sets up the server
    /// context, then runs one ServerMainLoop fed by a NetworkDataServer until the process is told
    /// to stop.
    /// </summary>
    public static class Program {
        private static ConsoleCtrlCHandler.HandlerRoutine _handler;
        private static volatile bool _isclosing;

        public static int Main(string[] args) {
            try {
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            } catch {
            }

            try {
#if NOCONSOLE
                Logger.SuppressConsoleWrite = true;
#endif
                CommandLineParser clp = new CommandLineParser(args);
                clp.DebugPrint();

                // content_root.txt and the logs sit beside the programs. LocalServerManager starts
                // the server in that folder already; this makes a start from elsewhere the same.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // Number and date formatting inside the game must not depend on the OS locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

                Logger.AppendContextDescriptor("assembly=Dornenor.Server;protocolVersion=" + Constants.MajorProtocolVersion + ";gameVersion=" + Properties.ContentRootVersion);
                Logger.WriteLine("CTRL+C or CTRL+BREAK to stop the server");

                // Kept in a static field so the collector cannot take it while it is registered.
                _handler = ConsoleCtrlCheck;
                ConsoleCtrlCHandler.SetConsoleCtrlHandler(_handler, true);

                bool isLocal = clp.BoolParameter("local", false);
                bool steamNetworking = clp.BoolParameter("steamNetworking", false);
                string value;
                if (clp.Parameters.TryGetValue("port", out value)) {
                    Constants.PortNumber = int.Parse(value, CultureInfo.InvariantCulture);
                }
                string name = clp.Parameters.TryGetValue("name", out value) ? value : null;
                string storage = clp.Parameters.TryGetValue("storage", out value) ? value : null;
                string seed = clp.Parameters.TryGetValue("seed", out value) ? value : null;
                string dornenorNetAddress = clp.Parameters.TryGetValue("dornenorNetAddress", out value) ? value : null;
                bool? creative = clp.Parameters.ContainsKey("creative") ? clp.BoolParameter("creative", false) : (bool?)null;
                float? worldSize = clp.Parameters.TryGetValue("worldSize", out value) ? float.Parse(value, CultureInfo.InvariantCulture) : (float?)null;
                int? farmCount = clp.Parameters.TryGetValue("farmCount", out value) ? int.Parse(value, CultureInfo.InvariantCulture) : (int?)null;

                Loader.RegisterAssembly(Assembly.GetAssembly(typeof(GameContext)));
                ServerContext.Initialize(true, false, storage);
                Allocator.SetMode(true);

                // A local server listens on the loopback interface only. It listens before the world
                // loads: a client that started it connects after a fixed 3 s
                // (DornenorGame.StartSinglePlayerImmediate), and its connection waits in the queue.
                NetworkDataServer network = new NetworkDataServer(isLocal, steamNetworking, dornenorNetAddress, null);
                network.Start();
                ServerMainLoop loop = new ServerMainLoop(creative, name, null, seed, isLocal, 0, null, worldSize, farmCount, dornenorNetAddress, steamNetworking);

                bool hadConnection = false;
                DateTime emptySince = DateTime.UtcNow;
                try {
                    while (!_isclosing) {
                        network.Update();
                        while (true) {
                            bool p2pConnection;
                            DataConnection connection = network.FetchNewConnection(out p2pConnection);
                            if (connection == null) {
                                break;
                            }
                            loop.Connect(connection, p2pConnection);
                        }

                        // Update saves the universe settings and the clock on its own schedule.
                        if (!loop.Update()) {
                            Thread.Sleep(1);
                        }

                        // A local server belongs to one client: once its players have left for a
                        // few seconds it saves and exits, which is what LocalServerManager waits
                        // for before it kills the process.
                        if (loop.GetConnectionCount() > 0) {
                            hadConnection = true;
                            emptySince = DateTime.UtcNow;
                        } else if (isLocal && hadConnection && (DateTime.UtcNow - emptySince).TotalSeconds > 5) {
                            Logger.WriteLine("Last player left the local server, stopping.");
                            break;
                        }
                    }
                } finally {
                    network.Dispose();
                    // Dispose writes the world, the clock and the universe settings.
                    loop.Dispose();
                    ServerContext.Deinitialize();
                }

                Logger.WriteLine("Server stopped.");
                Logger.WriteLogs();
                // Threads still running must not keep the process alive.
                Environment.Exit(0);
                return 0;
            } catch (Exception e) {
                Logger.LogCriticalException("Unhandled exception in Dornenor.Server.Program.Main", e);
                Logger.WriteLogs();
                Environment.Exit(-1);
                return -1;
            }
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e) {
            try {
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null) {
                    Logger.LogCriticalException("UnhandledExceptionHandler", ex);
                } else {
                    Logger.WriteLine("UnhandledExceptionHandler.obj:" + e.ExceptionObject);
                }

                Logger.WriteLogs();
            } catch {
                Console.Error.WriteLine(e.ExceptionObject);
            }
        }

        /// <summary>
        /// Sets the flag the main loop polls; the loop then saves and the process exits. Returning
        /// true marks the signal as handled so the process is not ended before the save.
        /// </summary>
        private static bool ConsoleCtrlCheck(ConsoleCtrlCHandler.CtrlTypes ctrlType) {
            _isclosing = true;
            Logger.WriteLine("Server being closed!");
            return true;
        }
    }
}
