using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One cheating player on a --seed=1 world, shared by the building and debug tool tests: each works on its own patch of ground around the spawn.</summary>
    public sealed class BuildingToolsWorld : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>
    /// Building and debug tools, live: the player takes the tool (/spawnitem), aims at tiles and presses
    /// Main or Alt as the AvatarUpdate packet carries them; a settings page's save goes out as the
    /// updateBuildTool extended action its controller queues. Results are read with /tileAt, from the
    /// player's notifications and effects, and from the inventory the server sends.
    /// </summary>
    public abstract class ToolTests {
        protected const string ClayTile = "dornenor.tile.block.Clay", Dirt = "dornenor.tile.dirt.Dirt", Sky = "dornenor.tile.Sky";
        protected static readonly Vector3I Up = new Vector3I(0, 1, 0);
        internal readonly JoinedClient _c;

        internal ToolTests(BuildingToolsWorld world) { _c = world.Client; }

        /// <summary>Gives the item unless the player has one (matched by code or kind) and takes it in hand.</summary>
        protected void Take(string item, string match) {
            if (_c.SlotOf(match) < 0) Assert.Equal("commands.spawnItem.success", _c.Command("/spawnitem " + item)[0]);
            Hold(() => _c.SlotOf(match), match);
        }

        protected void Hold(Func<int> find, string what) {
            _c.Until(() => find() >= 0, what);
            _c.Slot = find();
        }

        protected void Use(Vector3I at, ControlAxis axis = ControlAxis.Main) {
            _c.Aim(at);
            _c.Click(axis);
        }

        /// <summary>Waits (up to 30 s) for the tile at the position to be of the code.</summary>
        protected void Expect(string code, Vector3I at) {
            var watch = Stopwatch.StartNew();
            while (_c.TileAt(at) != code && watch.Elapsed.TotalSeconds < 30) System.Threading.Thread.Sleep(200);
            Assert.Equal(code, _c.TileAt(at));
        }

        /// <summary>A clay block on the ground (dx, dz) from the feet, with more stacked on it up to the height (as JoinedClient.Place); returns the top one.</summary>
        protected Vector3I Clay(int dx, int dz, int height = 1, string tile = ClayTile) {
            var at = _c.Ground(dx, dz);
            for (var i = 0; i < height; i++) {
                Assert.Equal("commands.spawnTile.success", _c.Command("/spawntile " + tile)[0]);
                Hold(() => _c.SlotOf(tile), tile + " placer");
                _c.Aim(at);
                _c.Idle();
                _c.Click(ControlAxis.Main);
                _c.Until(() => _c.SlotOf(tile) < 0, tile + " placed");
                _c.Idle();
                at += Up;
            }
            return at;
        }

        /// <summary>Alt: the tool's settings action shows its page (the effect reaches the client); then the page's save, as its controller queues it.</summary>
        protected void Settings(string effect, params object[] values) {
            _c.Click(ControlAxis.Alt);
            _c.Until(() => _c.Player.FetchBlob("effects").ToString().Contains(effect), effect);
            var save = BlobAllocator.Blob(true);
            save.SetString("action", "updateBuildTool");
            for (var i = 0; i < values.Length; i += 2) {
                if (values[i + 1] is bool) save.SetBool((string)values[i], (bool)values[i + 1]);
                else save.SetLong((string)values[i], (int)values[i + 1]);
            }
            _c.Avatar(save);
            Blob.Deallocate(ref save);
        }

    }

    /// <summary>The building tools (box placer and deleter, sphere, line, face extruder, measuring tape) on one server.</summary>
    public class BuildingToolsTests : ToolTests, IClassFixture<BuildingToolsWorld> {
        public BuildingToolsTests(BuildingToolsWorld world) : base(world) { }

        /// <summary>Box placer: two corners (a clay pillar's top and the ground) give a hollow box of clay; after the settings page saves hollow off, the next box is solid.</summary>
        [LiveFact]
        public void BoxPlacerBuildsHollowThenSolidBox() {
            var top = Clay(-11, -11, 3);
            var ground = _c.Ground(-9, -9);
            Take("dornenor.item.tool.BoxPlacer", "dornenor.item.tool.BoxPlacer");
            Use(top);
            Use(ground);
            Expect(ClayTile, new Vector3I(top.X + 2, top.Y, top.Z));
            Expect(Sky, new Vector3I(top.X + 1, top.Y - 1, top.Z + 1));

            Take("dornenor.item.tool.BoxPlacer", "dornenor.item.tool.BoxPlacer");
            Settings("dornenor.effect.ShowBoxPlacerSettings", "destructive", false, "hollow", false);
            top = Clay(-7, -11, 3);
            ground = _c.Ground(-5, -9);
            Take("dornenor.item.tool.BoxPlacer", "dornenor.item.tool.BoxPlacer");
            Use(top);
            Use(ground);
            Expect(ClayTile, new Vector3I(top.X + 1, top.Y - 1, top.Z + 1));
        }

        /// <summary>Box deleter: Main on two clay blocks empties the box between them.</summary>
        [LiveFact]
        public void BoxDeleterEmptiesTheBox() {
            var one = Clay(5, -13);
            var two = Clay(6, -13);
            Take("dornenor.item.tool.BoxDeleter", "dornenor.item.tool.BoxDeleter");
            Use(one);
            Use(two);
            Expect(Sky, one);
            Expect(Sky, two);
        }

        /// <summary>Sphere placer: a solid sphere of radius 3 of the clicked clay; saved at radius 2, the next one reaches one tile less far.</summary>
        [LiveFact]
        public void SpherePlacerRadiusFollowsItsSettings() {
            var centre = Clay(-7, -6);
            Take("dornenor.item.tool.SpherePlacer", "dornenor.item.tool.SpherePlacer");
            Use(centre);
            Expect(ClayTile, centre + Up + Up);
            Settings("dornenor.effect.ShowSpherePlacerSettings", "destructive", false, "hollow", false, "radius", 2);
            centre = Clay(-12, 1);
            Take("dornenor.item.tool.SpherePlacer", "dornenor.item.tool.SpherePlacer");
            Use(centre);
            Expect(ClayTile, centre + Up);
            Expect(Sky, centre + Up + Up);
        }

        /// <summary>Line placer: a line of the first clicked tile's clay to the second, passing by the dirt block on its way; saved destructive, the next line replaces such a block.</summary>
        [LiveFact]
        public void LinePlacerGoesDestructiveAfterSave() {
            var start = Clay(1, -9);
            var dirt = Clay(3, -9, 1, Dirt);
            var end = Clay(4, -9);
            Take("dornenor.item.tool.LinePlacer", "dornenor.item.tool.LinePlacer");
            Use(start);
            Use(end);
            Expect(ClayTile, start + new Vector3I(1, 0, 0));
            Assert.Equal(Dirt, _c.TileAt(dirt));
            Settings("dornenor.effect.ShowLinePlacerSettings", "destructive", true, "supported", false);
            start = Clay(5, -8);
            dirt = Clay(7, -8, 1, Dirt);
            end = Clay(8, -8);
            Take("dornenor.item.tool.LinePlacer", "dornenor.item.tool.LinePlacer");
            Use(start);
            Use(end);
            Expect(ClayTile, dirt);
        }

        /// <summary>Line placer, destructive: a straight line three tiles long reaches the second clicked block, a dirt block, and makes it clay too.</summary>
        [LiveFact]
        public void LinePlacerReachesTheEndBlock() {
            var dx = Enumerable.Range(-9, 10).First(x => _c.Ground(x + 3, 7).Y == _c.Ground(x, 7).Y);
            var start = Clay(dx, 7);
            var end = Clay(dx + 3, 7, 1, Dirt);
            Take("dornenor.item.tool.LinePlacer", "dornenor.item.tool.LinePlacer");
            Settings("dornenor.effect.ShowLinePlacerSettings", "destructive", true, "supported", false);
            try {
                Use(start);
                Use(end);
                Expect(ClayTile, end);
            } finally {
                Settings("dornenor.effect.ShowLinePlacerSettings", "destructive", false, "supported", false);
            }
        }

        /// <summary>Face extruder: the clicked clay's face is pushed out one layer, not across a gap to the clay two tiles off; saved with gaps allowed, it is.</summary>
        [LiveFact]
        public void FaceExtruderCrossesGapsAfterSave() {
            // Two clays at one height two tiles apart, in the row 1 tile +Z of the player: the face's plane
            // holds both.
            var dx = Enumerable.Range(-9, 10).First(x => _c.Ground(x + 2, 1).Y == _c.Ground(x, 1).Y);
            var one = Clay(dx, 1);
            var two = Clay(dx + 2, 1);
            Take("dornenor.item.tool.FaceExtruder", "dornenor.item.tool.FaceExtruder");
            Use(one);
            Expect(ClayTile, one + Up);
            Assert.Equal(Sky, _c.TileAt(two + Up));
            Settings("dornenor.effect.ShowFaceExtruderSettings", "destructive", false, "allowgaps", true);
            // Again at one height, in the row 12 tiles -Z of the player.
            dx = Enumerable.Range(-10, 14).First(x => _c.Ground(x + 2, -12).Y == _c.Ground(x, -12).Y);
            one = Clay(dx, -12);
            two = Clay(dx + 2, -12);
            Take("dornenor.item.tool.FaceExtruder", "dornenor.item.tool.FaceExtruder");
            Use(one);
            Expect(ClayTile, two + Up);
        }

        /// <summary>Measuring tape: the first click marks a point, the second tells the distance (the notification's parameter).</summary>
        [LiveFact]
        public void MeasuringTapeTellsTheDistance() {
            Take("dornenor.item.tool.MeasuringTape", "dornenor.item.tool.MeasuringTape");
            var one = _c.Ground(2, 4);
            var two = _c.Ground(9, 4);
            Use(one);
            _c.Until(() => _c.Notified("dornenor.notifications.BuildingTools.MeasuringTapeOne"), "MeasuringTapeOne");
            Use(two);
            Func<long> measured = () => {
                var list = _c.Player.FetchBlob("logic").FetchBlob("notifications");
                for (var i = 0; i < list.GetLong("count", 0); i++)
                    if (list.FetchBlob(IntegerStrings.ToString(i)).GetString("code", "") == "dornenor.notifications.BuildingTools.MeasuredDistance")
                        return list.FetchBlob(IntegerStrings.ToString(i)).FetchBlob("textParams").FetchBlob("0").GetLong("int", -1);
                return -1;
            };
            _c.Until(() => measured() >= 0, "MeasuredDistance");
            Assert.Equal((int)Math.Sqrt(49 + (two.Y - one.Y) * (two.Y - one.Y)) + 1, measured());
        }

    }

    /// <summary>The debug tools (mass filler and replacer, export and import, debug location) on another server: the hotbar holds ten items.</summary>
    public class DebugToolsTests : ToolTests, IClassFixture<BuildingToolsWorld> {
        public DebugToolsTests(BuildingToolsWorld world) : base(world) { }

        /// <summary>
        /// Mass filler and replacer: before a material is picked Main is refused (SelectBlock). Alt on the
        /// ground picks grass; Main twice on a hollow clay box's top fills the sky shut inside it with grass.
        /// The replacer, with grass picked, turns the box's connected clay into grass.
        /// </summary>
        [LiveFact]
        public void MassFillerFillsAPocketAndReplacerReplacesTheClay() {
            var top = Clay(5, -7, 3);
            Take("dornenor.item.tool.BoxPlacer", "dornenor.item.tool.BoxPlacer");
            Use(top);
            Use(_c.Ground(7, -5));
            var inside = new Vector3I(top.X + 1, top.Y - 1, top.Z + 1);
            var lid = new Vector3I(top.X + 1, top.Y, top.Z + 1);
            Expect(ClayTile, lid);
            Assert.Equal(Sky, _c.TileAt(inside));

            Take("{\\\"kind\\\":\\\"dornenor.item.MassFiller\\\"}", "dornenor.item.MassFiller");
            Use(lid);
            _c.Until(() => _c.Notified("dornenor.notifications.DebugTools.SelectBlock"), "SelectBlock");
            var grass = _c.Ground(8, -9);
            var code = _c.TileAt(grass);
            Use(grass, ControlAxis.Alt);
            Use(lid);
            Use(lid);
            Expect(code, inside);

            Take("{\\\"kind\\\":\\\"dornenor.item.MassReplacer\\\"}", "dornenor.item.MassReplacer");
            Use(grass, ControlAxis.Alt);
            Use(lid);
            Use(lid);
            Expect(code, lid);
            Expect(code, top);
        }

        /// <summary>
        /// Export and import: Alt (looking at no tile) drops a picked corner; then two corners (the ground
        /// and a clay block on it) and a third click export the box to LocalContent; the import item with
        /// that file as its source pastes the clay onto other ground.
        /// </summary>
        [LiveFact]
        public void ExportedBoxIsImportedElsewhere() {
            var clay = Clay(-9, -2);
            var ground = clay - Up;
            var folder = Path.Combine(Programs.Root, "LocalContent");
            var before = Directory.GetFiles(folder, "importexport_*.stxl", SearchOption.AllDirectories);
            string file = null;
            try {
                Take("{\\\"kind\\\":\\\"dornenor.item.Export\\\"}", "dornenor.item.Export");
                Use(clay);
                _c.LookingAtTile = false;
                _c.Click(ControlAxis.Alt);
                Use(ground);
                Use(clay);
                Use(clay);
                _c.Until(() => _c.Notified("dornenor.notifications.DebugTools.ExportSucceeded"), "ExportSucceeded");
                file = Directory.GetFiles(folder, "importexport_*.stxl", SearchOption.AllDirectories).Except(before).Single();
                Assert.Contains("\"size\":{\"x\":1,\"y\":2,\"z\":1}", System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), "\\s", ""));

                var source = Path.GetFileNameWithoutExtension(file);
                Take("{\\\"kind\\\":\\\"dornenor.item.Import\\\",\\\"source\\\":\\\"" + source + "\\\"}", "dornenor.item.Import");
                var other = _c.Ground(-12, -2);
                Use(other);
                Expect(ClayTile, other + Up);
            } finally {
                if (file != null) File.Delete(file);
            }
        }

        /// <summary>Debug location: Main on a tile makes the player say where it is, its code and its light.</summary>
        [LiveFact]
        public void DebugLocationSaysTheTile() {
            var ground = _c.Ground(-3, 4);
            var code = _c.TileAt(ground);
            Take("{\\\"kind\\\":\\\"dornenor.item.DebugLocation\\\"}", "dornenor.item.DebugLocation");
            Use(ground);
            _c.Until(() => _c.Player.FetchBlob("effects").ToString().Contains("Looking at:"), "the player's line");
            Assert.Contains(code, _c.Player.FetchBlob("effects").ToString());
        }
    }
}
