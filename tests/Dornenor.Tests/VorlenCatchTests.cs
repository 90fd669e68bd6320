using System;
using System.Linq;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Catches after day 16, on a world of their own with the real client beside the player (LivingWorld): from day 16
    /// a net catch may give Vorlen's spawner, placed it brings Vorlen, and with the tractor fossil's global a fossil
    /// catch may give that fossil's placer.
    /// </summary>
    public class VorlenCatchTests {
        private const string Spawner = "dornenor.tileObject.villagers.VorlenSpawner";
        private const string Tractor = "dornenor.tileObject.museum.fossils.TractorFossil";
        private const string Butterfly = "dornenor.tile.gatherable.Butterfly", ButterflyItem = "dornenor.item.gatherable.Butterfly";

        /// <summary>How many of the item (code or placer's tile) the inventory holds.</summary>
        private static long Count(JoinedClient client, string code) {
            long count = 0;
            for (var slot = 0; slot < 40; slot++)
                if (JoinedClient.Holds(client.Item(slot), code)) count += client.Item(slot).GetLong("quantity", 0);
            return count;
        }

        /// <summary>Places the catchable tile, waits for its bug and catches it with the net; what came: the item, or the placer that replaced it.</summary>
        private static string Catch(JoinedClient client, string tile, string item, string placer, Vector3I ground) {
            var at = client.Place(tile, ground);
            Blob bug;
            client.Until(() => client.Entities.Values.Any(e => e.FetchBlob("logic").TryGetBlob("tileLocation", out bug) && bug.GetVector3I() == at), "the bug at " + tile);
            GatheringTests.Take(client, "/spawnitem", "dornenor.item.tool.Net");
            long items = Count(client, item), placers = Count(client, placer);
            GatheringTests.Use(client, at);
            VillagerTests.Wait(client, () => Count(client, item) > items || Count(client, placer) > placers, "the catch");
            client.Idle();
            return Count(client, placer) > placers ? placer : item;
        }

        /// <summary>Places the caught placer of the tile (Main with it held) on top of the ground tile; returns where it went.</summary>
        private static Vector3I PlaceCaught(JoinedClient client, string tile, Vector3I ground) {
            client.Slot = client.SlotOf(tile);
            client.Aim(ground);
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(tile) < 0, tile + " placed");
            client.Idle();
            return ground + new Vector3I(0, 1, 0);
        }

        /// <summary>Catches until the placer comes (at most 80 catches: one in ten gives it); every other catch gives the item.</summary>
        private static void CatchUntil(JoinedClient client, string tile, string item, string placer, Vector3I ground) {
            for (var catches = 0; Catch(client, tile, item, placer, ground) != placer; catches++)
                Assert.True(catches < 80, "no " + placer + " in 80 catches");
        }

        /// <summary>
        /// Day 16 reached (/advanceTime 384, the night transition over and the player awake), butterflies
        /// are caught until Vorlen's spawner comes; placed, Vorlen steps out, and later catches are butterflies again. With
        /// /setGlobal LQuest_FarmFan_TractorFossil true, fossils are caught until the tractor fossil's placer comes, which
        /// places the tractor fossil. The real client beside stays in the world and knows what it is shown.
        /// </summary>
        [LiveFact]
        public void CatchesAfterDay16BringVorlenAndTheTractorFossil() {
            using (var world = new LivingWorld()) {
                var client = world.Client;
                var feet = client.Feet();
                client.Subscribe((from x in Enumerable.Range(-1, 3) from y in Enumerable.Range(-1, 3) from z in Enumerable.Range(-1, 3) select feet + new Vector3I(x * 8, y * 8, z * 8)).ToArray());
                Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 384")[0]);
                VillageGrowthTests.Transition(client, () => { });
                VillagerTests.Wake(client);

                // Clay blocks to place on (the grass layers on the ground are not open).
                var ground = client.Place("dornenor.tile.block.Clay", client.Ground(-2));
                Assert.Equal(0, VillageGrowthTests.Villager(client, "Vorlen"));
                CatchUntil(client, Butterfly, ButterflyItem, Spawner, ground);
                PlaceCaught(client, Spawner, client.Place("dornenor.tile.block.Clay", client.Ground(-4)));
                VillagerTests.Wait(client, () => VillageGrowthTests.Villager(client, "Vorlen") != 0, "Vorlen out of the spawner", 90);
                for (var i = 0; i < 5; i++)
                    Assert.Equal(ButterflyItem, Catch(client, Butterfly, ButterflyItem, Spawner, ground));

                Assert.Equal("commands.success", client.Command("/setGlobal LQuest_FarmFan_TractorFossil true")[0]);
                CatchUntil(client, "dornenor.tile.museum.Fossil", "dornenor.item.museum.Fossil", Tractor, ground);
                var fossil = PlaceCaught(client, Tractor, client.Place("dornenor.tile.block.Clay", client.Ground(-3)));
                Assert.Equal(Tractor, client.TileAt(fossil));
                Assert.False(world.Beside.HasExited || world.Beside.Output.Contains("Critical exception"), world.Beside.Output);
                Assert.DoesNotContain("Unknown", world.Beside.Output);
                Assert.Equal(2, client.Command("/players")[1].Split(new[] { ", " }, StringSplitOptions.None).Length);
            }
        }
    }
}
