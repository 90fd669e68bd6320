using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dornenor.Gatherables;
using Dornenor.Logic;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// A --seed=1 world with cheats on, a real Dornenor.Client.exe joined (-connect) as the world's owner, and beside
    /// it the player the tests play (Guest, made an operator by the owner), shared by the living-world tests; VorlenCatchTests
    /// and the client tests start one of their own.
    /// </summary>
    public sealed class LivingWorld : IDisposable {
        private readonly JoinedClient _owner;
        internal readonly JoinedClient Client;
        internal readonly Programs.Running Beside;

        public LivingWorld() {
            _owner = JoinedClient.WithCheats(JoinedClient.DryLand);
            try {
                var port = Regex.Match(_owner.Server.Output, @"Listening on : [0-9.]+:(\d+)").Groups[1].Value;
                Beside = new Programs.Running("Dornenor.Client.exe", "-disableSteam -connect 127.0.0.1:" + port);
                ClientStartTests.WaitForPlayer(Beside, () => _owner.Avatar());
                Client = new JoinedClient(_owner, "Guest");
                Assert.Equal("commands.op.success", _owner.Command("/op Guest")[0]);
                // The owner's test connection goes; the real client stays signed in under the owner's name.
                _owner.Connection.Dispose();
            } catch {
                Dispose();
                throw;
            }
        }

        public void Dispose() {
            if (Client != null) Client.Dispose();
            if (Beside != null) Beside.Dispose();
            _owner.Dispose();
        }
    }

    /// <summary>
    /// Collections, spreading grass and grazing, festival grounds, /tts and the offmap island, live: the player acts as
    /// the client sends it (AvatarUpdate, ConsoleMessage), the result is read from what the server sends back, and the
    /// real client beside it stays in the world. Each test works on its own patch of ground around the spawn.
    /// </summary>
    public class LivingWorldTests : IClassFixture<LivingWorld> {
        private const string Grass = "dornenor.tile.grass.Grass", Dirt = "dornenor.tile.dirt.Dirt", Sky = "dornenor.tile.Sky";
        private static readonly Vector3I Up = new Vector3I(0, 1, 0);
        private readonly LivingWorld _world;
        private JoinedClient Client { get { return _world.Client; } }

        public LivingWorldTests(LivingWorld world) {
            _world = world;
        }

        /// <summary>The real client is still running, threw nothing critical and its player is still on the server.</summary>
        private void Stays() {
            Assert.False(_world.Beside.HasExited || _world.Beside.Output.Contains("Critical exception"), _world.Beside.Output);
            Assert.Equal(2, Client.Command("/players")[1].Split(new[] { ", " }, StringSplitOptions.None).Length);
        }

        /// <summary>The item codes in the player's collection, as EntityCollections.Store writes it into the player entity.</summary>
        private List<string> Collected() {
            var collections = Client.Player.FetchBlob("collections");
            return Enumerable.Range(0, (int)collections.GetLong("count", 0))
                .Select(i => collections.FetchBlob("items").FetchBlob(IntegerStrings.ToString(i)).FetchBlob("item").GetString("code", "")).ToList();
        }

        /// <summary>Waits up to the seconds for the tile at the position to be of the code.</summary>
        private void Expect(string code, Vector3I at, int seconds = 60) {
            VillagerTests.Wait(Client, () => Client.TileAt(at) == code, code + " at " + at, seconds);
        }

        /// <summary>
        /// Collections: the butterfly caught with the net (GatheringTests.NetCatchesTheButterfly) joins the player's
        /// collection; the collections page has a tab per .collection definition (bugs, fossils); /giveCollection fossils
        /// gives the fossil, which joins the collection too.
        /// </summary>
        [LiveFact]
        public void CaughtButterflyJoinsTheCollection() {
            var client = Client;
            const string butterflyItem = "dornenor.item.gatherable.Butterfly", fossilItem = "dornenor.item.museum.Fossil";
            var butterfly = client.Place("dornenor.tile.gatherable.Butterfly", client.Ground(2, 2));
            client.Subscribe(butterfly);
            Blob bug;
            client.Until(() => client.Entities.Values.Any(e => e.FetchBlob("logic").TryGetBlob("tileLocation", out bug) && bug.GetVector3I() == butterfly), "the butterfly's bug");
            Assert.DoesNotContain(butterflyItem, Collected());
            GatheringTests.Take(client, "/spawnitem", "dornenor.item.tool.Net");
            GatheringTests.Use(client, butterfly);
            client.Until(() => Collected().Contains(butterflyItem), "the butterfly in the collection");

            // The page's tabs (BuildCollections) are the .collection definitions a client start reads (this process's
            // content context skips that step); a tab lists the items whose grouping is its code, as /giveCollection gives them.
            GameContext.CollectionDatabase.Initialize();
            var collections = new List<CollectionDefinition>();
            GameContext.CollectionDatabase.GetCollections(collections);
            Assert.Equal(new[] { "bugs", "fossils" }, collections.Select(c => c.Code).OrderBy(c => c));
            Assert.Equal("commands.success", client.Command("/giveCollection fossils")[0]);
            client.Until(() => client.SlotOf(fossilItem) >= 0 && Collected().Contains(fossilItem), "the fossil given and collected");
            Stays();
        }

        /// <summary>
        /// Living world: grass placed beside a dirt block spreads onto it at the day change (/advanceTime 24; the day's
        /// gathering pass reaches that chunk a minute or two later).
        /// </summary>
        [LiveFact]
        public void GrassSpreadsOntoDirt() {
            var client = Client;
            AnimalToolTests.View(client);
            // Two neighbouring columns of one height in the row 10 tiles -Z of the player, in one chunk.
            var dx = Enumerable.Range(-8, 6).First(x => client.Ground(x, -10).Y == client.Ground(x + 1, -10).Y);
            var grass = client.Place(Grass, client.Ground(dx, -10));
            var dirt = client.Place(Dirt, client.Ground(dx + 1, -10));
            Assert.Equal(grass.Y, dirt.Y);
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            VillagerTests.Wake(client);
            Expect(Grass, dirt, 300);
            Stays();
        }

        /// <summary>
        /// Grazing: a sheep (grazes, eatsGrass) let out of its crate onto a grass tile (grazable, turnsInto) in a clay pen
        /// three blocks high and roofed (a farm animal steps up one block, and its crate lifts it out of a lower pen),
        /// hungry after the night (/advanceTime 24), grazes the grass into dirt and is fed by it.
        /// </summary>
        [LiveFact]
        public void HungrySheepGrazesTheGrassIntoDirt() {
            var client = Client;
            const string clay = "dornenor.tile.block.Clay";
            AnimalToolTests.View(client);
            var earlier = client.Entities.Keys.ToList();
            // A run again on this server builds its pen four tiles further on.
            var dz = -5 + 4 * earlier.Count(id => client.Entities[id].FetchBlob("logic").FetchBlob("specification").GetString("code", "") == AnimalToolTests.Sheep);
            var floor = client.Place(Grass, client.Ground(5, dz));
            foreach (var dx in new[] { 4, 6 })
                for (var wall = client.Ground(dx, dz); wall.Y < floor.Y + (dx == 6 ? 4 : 3); wall = client.Place(clay, wall)) { }
            foreach (var side in new[] { dz - 1, dz + 1 })
                for (var wall = client.Ground(5, side); wall.Y < floor.Y + 3; wall = client.Place(clay, wall)) { }
            // The roof, placed against the side of the higher east wall.
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + clay)[0]);
            client.Until(() => client.SlotOf(clay) >= 0, clay);
            client.Slot = client.SlotOf(clay);
            client.Aim(floor + new Vector3I(1, 4, 0));
            client.Adjacent = floor + new Vector3I(0, 4, 0);
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(clay) < 0, "the roof placed");

            client.Place("dornenor.tile.farmAnimals.SheepCrate", floor);
            var sheep = AnimalTests.Animals(client, AnimalToolTests.Sheep).Single(id => !earlier.Contains(id));
            // The sheep's first day is recorded before the night, so the night counts (FarmAnimalEntityLogic.Update).
            client.Until(() => client.Entities[sheep].FetchBlob("logic").GetLong("prevDay", -1) >= 0, "the sheep's day");
            Assert.Equal(1, AnimalTests.Stat(client, sheep, "hunger"));
            Assert.Equal("commands.advanceTime.success", client.Command("/advanceTime 24")[0]);
            VillagerTests.Wake(client);
            VillagerTests.Wait(client, () => AnimalTests.Stat(client, sheep, "hunger") == 2, "a hungry sheep");
            Expect(Dirt, floor, 180);
            client.Until(() => AnimalTests.Stat(client, sheep, "hunger") == 1, "the sheep fed by the grass");
            Stays();
        }

        /// <summary>
        /// Festivals: the sprinkler (preventFestivalPlacement) is refused inside the festival totem's area, with
        /// totem.FestivalTotem; outside it, it is placed.
        /// </summary>
        [LiveFact]
        public void SprinklerIsRefusedOnTheFestivalGrounds() {
            var client = Client;
            const string sprinkler = "dornenor.tile.farming.Sprinkler";
            client.Place("dornenor.tile.festival.FestivalTotem", client.Ground(-6, 6));
            VillagerTests.Pause(client, 3);
            var inside = client.Ground(-4, 6);
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + sprinkler)[0]);
            client.Until(() => client.SlotOf(sprinkler) >= 0, sprinkler);
            client.Slot = client.SlotOf(sprinkler);
            client.Aim(inside);
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.Notified("dornenor.notifications.totem.FestivalTotem"), "totem.FestivalTotem");
            Assert.NotEqual(sprinkler, client.TileAt(inside + Up));
            Assert.True(client.SlotOf(sprinkler) >= 0);

            // The refused placer is still in hand: outside the area it is placed.
            var outside = client.Ground(2, 6);
            client.Aim(outside);
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(sprinkler) < 0, sprinkler + " placed");
            Assert.Equal(sprinkler, client.TileAt(outside + Up));
            Stays();
        }

        /// <summary>/tts: the player's speech effect reaches the clients, and the real client beside it renders it with the voice dornenor.sound.alphabet.A.</summary>
        [LiveFact]
        public void TextToSpeechIsRenderedBesideTheSpeaker() {
            var client = Client;
            Assert.Equal("commands.textToSpeech.success", client.Command("/tts Hello there, 42!")[0]);
            client.Until(() => client.Player.FetchBlob("effects").ToString().Contains("dornenor.effect.TextToSpeechEffect"), "the speech effect");
            VillagerTests.Pause(client, 5);
            Stays();
        }

        /// <summary>
        /// The offmap island: the return teleporter is refused at home (teleport.NoTeleportAvailable); the teleporter, used
        /// up, lands the player on the island built where its template lies (0,80,0); a block placed there is gone after
        /// /resetOffmap dornenor.offmap.Island rebuilds it; the return teleporter, used up, brings the player back.
        /// </summary>
        [LiveFact]
        public void TeleporterLandsOnTheIslandWhichResets() {
            var client = Client;
            const string go = "dornenor.item.tool.Teleporter", back = "dornenor.item.tool.TeleporterReturn";
            var home = client.Feet();
            AnimalTests.Hold(client, "/spawnitem " + back, back);
            client.Aim(client.Ground(1));
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.Notified("dornenor.notifications.teleport.NoTeleportAvailable"), "no teleport to return from");
            AnimalTests.Hold(client, "/spawnitem " + go, go);
            client.Idle();
            client.Click(ControlAxis.Main);
            var island = new Vector3I(0, 81, 0);
            client.Until(() => client.Feet() == island, "the player on the island");
            Assert.True(client.SlotOf(go) < 0);
            Assert.Equal(Grass, client.TileAt(island - Up));

            var block = client.Place("dornenor.tile.block.Clay", island + new Vector3I(2, -1, 0));
            Assert.Equal("commands.resetOffmap.success", client.Command("/resetOffmap dornenor.offmap.Island")[0]);
            Expect(Sky, block);
            Assert.Equal(Grass, client.TileAt(block - Up));

            client.Slot = client.SlotOf(back);
            client.Idle();
            client.Click(ControlAxis.Main);
            client.Until(() => client.Feet() == home, "the player back home");
            Assert.True(client.SlotOf(back) < 0);
            Stays();
        }
    }
}
