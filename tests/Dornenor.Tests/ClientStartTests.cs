using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Dornenor.Auth;
using Dornenor.Client;
using Dornenor.Data;
using Dornenor.Logic;
using Dornenor.Modes;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Dornenor.Client.exe as the README starts it: it joins a running server with -connect, and
    /// with -start it starts its own local server through LocalServerManager and joins that.
    /// Their collection runs with parallelization off: the client connects to the server it started
    /// after a fixed 3 s (DornenorGame.StartSinglePlayerImmediate), not far from the time a server takes to listen.
    /// </summary>
    [Collection(nameof(ClientStartTests))]
    public class ClientStartTests {
        /// <param name="step">Run while waiting, e.g. another player's avatar step.</param>
        internal static void WaitForPlayer(Programs.Running client, Action step = null) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!Regex.IsMatch(client.Output, "Now controlling entity: [1-9]")) {
                Assert.True(watch.Elapsed.TotalSeconds < 120 && !client.HasExited, "the client never controlled its player:\n" + client.Output);
                if (step != null) step();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>A language line with a dash between two placeholders keeps both of them.</summary>
        [Fact]
        public void LanguageLineKeepsEveryPlaceholder() {
            Dornenor.Collections.Pair<string, string> entry;
            Assert.True(new Dornenor.Translation.LangFileParser().ParseLine("calendar.range=Day {0} - {1}", out entry));
            Assert.Equal("Day {0} - {1}", entry.B);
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

        /// <summary>Ends the local server the client started for the world (by its id): a --local server whose player never joined never ends.</summary>
        private static void EndServer(string storage) {
            foreach (var dir in Directory.GetDirectories("/proc")) {
                int id;
                string line;
                if (!int.TryParse(Path.GetFileName(dir), out id)) continue;
                try {
                    line = File.ReadAllText(Path.Combine(dir, "cmdline"));
                } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                    continue;
                }
                if (!line.Contains("Dornenor.Server") || !line.Contains("\0--storage=" + storage + "\0")) continue;
                try {
                    using (var server = Process.GetProcessById(id)) server.Kill();
                } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) {
                    // It ended meanwhile.
                }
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
                EndServer(storage);
                // The local server saves the world and stops once its player has gone: deleting races that save.
                var world = Path.Combine(Programs.Root, "LocalContent", storage);
                Programs.WaitFor(() => {
                    try {
                        if (Directory.Exists(world)) Directory.Delete(world, true);
                        return "";
                    } catch (IOException) {
                        System.Threading.Thread.Sleep(500);
                        return null;
                    }
                });
            }
        }

        /// <summary>
        /// The client beside another player at play: a second player (signed in as JoinedClient is, made an
        /// operator by the world's owner) says a line, places a clay block and digs it out with the shovel, and
        /// a night passes. The client draws that player's effects and sounds and the night overlay, and stays
        /// in the world: still running, no critical exception, its player still on the server.
        /// </summary>
        [LiveFact]
        public void ClientStaysInTheWorldBesideAnotherPlayer() {
            const string clay = "dornenor.tile.block.Clay", shovel = "dornenor.item.tool.Shovel";
            using (var world = new LivingWorld()) {
                var player = world.Client;
                player.Send("Hello there!");
                var block = player.Place(clay, player.Ground(2));
                AnimalTests.Hold(player, "/spawnitem " + shovel, shovel);
                player.Subscribe(block);
                // The block is dug out; its placer coming back is WorldChangeTests' job (here another player stands beside it).
                VillageGrowthTests.Dig(player, block);
                Assert.Equal("commands.advanceTime.success", player.Command("/advanceTime 24")[0]);
                // The client gets the night transition as this player does, then shows its overlay.
                for (var night = false; !night; ) {
                    var packet = player.Next();
                    night = packet.Kind == DataPacketKind.InterruptionUpdate && packet.Blob.GetBool("transition");
                    packet.Recycle();
                }
                var watch = Stopwatch.StartNew();
                player.Until(() => watch.Elapsed.TotalSeconds > 5, "the client through the night");
                player.Wake();
                Assert.False(world.Beside.HasExited || world.Beside.Output.Contains("Critical exception"), world.Beside.Output);
                Assert.Contains("<Guest>Hello there!", world.Beside.Output);
                string name;
                using (var auth = new ClientAuth(Programs.Root)) name = auth.Username;
                // The owner has left: the client's player and this one are the server's players.
                var players = player.Command("/players")[1].Split(new[] { ", " }, StringSplitOptions.None);
                Assert.Equal(new[] { "Guest", name }.OrderBy(n => n), players.OrderBy(n => n));
            }
        }
    }

    [CollectionDefinition(nameof(ClientStartTests), DisableParallelization = true)]
    public class ClientStartTestsAlone { }
}
