using System;
using System.Diagnostics;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>One server for the jobs below (each on its own spot beside the spawn).</summary>
    public sealed class ToolUnlockCookingWorld : IDisposable {
        internal readonly JoinedClient Client = JoinedClient.WithCheats(JoinedClient.DryLand);
        public void Dispose() { Client.Dispose(); }
    }

    /// <summary>
    /// Charged tool swings, item unlocks and the cutting and stirring stations, live: the player gets the
    /// things with /spawnitem or /spawntile and uses them with Main or Alt; the result is read from what the
    /// server sends back.
    /// </summary>
    public class ToolUnlockCookingTests : IClassFixture<ToolUnlockCookingWorld> {
        private readonly JoinedClient _client;

        public ToolUnlockCookingTests(ToolUnlockCookingWorld world) { _client = world.Client; }

        /// <summary>
        /// Hoe, axe, pickaxe and shovel, each held on Main on its target until the server shows the third
        /// charge stage (chargeLoop3, after the charge1-3 emotes), then released: the player plays the full
        /// charge's swing (charge3Swing, the shovel's charge3SwingDown), and the server logs no unknown emote
        /// of the tool.
        /// </summary>
        [LiveFact]
        public void ToolsSwingAtFullCharge() {
            var dirt = _client.Place("dornenor.tile.dirt.Dirt", _client.Ground(3));
            var tree = _client.Place("dornenor.tile.tree.AppleTree", _client.Place("dornenor.tile.dirt.Dirt", _client.Ground(-3)));
            var boulder = _client.Place("dornenor.tile.gatherable.Boulder", _client.Ground(0, 3));
            var clay = _client.Place("dornenor.tile.block.Clay", _client.Ground(0, -3));
            foreach (var job in new[] { Tuple.Create("Hoe", dirt, "Swing"), Tuple.Create("Axe", tree, "Swing"),
                    Tuple.Create("Pickaxe", boulder, "Swing"), Tuple.Create("Shovel", clay, "SwingDown") }) {
                GatheringTests.Take(_client, "/spawnitem", "dornenor.item.tool." + job.Item1);
                _client.Aim(job.Item2);
                _client.Idle();
                var swing = "dornenor.emote." + job.Item1 + ".charge3" + job.Item3;
                _client.Hold(ControlAxis.Main, () => {
                    if (_client.Player.FetchBlob("effects").ToString().Contains("dornenor.emote." + job.Item1 + ".chargeLoop3")) _client.Forces[(int)ControlAxis.Main] = 0;
                    return _client.Player.FetchBlob("effects").ToString().Contains(swing);
                }, swing);
                Assert.DoesNotContain("Unknown emote: 'dornenor.emote." + job.Item1 + ".", _client.Server.Output);
            }
        }

        /// <summary>
        /// Unlocks: with shipping open (the player's shipping crate placed), the first Lantern the player
        /// holds (a priced item not in the catalogue from the start) is sent to the client's shipping
        /// catalogue (UnlockDatabaseUpdate) with the itemUnlocked notification naming it.
        /// </summary>
        [LiveFact]
        public void FirstHeldItemIsUnlockedInTheCatalogue() {
            const string lantern = "dornenor.item.generic.Lantern";
            _client.Place("dornenor.tile.shipping.ShippingCrate", _client.Ground(4, 4));
            _client.Until(() => _client.Notified("dornenor.notifications.shipping.Claimed"), "the crate claimed");
            Assert.Equal("commands.spawnItem.success", _client.Command("/spawnitem " + lantern)[0]);
            var watch = Stopwatch.StartNew();
            bool catalogue = false, notified = false;
            while (!(catalogue && notified)) {
                Assert.True(watch.Elapsed.TotalSeconds < 60, "no unlock of the Lantern:\n" + _client.Server.Output);
                var packet = _client.Next();
                if (packet.Kind == DataPacketKind.UnlockDatabaseUpdate)
                    catalogue |= packet.Blob.GetList("unlockedItems").Any(entry => entry.GetString() == lantern);
                packet.Recycle();
                var notifications = _client.Player.FetchBlob("logic").FetchBlob("notifications");
                for (var i = 0; i < notifications.GetLong("count", 0); i++) {
                    var notification = notifications.FetchBlob(IntegerStrings.ToString(i));
                    notified |= notification.GetString("code", "") == "dornenor.notifications.itemUnlocked" && notification.FetchBlob("item").GetString("code", "") == lantern;
                }
            }
        }

        /// <summary>
        /// Cutting and stirring: the reagent docked (Main) on the cutting board or the mixing bowl, Alt held on the
        /// station with its reaction selected runs the dock's craft action (CutFood, Stir) with the knife or spoon
        /// in hand, and the dish lies on the result site.
        /// </summary>
        [LiveFact]
        public void CutAndStirMakeTheirDishes() {
            foreach (var job in new[] { new[] { "CuttingBoard", "SlicedTurnip", "dornenor.item.crop.Turnip", "Knife", "-4" },
                    new[] { "MixingBowl", "Batter", "dornenor.item.crafting.Egg", "Spoon", "4" } }) {
                var tile = "dornenor.tile.crafting." + job[0];
                var dish = "dornenor.item.crafting." + job[1];
                var station = _client.Place(tile, _client.Ground(int.Parse(job[4]), 4));
                _client.Subscribe(station);
                Assert.Equal("commands.giveRecipeItems.success", _client.Command("/giveRecipeItems dornenor.recipe.crafting." + job[1])[0]);
                _client.Aim(station);
                CraftingTests.Dock(_client, job[2], "left");
                _client.Docking["nearestSite"] = "left";
                _client.Docking["selectedReactionCode"] = "dornenor.reaction.crafting." + job[1];
                Func<Blob> result = () => _client.Entities.Values.Where(e => e.FetchBlob("logic").GetString("tile", "") == tile)
                    .Select(e => e.FetchBlob("logic").FetchBlob("dockSites").FetchBlob("1").FetchBlob("dockedItem").FetchBlob("item")).FirstOrDefault();
                var tool = false;
                _client.Hold(ControlAxis.Alt, () => {
                    tool |= _client.Player.ToString().Contains("dornenor.item.crafting." + job[3]);
                    return result() != null && result().GetString("code", "") == dish;
                }, dish + " on the result site");
                _client.Docking.Clear();
                Assert.True(tool, job[3] + " in hand");
                _client.Idle();
            }
        }
    }
}
