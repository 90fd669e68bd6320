/*
 * Runs the built server, and in one test the game client inside the test process, to check three
 * behaviours end to end. The kick test drives two JoinedClient instances against one server and
 * polls the guest's connection until it reports closed. The mod test compiles a small IModHookV4
 * class at run time into out/ and starts the server twice, changing the content block list between
 * the runs. Its finally block restores the block list and deletes the mod and the world. The
 * screens test joins an in-process DornenorGame to a server and reaches private fields by
 * reflection. It then wraps the overlay's main frame in KeptFrame so it can record every script,
 * and opens each screen in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dornenor.Auth;
using Dornenor.Browser;
using Dornenor.Client;
using Dornenor.Logic;
using Dornenor.Modes;
using Dornenor.Rendering;
using Dornenor.Data;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The client's screens, mods that Loader loads from the working folder, and /kick.
    /// </summary>
    public class ScreensModsTests {
        /// <summary>/kick: the server sends the kicked player the reason and ends its connection, even when that client keeps it open; it leaves /players.</summary>
        [LiveFact]
        public void KickEndsTheKickedPlayersConnection() {
            using (var host = new JoinedClient()) {
                using (var guest = new JoinedClient(host, "Guest")) {
                    // The host enables cheats before using /kick, and the first element of each
                    // reply is its response key.
                    Assert.Equal("commands.enablecheats.success", host.Command("/enablecheats")[0]);
                    // For /players the player names are in the reply's second element, so Guest
                    // must be listed there before the kick.
                    Assert.Contains("Guest", host.Command("/players")[1]);
                    // A successful kick replies with the success key followed by the kicked
                    // player's name.
                    Assert.Equal(new[] { "commands.kick.success", "Guest" }, host.Command("/kick Guest"));
                    // The guest learns the reason from the error string of a Disconnect packet.
                    Assert.Contains("kicked", guest.NextOf(DataPacketKind.Disconnect).Blob.GetString("error"));
                    // Keeps reading and recycling whatever still reaches the guest until Closed()
                    // reports true; the guest is returned only as a non-null signal for WaitFor.
                    Programs.WaitFor(() => {
                        var packet = guest.Connection.Read();
                        if (packet != null) packet.Recycle();
                        return guest.Connection.Closed() ? guest : null;
                    });
                    // After the connection has closed, the guest must be gone from the player
                    // list.
                    Assert.DoesNotContain("Guest", host.Command("/players")[1]);
                }
            }
        }

        /// <summary>A mod as a player installs it: its assembly, renamed *.mod, in the working folder (out/).</summary>
        private static string CompileMod(string name) {
            // Each hook that matters prints the mod's name and the hook name to the console, which
            // is how the server's output shows that a hook ran. UniverseUpdateBefore prints only
            // on its first call, because _updated is set after it.
            var source = "using System; using Plukit.Base; using Dornenor.Items; using Dornenor.Logic; using Dornenor.Modding; using Dornenor.Tiles;\n" +
                "public class " + name + " : IModHookV4 {\n" +
                "  private bool _updated;\n" +
                "  public void GameContextInitializeInit() { Console.WriteLine(\"" + name + ": GameContextInitializeInit\"); }\n" +
                "  public void UniverseUpdateBefore(Universe universe, Timestep step) { if (!_updated) Console.WriteLine(\"" + name + ": UniverseUpdateBefore\"); _updated = true; }\n" +
                "  public void GameContextInitializeBefore() {} public void GameContextInitializeAfter() {} public void GameContextDeinitialize() {}\n" +
                "  public void GameContextReloadBefore() {} public void GameContextReloadAfter() {} public void UniverseUpdateAfter() {}\n" +
                "  public void ClientContextInitializeInit() {} public void ClientContextInitializeBefore() {} public void ClientContextInitializeAfter() {}\n" +
                "  public void ClientContextDeinitialize() {} public void ClientContextReloadBefore() {} public void ClientContextReloadAfter() {}\n" +
                "  public void CleanupOldSession() {} public void Dispose() {}\n" +
                "  public bool CanPlaceTile(Entity e, Vector3I l, Tile t, TileAccessFlags f) { return true; }\n" +
                "  public bool CanReplaceTile(Entity e, Vector3I l, Tile t, TileAccessFlags f) { return true; }\n" +
                "  public bool CanRemoveTile(Entity e, Vector3I l, TileAccessFlags f) { return true; }\n" +
                "  public bool CanInteractWithTile(Entity e, Vector3F l, Tile t) { return true; }\n" +
                "  public bool CanInteractWithEntity(Entity e, Entity l) { return true; }\n" +
                "}\n";
            // The assembly is written straight into out/ with the .mod extension instead of .dll.
            var path = Path.Combine(Programs.Out, name + ".mod");
            // References System plus the Dornenor and Plukit.Base assemblies from out/, the same
            // files the server runs with.
            var options = new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll", Path.Combine(Programs.Out, "Dornenor.dll"), Path.Combine(Programs.Out, "Plukit.Base.dll") }, path);
            using (var compiler = new Microsoft.CSharp.CSharpCodeProvider()) {
                var result = compiler.CompileAssemblyFromSource(options, source);
                // Any compile error fails the test, with the compiler's output lines as the
                // message.
                Assert.False(result.Errors.HasErrors, string.Join("\n", result.Output.Cast<string>()));
            }
            return path;
        }

        /// <summary>Mods: the server loads a *.mod of its working folder and calls its IModHookV4; once modblocklist.config names it, it is not loaded.</summary>
        [LiveFact]
        public void ModHookIsCalledUntilTheBlockListNamesIt() {
            // The free port number only serves as a suffix that makes the class name, the file
            // name and the world storage unique for this run.
            var name = "ModHook" + Programs.FreePort();
            var mod = CompileMod(name);
            var blocklist = Path.Combine(Programs.Root, "content", "modblocklist.config");
            // The current block list is saved so that finally can write it back whatever happens.
            var original = File.ReadAllText(blocklist);
            try {
                // Each server run gets its own free port and uses the mod's name as its storage.
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + Programs.FreePort() + " --storage=" + name)) {
                    // The init hook is awaited first and then the first universe update, so both
                    // kinds of hook are shown to run.
                    server.WaitFor(name + ": GameContextInitializeInit");
                    server.WaitFor(name + ": UniverseUpdateBefore");
                }
                // Names the mod's file under dlls, after which the second server must print
                // nothing from it.
                File.WriteAllText(blocklist, "{ \"dlls\": [ \"" + name + ".mod\" ] }");
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + Programs.FreePort() + " --storage=" + name)) {
                    // Listening on shows the server is up, and at that point no line from the mod
                    // may be in its output.
                    server.WaitFor("Listening on");
                    Assert.DoesNotContain(name + ":", server.Output);
                }
            } finally {
                File.WriteAllText(blocklist, original);
                File.Delete(mod);
                JoinedClient.DeleteWorld(name);
            }
        }

        /// <summary>The overlay page's main frame as the game holds it: keeps each script the game runs in it, and hands it on.</summary>
        private sealed class KeptFrame : CefSharp.IFrame {
            /// <summary>
            /// The wrapped frame, to which every member forwards.
            /// </summary>
            private readonly CefSharp.IFrame _frame;
            /// <summary>
            /// Scripts in the order they were sent; the screens test clears the list before each
            /// screen.
            /// </summary>
            public readonly List<string> Scripts = new List<string>();

            public KeptFrame(CefSharp.IFrame frame) {
                _frame = frame;
            }

            public string Url => _frame.Url;

            public void LoadUrl(string url) {
                _frame.LoadUrl(url);
            }

            public void ExecuteJavaScriptAsync(string code) {
                // The script is recorded before it is forwarded, so it is in the list even if the
                // forwarded call throws.
                Scripts.Add(code);
                _frame.ExecuteJavaScriptAsync(code);
            }

            public void EvaluateScriptAsyncReceiver(string script, CefSharp.JavascriptResponseReceiver receiver) {
                // Evaluated scripts are recorded the same way as executed ones, so both kinds of
                // page call count.
                Scripts.Add(script);
                _frame.EvaluateScriptAsyncReceiver(script, receiver);
            }
        }

        /// <summary>
        /// Screens job: a client (Dornenor.Client's game, run in this process on this thread so the
        /// test can act as its input) joins a running server; then what the inventory key does
        /// (UserInput: GameMenu.ShowActive on the render thread) opens the inventory, each other screen
        /// sends the overlay page its own open call, and the client goes on without landing on the
        /// error screen.
        /// </summary>
        [LiveFact]
        public void InventoryAndTheOtherScreensOpenInAJoinedClient() {
            var port = Programs.FreePort();
            // The storage is named after the port so that finally deletes only this run's world.
            var storage = "Test" + port;
            try {
                using (var server = new Programs.Running("Dornenor.Server.exe", "--local --port=" + port + " --storage=" + storage)) {
                    server.WaitFor("Listening on");
                    // Switches to out/ before any game code runs, so the game finds
                    // ./content_root.txt.
                    Programs.EnterOut();
                    // This test thread is marked as the render thread, since the frames and
                    // GameMenu.ShowActive run on it.
                    MustBeOnRenderThread.MarkRenderThread();
                    Loader.RegisterAssembly(typeof(GameContext).Assembly);
                    // A program starts Cef once: a game run earlier in this test process left it started (this one does too, see finally).
                    CefSharp.Cef.Shutdown();
                    // The command line is built as the client would parse it, pointing -connect at
                    // the test server.
                    var game = new DornenorGame(() => false, new CommandLineParser(new[] { "-disableSteam", "-connect", "127.0.0.1:" + port }));
                    var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                    // The private _currentGameMode is read afresh on each call, since the game
                    // changes modes while it joins.
                    Func<object> mode = () => typeof(DornenorGame).GetField("_currentGameMode", flags).GetValue(game);
                    // Returns NullEntityId until the mode is a ClientMainLoop whose controller has
                    // an entity, and that entity marks the join as done.
                    Func<EntityId> controlled = () => {
                        var loop = mode() as ClientMainLoop;
                        if (loop == null) return EntityId.NullEntityId;
                        return ((EntityControllerDriver)typeof(ClientMainLoop).GetField("_controller", flags).GetValue(loop)).ControlledEntityId;
                    };
                    // Ten frames with a 10 ms pause after each, about 100 ms, so queued work and
                    // page calls go through before anything is checked.
                    Action frames = () => {
                        for (var frame = 0; frame < 10; frame++) {
                            game.RunOneFrame();
                            Thread.Sleep(10);
                        }
                    };
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // Runs frames until the player controls an entity, and fails after 120 seconds
                    // or as soon as the mode becomes the error screen.
                    while (controlled().IsNull()) {
                        Assert.True(watch.Elapsed.TotalSeconds < 120, "never joined: " + mode());
                        Assert.IsNotType<ErrorScreen>(mode());
                        game.RunOneFrame();
                        Thread.Sleep(10);
                    }
                    frames();
                    // The page calls reach the overlay page's main frame (BrowserRenderSurface.CallFunction).
                    var surface = typeof(WebOverlayRenderer).GetField("_surface", flags).GetValue(ClientContext.WebOverlayRenderer);
                    var mainFrame = typeof(BrowserRenderSurface).GetField("_browserMainFrame", flags);
                    var page = new KeptFrame((CefSharp.IFrame)mainFrame.GetValue(surface));
                    // Swaps the wrapper in as the surface's main frame, so every later page call
                    // is recorded.
                    mainFrame.SetValue(surface, page);
                    // A call counts as sent when some recorded script starts with stxl., then the
                    // call name, then an opening parenthesis.
                    Action<string> sent = call => Assert.Contains(page.Scripts, script => script.StartsWith("stxl." + call + "("));
                    var overlay = ClientContext.OverlayController;
                    overlay.GameMenu.ShowActive();
                    frames();
                    // Opening the inventory must leave the game in its main loop rather than on
                    // another mode.
                    Assert.IsType<ClientMainLoop>(mode());
                    Assert.True(overlay.GameMenu.IsOpen());
                    sent("openInventory");

                    // The other screens that keys and server effects open, each then closed as Esc closes them.
                    var swap = typeof(InGameMenuController).GetMethod("SwapActiveGameMenu", flags);
                    // Each entry pairs the page function the screen must call with the action that
                    // opens the screen.
                    var screens = new (string Call, Action Open)[] {
                        ("openCollections", () => swap.Invoke(overlay.GameMenu, new object[] { "{ to: \"Collections\", from: \"Inventory\" }" })),
                        ("openRecipeBook", () => swap.Invoke(overlay.GameMenu, new object[] { "{ to: \"CraftBook\", from: \"Collections\" }" })),
                        ("openInventory", () => overlay.GameMenu.ShowInventory()), ("openQuestJournal", () => overlay.QuestLog.Show()),
                        ("showEscapeMenu", () => overlay.EscapeMenu.Show(false)), ("showOptions", () => overlay.Options.Show()),
                        ("openPlayerList", () => overlay.PlayerList.Show()), ("showChatInput", () => overlay.Chat.Show(true)),
                        ("openMailbox", () => overlay.Mailbox.Show()), ("openShippingCatalogue", () => overlay.ShippingCatalogue.Show()),
                        ("openCharacterCreator", () => overlay.CharacterCreator.Show(false)), ("openCalendar", () => overlay.CalendarController.Show()),
                        ("openWardrobe", () => overlay.Wardrobe.Show()), ("openGuidesMenu", () => overlay.GuidesMenuController.Show()),
                        ("openDialogueOptions", () => overlay.DialogueOptions.ShowDialogueOptions()), ("openFishing", () => overlay.Fishing.Show()),
                        ("showNightTransition", () => overlay.Interruptions.ShowNightTransition()),
                    };
                    foreach (var screen in screens) {
                        // Clearing first means each check sees only what this screen sent;
                        // overlay.Hide then closes the screen before the next one opens.
                        page.Scripts.Clear();
                        screen.Open();
                        frames();
                        sent(screen.Call);
                        overlay.Hide();
                        Assert.IsType<ClientMainLoop>(mode());
                    }
                }
            } finally {
                CefSharp.Cef.Shutdown();
                // The world folder is removed whether the test passed or failed.
                JoinedClient.DeleteWorld(storage);
            }
        }

    }
}
