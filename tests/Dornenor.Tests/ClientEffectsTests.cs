/*
 * Drives one scripted player through a live world. Each action waits for a visible result, such as
 * an emptied slot, a notification, a crop stage or a tile change, before the next action starts.
 * Then the client beside it gets five seconds of frames, and its process state and output are
 * checked.
 */
using System.Diagnostics;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// The real client beside a player who drops an item, is refused (shears on the ground), plants a seed, uses
    /// magic water and waters: it knows the effects these trigger (DropItem, ItemUseFail, dirt.SeedPlacement,
    /// dirt.InstantGrow, dirt.Watered) and logs no unknown effect.
    /// </summary>
    [Collection(nameof(ClientStartTests))]
    public class ClientEffectsTests {
        [LiveFact]
        public void ClientKnowsThePlayersEffects() {
            // seeds is the plant id carried by the seed item, and turnip is the crop tile whose
            // stage suffix the checks read: "#0" right after planting, "#2" after the magic water.
            const string seeds = "dornenor.plant.crop.Turnip", turnip = "dornenor.tile.crop.Turnip";
            using (var world = new LivingWorld()) {
                var player = world.Client;
                AnimalTests.Hold(player, "/spawnitem dornenor.item.farmAnimals.Hay", "dornenor.item.farmAnimals.Hay");
                player.Avatar(VillagerTests.Act("dropItem", b => { b.SetLong("index", player.Slot); b.SetLong("commandId", 1); }));
                player.Until(() => player.SlotOf("dornenor.item.farmAnimals.Hay") < 0, "the hay dropped");
                AnimalTests.Hold(player, "/spawnitem dornenor.item.farmAnimals.Shears", "dornenor.item.farmAnimals.Shears");
                FarmingLiveTests.Use(player, player.Slot, player.Ground(-2), () => player.Notified("dornenor.notifications.shears.NotLookingAtShearableAnimal"), "the shears refused");
                // There are two tilled plots, so that one can be ripened with magic water and the
                // other watered, and each triggers its own effect.
                var plots = new[] { player.Place("dornenor.tile.dirt.TilledDirt", player.Ground(2)), player.Place("dornenor.tile.dirt.TilledDirt", player.Ground(2, 2)) };
                // The escaped quotes reach the command as \" inside a JSON item spec. Quantity 2
                // gives one stack that plants both plots.
                AnimalTests.Hold(player, "/spawnitem {\\\"kind\\\":\\\"dornenor.item.Seed\\\",\\\"plant\\\":\\\"" + seeds + "\\\",\\\"quantity\\\":2}", seeds);
                foreach (var plot in plots) FarmingLiveTests.Use(player, player.Slot, plot, () => FarmingLiveTests.Stage(player, plot + new Vector3I(0, 1, 0)) == turnip + "#0", "seed planted");
                AnimalTests.Hold(player, "/spawnitem dornenor.item.farming.MagicWater", "dornenor.item.farming.MagicWater");
                FarmingLiveTests.Use(player, player.Slot, plots[0], () => FarmingLiveTests.Stage(player, plots[0] + new Vector3I(0, 1, 0)) == turnip + "#2", "ripe turnip");
                AnimalTests.Hold(player, "/spawnitem dornenor.item.tool.WateringCan", "dornenor.item.tool.WateringCan");
                FarmingLiveTests.Use(player, player.Slot, plots[1], () => player.TileAt(plots[1]) == "dornenor.tile.dirt.WateredDirt", "watered");
                // The clock starts only after the last effect, so the client gets a full five
                // seconds to process those effects before its output is read.
                var watch = Stopwatch.StartNew();
                player.Step(() => watch.Elapsed.TotalSeconds > 5, "the client's frames");
                // The client process must still be running. Its output serves as the failure
                // message.
                Assert.False(world.Beside.HasExited, world.Beside.Output);
                Assert.DoesNotContain("Unknown effect", world.Beside.Output);
            }
        }
    }
}
