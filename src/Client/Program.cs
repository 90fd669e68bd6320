/*
 * Starts the client process and runs one DornenorGame on the calling thread until it exits. It
 * installs process-wide exception handlers, parses the command line and chooses whether to show a
 * console. It also marks the render thread, routes FNA log output to Logger, registers a console
 * control handler, applies optional OpenGL environment variables, logs a minimum-spec check and
 * switches to the invariant culture. The static _isclosing flag links the control handler to the
 * game, which polls it each Update. After the game ends, the client context is deinitialized, logs
 * are written and the process kills itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Plukit.Base;
using Plukit.Base.Logging;
using Dornenor.Auth;
using Dornenor.Core;
using Dornenor.Checks;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Modes;
using Dornenor.Trace;

namespace Dornenor.Client {
    /// <summary>
    /// Process entry for the client. It sets up logging, console, culture and graphics environment,
    /// then runs one DornenorGame until it exits.
    /// </summary>
    public static class Program {
        /// <summary>
        /// Kept in a static field so the delegate passed to the native control handler stays
        /// reachable while it is registered.
        /// </summary>
        private static ConsoleCtrlCHandler.HandlerRoutine _handler;
        private static bool _isclosing;

        /// <summary>
        /// Wraps the single string in a one-element argument array. It passes console as false, so
        /// console log writes are suppressed unless a console is requested.
        /// </summary>
        [STAThread]
        public static int MainDirect(string args) {
            return Program.RunGame(new[] {
                args
            }, false);
        }

        private static bool _consoleVisible;

        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int RunGame(string[] args) {
            return Program.RunGame(args, true);
        }

        private static int RunGame(string[] args, bool console) {
            try {
                // A failure to register the handlers is ignored so startup continues.
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
                Application.ThreadException += UnhandledThreadExceptionHandler;
            } catch {
            }

            try {
                CommandLineParser clp = new CommandLineParser(args);
                clp.DebugPrint();

                ImeModeSupport.Initialize(clp.BoolParameter("ime", false));
                // A console is opened when the "console" flag is set or any file matching
                // showconsole* is in the current directory. The flag defaults to true when a
                // debugger is attached.
                if (clp.BoolParameter("console", Debugger.IsAttached) ||
                    PathFacade.DirectoryGetFiles(PathFacade.EnvironmentCurrentDirectory, "showconsole*", SearchOption.TopDirectoryOnly).Length > 0) {
                    Constants.ShowConsoleClient = true;
                    Program.AllocConsole();
                } else if (!console) {
                    Logger.SuppressConsoleWrite = true;
                }

                StartupPath.SetupCurrentPath();
                // DornenorGame checks this mark in its callbacks, so the game must be created and
                // run on this same thread.
                MustBeOnRenderThread.MarkRenderThread();
                ThreadExtensions.Prioritize();
                VertexDrawableMinifier.ClrBugCreateArraySortHelperWorkaround();

                Logger.AppendContextDescriptor("assembly=Dornenor.Client;protocolVersion=" + Constants.MajorProtocolVersion + ";gameVersion=" + Properties.ContentRootVersion);
                Logger.AppendContextDescriptor("windowsBuild=" + Environment.OSVersion.VersionString + ";osLocale=" + Thread.CurrentThread.CurrentCulture.LCID);
                Logger.WriteLine("CTRL+C,CTRL+BREAK or suppress the application to exit");

                Microsoft.Xna.Framework.FNALoggerEXT.LogError = FNAError;
                Microsoft.Xna.Framework.FNALoggerEXT.LogWarn = FNAWarn;
                Microsoft.Xna.Framework.FNALoggerEXT.LogInfo = FNAInfo;

                _handler = ConsoleCtrlCheck;
                ConsoleCtrlCHandler.SetConsoleCtrlHandler(_handler, true);
                
                DpiHandler.SignalDpiAware();

                // These variables only take effect if they are set before the graphics device is
                // created, which happens later in DornenorGame.
                try {
                    if (clp.BoolParameter("gles", false)) {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                            Environment.SetEnvironmentVariable("FNA_OPENGL_FORCE_ES3", "1");
                            Environment.SetEnvironmentVariable("SDL_OPENGL_ES_DRIVER", "1");
                        }
                    }

                    if (clp.BoolParameter("glcore", false)) {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                            Environment.SetEnvironmentVariable("FNA_OPENGL_FORCE_CORE_PROFILE", "1");
                        }
                    }

                    if (clp.BoolParameter("disableLateSwapTear", false)) {
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
                            Environment.SetEnvironmentVariable("FNA_OPENGL_DISABLE_LATESWAPTEAR", "1");
                        }
                    }

                } catch (Exception e) {
                    Logger.LogException(e);
                }

                // The spec check result is only logged; it never stops startup.
                List<Entry> entries = new List<Entry>();
                string resultsStr;
                MinimumSpecs.Check(entries, out resultsStr);

                Logger.WriteLine(resultsStr);

                foreach (Entry e in entries) {
                    Logger.WriteLine(e.ToString());
                }

                // The invariant culture is set before the game is created, so formatting and
                // parsing during play do not depend on the OS locale.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;

                Loader.RegisterAssembly(Assembly.GetAssembly(typeof(GameContext)));

                // The using block disposes the game after Run returns. Kill then ends the process
                // immediately, so return 0 is reached only if Kill throws.
                using (DornenorGame game = new DornenorGame(() => _isclosing, clp)) {
                    game.Run();
                }

                ClientContext.Deinitialize(false);
                Logger.WriteLogs();
                
                try {
                    Process.GetCurrentProcess().Kill();
                } catch {
                }

                return 0;
            } catch (Exception e) {
                Program.AllocConsole();
                Logger.LogCriticalException("Unhandled exception in Dornenor.Client.Program.Main", e);
                Logger.WriteLogs();

                // Waits for a key only under a debugger, and not when the failure follows a
                // console close signal.
                if (!_isclosing) {
                    if (Debugger.IsAttached) {
                        Console.WriteLine();
                        Console.WriteLine("Press any key to close");
                        Console.ReadKey(true);
                    }
                }

                return -1;
            }
        }

        private static void FNAError(string obj) {
            Logger.WriteLine("FNAError> " + obj);
        }

        private static void FNAWarn(string obj) {
            Logger.WriteLine("FNAWarn> " + obj);
        }

        private static void FNAInfo(string obj) {
            Logger.WriteLine("FNAInfo> " + obj);
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void AllocConsole() {
            // The flag is set before the attempt, so a failed allocation is not retried.
            if (_consoleVisible) {
                return;
            }

            _consoleVisible = true;

            try {
                ConsoleHandler.AllocateConsole();
            } catch {
                // passthrough
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void UnhandledThreadExceptionHandler(object sender, ThreadExceptionEventArgs e) {
            Program.AllocConsole();

            try {
                Logger.LogCriticalException("UnhandledExceptionHandler", e.Exception);
                Logger.WriteLogs();
            } catch {
                Console.Error.WriteLine(e.Exception);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e) {
            try {
                Program.AllocConsole();

                // Non-Exception objects thrown from other code are logged as text.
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
        /// Sets the flag that DornenorGame polls so it can exit, then blocks this handler thread for
        /// 50 s. That gives the game loop time to shut down before the OS ends the process.
        /// Returning true marks the signal as handled.
        /// </summary>
        private static bool ConsoleCtrlCheck(ConsoleCtrlCHandler.CtrlTypes ctrlType) {
            _isclosing = true;

            Logger.WriteLine("Program being closed!");
            Thread.Sleep(50000);
            Logger.WriteLine("Timeout waiting for cleanup.");
            return true;
        }
    }
}
