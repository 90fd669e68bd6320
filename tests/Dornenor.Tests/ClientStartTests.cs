using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Dornenor.Client;
using Dornenor.Modes;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Dornenor.Client.exe as the README starts it: it joins a running server with -connect, and
    /// with -start it starts its own local server through LocalServerManager and joins that.
    /// </summary>
    public class ClientStartTests {
        private static void WaitForPlayer(Programs.Running client) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!Regex.IsMatch(client.Output, "Now controlling entity: [1-9]")) {
                Assert.True(watch.Elapsed.TotalSeconds < 120 && !client.HasExited, "the client never controlled its player:\n" + client.Output);
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>Started with no argument, the game loads the start menu and keeps running its loop.</summary>
        [Fact]
        public void ClientWithoutArgumentsReachesStartMenu() {
            Programs.EnterOut();
            MustBeOnRenderThread.MarkRenderThread();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            var game = new DornenorGame(() => false, new CommandLineParser(new string[0]));
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            object mode = null;
            for (var frame = 0; frame < 600; frame++) {
                game.RunOneFrame();
                mode = typeof(DornenorGame).GetField("_currentGameMode", flags).GetValue(game);
                if (mode is StartMenu && (bool)typeof(StartMenu).GetField("_loaded", flags).GetValue(mode)) break;
                System.Threading.Thread.Sleep(10);
            }
            Assert.IsType<StartMenu>(mode);
            Assert.True((bool)typeof(StartMenu).GetField("_loaded", flags).GetValue(mode));
        }

        [LiveFact]
        public void ClientConnectsToRunningServer() {
            var port = Programs.FreePort();
            var storage = "Test" + port;
            try {
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + port + " --storage=" + storage)) {
                    server.WaitFor("Listening on");
                    using (var client = new Programs.Running("Dornenor.Client.exe", "-disableSteam -connect 127.0.0.1:" + port)) {
                        WaitForPlayer(client);
                        server.WaitFor("Initializing player entity logic");
                    }
                }
            } finally {
                var world = Path.Combine(Programs.Root, "LocalContent", storage);
                if (Directory.Exists(world)) Directory.Delete(world, true);
            }
        }

        [LiveFact]
        public void ClientStartsLocalServerAndJoinsIt() {
            var storage = "Test" + Programs.FreePort();
            try {
                using (var client = new Programs.Running("Dornenor.Client.exe", "-disableSteam -start " + storage)) {
                    WaitForPlayer(client);
                    Assert.True(Directory.Exists(Path.Combine(Programs.Root, "LocalContent", storage)));
                }
            } finally {
                var world = Path.Combine(Programs.Root, "LocalContent", storage);
                if (Directory.Exists(world)) Directory.Delete(world, true);
            }
        }
    }
}
