using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One dry-land world with cheats for the farming tools' jobs, each on its own ground beside the spawn.</summary>
    public sealed class FarmToolsWorld : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>
    /// Scythe, mixed seeds, manure, magic water, weed killer and broom as a player uses them: the item
    /// from /spawnitem, the tile from /spawntile, Main pressed or held with the tile cursor on the
    /// target; the result read from /tileAt, the inventory, notifications and entities the server sends.
    /// </summary>
    public class FarmToolsTests : IClassFixture<FarmToolsWorld> {
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private const string Turnip = "dornenor.tile.crop.Turnip";
        private readonly JoinedClient _client;

        /// <summary>Each job starts with an empty inventory (the inventory screen's dropItem for each stack), so its items land in the hotbar.</summary>
        public FarmToolsTests(FarmToolsWorld world) {
            _client = world.Client;
            _client.Idle();
            var again = System.Diagnostics.Stopwatch.StartNew();
            _client.Until(() => {
                var left = Enumerable.Range(0, 40).Where(slot => _client.Item(slot) != null).ToList();
                if (again.ElapsedMilliseconds > 1000) { left.ForEach(Drop); again.Restart(); }
                return left.Count == 0;
            }, "empty inventory");
        }

        private void Drop(int slot) {
            var drop = BlobAllocator.Blob(true);
            drop.SetString("action", "dropItem");
            drop.SetLong("index", slot);
            _client.Avatar(drop);
        }

        /// <summary>The slot holding the item (a code, or a JSON stack for /spawnitem), spawned first when the player has none.</summary>
        private int Give(string code, string item = null) {
            if (_client.SlotOf(code) < 0) Assert.Equal("commands.spawnItem.success", _client.Command("/spawnitem " + (item ?? code))[0]);
            _client.Until(() => _client.SlotOf(code) >= 0, code);
            return _client.SlotOf(code);
        }

        /// <summary>Holds Main with the slot's item until the result shows, then lets go.</summary>
        private void Hold(int slot, Func<bool> result, string what) {
            _client.Slot = slot;
            _client.Idle();
            _client.Hold(ControlAxis.Main, result, what);
        }

        /// <summary>Dirt placed on the ground (dx, dz) from the feet, tilled with the hoe, a turnip seed planted: the soil's place.</summary>
        private Vector3I Plot(int dx, int dz) {
            var soil = Place("dornenor.tile.dirt.Dirt", _client.Ground(dx, dz));
            var hoe = Give("dornenor.item.tool.Hoe");
            FarmingLiveTests.Use(_client, hoe, soil, () => _client.TileAt(soil) == "dornenor.tile.dirt.TilledDirt", "tilled");
            var seeds = Give("dornenor.plant.crop.Turnip", "{\\\"kind\\\":\\\"dornenor.item.Seed\\\",\\\"plant\\\":\\\"dornenor.plant.crop.Turnip\\\",\\\"quantity\\\":5}");
            FarmingLiveTests.Use(_client, seeds, soil, () => FarmingLiveTests.Stage(_client, soil + Up) == Turnip + "#0", "seed planted");
            return soil;
        }

        /// <summary>A tile from a /spawntile placer put on top of the ground tile (Main on it).</summary>
        private Vector3I Place(string tile, Vector3I ground) {
            if (_client.SlotOf(tile) < 0) Assert.Equal("commands.spawnTile.success", _client.Command("/spawntile " + tile)[0]);
            _client.Until(() => _client.SlotOf(tile) >= 0, tile);
            FarmingLiveTests.Use(_client, _client.SlotOf(tile), ground, () => _client.TileAt(ground + Up) == tile, tile + " placed");
            return ground + Up;
        }

        /// <summary>Magic water on planted soil: the seed is at once the ripe turnip (its first pickable stage).</summary>
        private void Ripen(Vector3I soil) {
            FarmingLiveTests.Use(_client, Give("dornenor.item.farming.MagicWater"), soil, () => FarmingLiveTests.Stage(_client, soil + Up) == Turnip + "#2", "ripe turnip");
        }

        /// <summary>/quickStart hands out the five starter items; the scythe cuts the ripe turnip into the inventory and breaks the seedling.</summary>
        [LiveFact]
        public void ScytheHarvestsRipeCropsAndBreaksTheRest() {
            Assert.Equal("commands.quickStart.success", _client.Command("/quickStart")[0]);
            foreach (var item in new[] { "Shovel", "Scythe", "Hoe", "WateringCan" })
                _client.Until(() => _client.SlotOf("dornenor.item.tool." + item) >= 0, item);
            _client.Until(() => _client.SlotOf("dornenor.crop.Lettuce") >= 0, "lettuce seeds");
            Vector3I ripe = Plot(2, 0), young = Plot(2, 1);
            Ripen(ripe);
            var scythe = _client.SlotOf("dornenor.item.tool.Scythe");
            FarmingLiveTests.Use(_client, scythe, ripe + Up, () => _client.SlotOf("dornenor.item.crop.Turnip") >= 0, "harvested turnip");
            Assert.Equal("dornenor.tile.Sky", _client.TileAt(ripe + Up));
            FarmingLiveTests.Use(_client, scythe, young + Up, () => _client.TileAt(young + Up) == "dornenor.tile.Sky", "seedling cut");
        }

        /// <summary>Mixed seeds are refused on untilled dirt (needTilledTile) and plant an in-season crop on tilled dirt.</summary>
        [LiveFact]
        public void MixedSeedsPlantARandomCropOnTilledDirt() {
            var soil = Place("dornenor.tile.dirt.Dirt", _client.Ground(-2, 0));
            var seeds = Give("dornenor.item.tool.MixedSeeds");
            FarmingLiveTests.Use(_client, seeds, soil, () => _client.Notified("dornenor.notifications.needTilledTile"), "needTilledTile");
            FarmingLiveTests.Use(_client, Give("dornenor.item.tool.Hoe"), soil, () => _client.TileAt(soil) == "dornenor.tile.dirt.TilledDirt", "tilled");
            FarmingLiveTests.Use(_client, seeds, soil, () => _client.TileAt(soil + Up).StartsWith("dornenor.tile.crop."), "crop planted");
        }

        /// <summary>Manure is refused on a healthy turnip (WrongManureUse); left dry overnight the ripe turnip wilts, and manure makes it ripe again.</summary>
        [LiveFact]
        public void ManureRestoresAWiltedCrop() {
            var soil = Plot(0, 2);
            Ripen(soil);
            var manure = Give("dornenor.item.farming.Manure", "{\\\"code\\\":\\\"dornenor.item.farming.Manure\\\",\\\"quantity\\\":3}");
            FarmingLiveTests.Use(_client, manure, soil, () => _client.Notified("dornenor.notifications.WrongManureUse"), "WrongManureUse");
            Assert.Equal(Turnip + "#2", FarmingLiveTests.Stage(_client, soil + Up));
            Assert.Equal("commands.advanceTime.success", _client.Command("/advanceTime 24")[0]);
            _client.Until(() => FarmingLiveTests.Stage(_client, soil + Up) == Turnip + "#4", "wilted turnip");
            _client.Wake();
            FarmingLiveTests.Use(_client, manure, soil, () => FarmingLiveTests.Stage(_client, soil + Up) == Turnip + "#2", "turnip restored");
        }

        /// <summary>Magic water on planted dirt grows the seed at once to its first pickable stage, and is used up.</summary>
        [LiveFact]
        public void MagicWaterGrowsACropAtOnce() {
            var soil = Plot(0, -2);
            Give("dornenor.item.farming.MagicWater");
            Ripen(soil);
            _client.Until(() => _client.SlotOf("dornenor.item.farming.MagicWater") < 0, "magic water used up");
        }

        /// <summary>Held on a weed, the weed killer removes it; sprayed on the turnip beside it, the crop stays.</summary>
        [LiveFact]
        public void WeedKillerRemovesWeedsAndSparesCrops() {
            var crop = Plot(1, -2) + Up;
            var weed = Place("dornenor.tile.weed.Weed", _client.Ground(2, -2));
            var killer = Give("dornenor.item.tool.WeedKiller");
            _client.Aim(weed);
            Hold(killer, () => _client.TileAt(weed) == "dornenor.tile.Sky", "weed removed");
            _client.Aim(crop);
            var sprayed = System.Diagnostics.Stopwatch.StartNew();
            Hold(killer, () => sprayed.Elapsed.TotalSeconds > 2, "two seconds of spray");
            Assert.Equal(Turnip + "#0", FarmingLiveTests.Stage(_client, crop));
        }

        /// <summary>
        /// The broom sweeps leaves into their treasure (a stone), wears the three-alt dust pile down
        /// one alt a pass until it is gone, and pushes a dropped item along the ground.
        /// </summary>
        [LiveFact]
        public void BroomSweepsTilesAndPushesItems() {
            var leaves = Place("dornenor.tile.weed.Leaves", _client.Ground(-2, -2));
            var pile = Place("dornenor.tile.weed.DustPile", _client.Ground(-2, -1));
            var broom = Give("dornenor.item.tool.Broom");
            _client.Aim(leaves);
            Hold(broom, () => _client.TileAt(leaves) == "dornenor.tile.Sky" && _client.SlotOf("dornenor.item.gatherable.Stone") >= 0, "leaves swept into a stone");

            _client.Subscribe(pile, _client.Feet());
            _client.Aim(pile);
            Func<Blob> state = () => _client.Entities.Values.FirstOrDefault(e => e.FetchBlob("logic").GetString("tile", "") == "dornenor.tile.weed.DustPile");
            Hold(broom, () => state() != null && state().FetchBlob("logic").GetLong("health", 0) == 1, "first pass");
            Hold(broom, () => _client.TileAt(pile) == "dornenor.tile.Sky", "pile swept away");

            Drop(_client.SlotOf("dornenor.item.gatherable.Stone"));
            long dropped = 0;
            _client.Until(() => (dropped = _client.Entities.Where(e => e.Value.FetchBlob("logic").FetchBlob("item").GetString("code", "") == "dornenor.item.gatherable.Stone").Select(e => e.Key).FirstOrDefault()) != 0, "stone on the ground");
            Func<Vector3D> at = () => _client.Entities[dropped].FetchBlob("physics").FetchBlob("position").GetVector3D();
            var before = at();
            _client.LookingAtTile = false;
            _client.LookingAtEntity = true;
            _client.EntityCursor = dropped;
            double moved = 0;
            // The pushed stone may be taken up again as it passes the player: its largest move counts.
            Hold(broom, () => (moved = _client.Entities.ContainsKey(dropped) ? Math.Max(moved, (at() - before).Length()) : moved) > 0.5, "stone pushed");
        }

        /// <summary>A dust pile swept once keeps its wear (health 1) when the world is started again.</summary>
        [LiveFact]
        public void SweptDustPileKeepsItsWearAcrossARestart() {
            var storage = "Swept" + Programs.FreePort();
            try {
                Vector3I pile;
                Func<JoinedClient, Blob> state = client => client.Entities.Values.FirstOrDefault(e => e.FetchBlob("logic").GetString("tile", "") == "dornenor.tile.weed.DustPile");
                using (var client = new JoinedClient(JoinedClient.DryLand, storage)) {
                    Assert.Equal("commands.enablecheats.success", client.Command("/enablecheats")[0]);
                    pile = client.Place("dornenor.tile.weed.DustPile", client.Ground(-2, -1));
                    Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem dornenor.item.tool.Broom")[0]);
                    client.Until(() => client.SlotOf("dornenor.item.tool.Broom") >= 0, "broom");
                    client.Slot = client.SlotOf("dornenor.item.tool.Broom");
                    client.Subscribe(pile, client.Feet());
                    client.Aim(pile);
                    client.Idle();
                    client.Hold(ControlAxis.Main, () => state(client) != null && state(client).FetchBlob("logic").GetLong("health", 0) == 1, "first pass");
                    client.Connection.Dispose();
                    client.Server.WaitFor("Server stopped.", 60);
                }
                using (var client = new JoinedClient(JoinedClient.DryLand, storage)) {
                    client.Subscribe(pile, client.Feet());
                    client.Until(() => state(client) != null && state(client).FetchBlob("logic").Contains("health"), "the pile's entity");
                    Assert.Equal(1, state(client).FetchBlob("logic").GetLong("health", 0));
                }
            } finally {
                JoinedClient.DeleteWorld(storage);
            }
        }
    }
}
