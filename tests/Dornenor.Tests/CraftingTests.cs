using System;
using System.Globalization;
using System.Linq;
using Dornenor.Data;
using Dornenor.Logic;
using Dornenor.Tiles;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    /// <summary>
    /// Crafting, cooking and the recipe book, live: the player places a station, docks what it holds
    /// (Main on a free site), crafts (Alt with the reaction the client picked) and takes the product
    /// (Alt on the result site); the result is read from the dock and player entities the server sends.
    /// </summary>
    public class CraftingTests {
        private const string Wood = "dornenor.item.crafting.Wood";
        private const string Stone = "dornenor.item.crafting.Stone";
        private const string Post = "dornenor.item.crafting.Post";

        private static Vector3I Feet(JoinedClient client) {
            var parts = client.Command("/position")[1].Trim('{', '}').Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3I((int)Math.Floor(parts[0]), (int)Math.Floor(parts[1]), (int)Math.Floor(parts[2]));
        }

        /// <summary>The first non-Sky tile down a column two tiles beside the player.</summary>
        private static Vector3I Ground(JoinedClient client) {
            var at = Feet(client) + new Vector3I(2, 3, 0);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Func<string[]> tileAt = () => client.Command(string.Format("/tileAt {0},{1},{2}", at.X, at.Y, at.Z));
            while (tileAt()[0] == "commands.tileAt.notFound") Assert.True(watch.Elapsed.TotalSeconds < 30, "chunk never loaded");
            while (tileAt()[1] == "dornenor.tile.Sky") at -= new Vector3I(0, 1, 0);
            return at;
        }

        private static int SlotOf(JoinedClient client, string key, string value) {
            for (var slot = 0; slot < 40; slot++) {
                var item = client.Item(slot);
                if (item != null && item.GetString(key, "") == value) return slot;
            }
            return -1;
        }

        /// <summary>/spawntile's placer, aimed at the ground and clicked: the station stands on the spot above, and the client aims at it.</summary>
        private static Vector3I PlaceStation(JoinedClient client, string tile) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => SlotOf(client, "tile", tile) >= 0, "placer");
            client.Slot = SlotOf(client, "tile", tile);
            client.Cursor = Ground(client);
            client.Adjacent = client.Cursor + new Vector3I(0, 1, 0);
            client.LookingAtTile = true;
            Click(client, ControlAxis.Main);
            client.Until(() => SlotOf(client, "tile", tile) < 0, "placer used up");
            Idle(client);
            client.Cursor = client.Adjacent;
            client.Adjacent = client.Cursor + new Vector3I(0, 1, 0);
            // The client subscribes to the chunks it shows, ClientWorldManager's ChunkSubscribe: the station's dock entity then reaches it.
            var root = BlobAllocator.Blob(true);
            root.FetchBlob("chunk").SetVector3I(new ChunkKey(client.Cursor).Vector3I());
            client.Connection.Write(JoinedClient.Packet(DataPacketKind.ChunkSubscribe, root));
            Blob.Deallocate(ref root);
            return client.Cursor;
        }

        /// <summary>Press, then release: the client sends its avatar state every frame (here every 50 ms) until the server shows the axis in that state.</summary>
        private static void Click(JoinedClient client, ControlAxis axis) {
            Frames(client, () => client.Player.FetchBlob("inventory").GetLong("index", -1) == client.Slot, "slot " + client.Slot);
            foreach (var force in new[] { 1f, 0f }) {
                client.Forces[(int)axis] = force;
                Frames(client, () => client.Player.FetchBlob("controller").FetchBlob(ControlAxisHelper.AsString(axis)).GetBool("down", false) == force > 0, axis + " " + force);
            }
        }

        private static void Frames(JoinedClient client, Func<bool> done, string what) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            do {
                Assert.True(watch.Elapsed.TotalSeconds < 30, "no " + what + " within 30 s:\n" + client.Server.Output);
                client.Avatar();
                var frame = System.Diagnostics.Stopwatch.StartNew();
                while (frame.ElapsedMilliseconds < 50) client.Next().Recycle();
            } while (!done());
        }

        private static bool Notified(JoinedClient client, string code) {
            var notifications = client.Player.FetchBlob("logic").FetchBlob("notifications");
            for (var i = 0; i < notifications.GetLong("count", 0); i++)
                if (notifications.FetchBlob(IntegerStrings.ToString(i)).GetString("code", "") == code) return true;
            return false;
        }

        /// <summary>Until the player's last action (its end animation) is over, so the next press starts a new one.</summary>
        private static void Idle(JoinedClient client) {
            client.Until(() => client.Player.FetchBlob("logic").FetchBlob("actions").GetLong("count", 0) == 0, "player idle");
        }

        /// <summary>The docked item (code and count) on a site of the station's dock entity, as the client keeps it; null before the entity arrives or when the site is empty.</summary>
        private static Tuple<string, long> Docked(JoinedClient client, string tile, int site) {
            var data = DockSite(client, tile, site);
            if (data == null || data.GetLong("dockedItemsLength", 0) == 0) return null;
            var docked = data.FetchBlob("dockedItem");
            return Tuple.Create(docked.FetchBlob("item").GetString("code", ""), docked.GetLong("dockCount", 0));
        }

        private static Blob DockSite(JoinedClient client, string tile, int site) {
            var dock = client.Entities.Values.FirstOrDefault(entity => entity.FetchBlob("logic").GetString("tile", "") == tile);
            return dock == null ? null : dock.FetchBlob("logic").FetchBlob("dockSites").FetchBlob(IntegerStrings.ToString(site));
        }

        /// <summary>Docks the held stack on the named site: Main while the client shows it as the nearest free site.</summary>
        private static void Dock(JoinedClient client, string item, string site) {
            client.Until(() => SlotOf(client, "code", item) >= 0, item);
            client.Slot = SlotOf(client, "code", item);
            client.Docking["nearestFreeSite"] = site;
            client.Docking["nearestSite"] = site;
            Click(client, ControlAxis.Main);
            client.Until(() => SlotOf(client, "code", item) < 0, item + " docked");
            client.Docking.Clear();
            Idle(client);
        }

        /// <summary>Crafting: Wood docked alone makes nothing (Alt with no reaction the client could pick: NotACraft, the Wood stays); with Stone beside it, Alt with the Post reaction selected uses both up and puts a Post on the result site; Alt there takes it into the inventory.</summary>
        [LiveFact]
        public void DockedIngredientsCraftIntoTheProduct() {
            const string station = "dornenor.tile.crafting.CraftingStation";
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                PlaceStation(client, station);
                Assert.Equal("commands.giveRecipeItems.success", client.Command("/giveRecipeItems dornenor.recipe.crafting.Post")[0]);
                Dock(client, Wood, "left");
                client.Until(() => Equals(Docked(client, station, 0), Tuple.Create(Wood, 1L)), "Wood on the left site");

                client.Docking["nearestSite"] = "right";
                Click(client, ControlAxis.Alt);
                client.Until(() => Notified(client, "dornenor.notifications.crafting.NotACraft"), "NotACraft");
                Idle(client);
                Assert.Null(Docked(client, station, 2));

                Dock(client, Stone, "right");
                client.Docking["nearestSite"] = "right";
                client.Docking["selectedReactionCode"] = "dornenor.reaction.crafting.Post";
                Click(client, ControlAxis.Alt);
                client.Until(() => Equals(Docked(client, station, 2), Tuple.Create(Post, 1L)) && Docked(client, station, 0) == null && Docked(client, station, 1) == null, "Post on the result site, Wood and Stone used up");
                Idle(client);

                client.Docking.Clear();
                client.Docking["dockedItemDockSite"] = "result";
                client.Docking["nearestSite"] = "right";
                client.LookingAtDockedItem = DockSite(client, station, 2).FetchBlob("dockedItem").FetchBlob("item");
                client.LookingAtDockedItemCount = 1;
                Click(client, ControlAxis.Alt);
                client.Until(() => SlotOf(client, "code", Post) >= 0 && Docked(client, station, 2) == null, "Post taken into the inventory");
            }
        }

        /// <summary>Cooking: an Egg docked on the cooking station starts its timed reaction at once (the station is busy); a second later the FriedEgg lies on the result site.</summary>
        [LiveFact]
        public void DockedIngredientCooksIntoTheDish() {
            const string station = "dornenor.tile.crafting.CookingStation";
            using (var client = new JoinedClient()) {
                client.Command("/enablecheats");
                PlaceStation(client, station);
                Assert.Equal("commands.giveRecipeItems.success", client.Command("/giveRecipeItems dornenor.recipe.crafting.FriedEgg")[0]);
                Dock(client, "dornenor.item.crafting.Egg", "left");
                client.Until(() => Equals(Docked(client, station, 2), Tuple.Create("dornenor.item.crafting.FriedEgg", 1L)) && Docked(client, station, 0) == null, "FriedEgg on the result site");
            }
        }

        private static long Learnt(JoinedClient client, string type, int index, string code) {
            var book = client.Player.FetchBlob("recipeBook");
            return book.FetchBlob(type + "Recipes").GetString(IntegerStrings.ToString(index), "") == code ? book.GetLong(type + "Count", 0) : -1;
        }

        /// <summary>Recipe book: a new player knows the starter Plank; reading the Post scroll (Main) learns Post, notifies and uses the scroll up; /giveallrecipes teaches the cooking recipe too.</summary>
        [LiveFact]
        public void RecipesUnlockAndReachTheClient() {
            using (var client = new JoinedClient()) {
                client.Until(() => Learnt(client, "crafting", 0, "dornenor.recipe.crafting.Plank") == 1, "starter Plank recipe");
                client.Command("/enablecheats");
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem {\\\"kind\\\":\\\"dornenor.item.Recipe\\\",\\\"recipe\\\":\\\"dornenor.recipe.crafting.Post\\\"}")[0]);
                client.Until(() => SlotOf(client, "recipe", "dornenor.recipe.crafting.Post") >= 0, "Post scroll");
                client.Slot = SlotOf(client, "recipe", "dornenor.recipe.crafting.Post");
                Click(client, ControlAxis.Main);
                client.Until(() => Learnt(client, "crafting", 1, "dornenor.recipe.crafting.Post") == 2 && Notified(client, "dornenor.notifications.recipeLearnt"), "Post learnt");
                client.Until(() => SlotOf(client, "recipe", "dornenor.recipe.crafting.Post") < 0, "scroll used up");
                Assert.Equal("commands.giveallrecipes.success", client.Command("/giveallrecipes")[0]);
                client.Until(() => Learnt(client, "cooking", 0, "dornenor.recipe.crafting.FriedEgg") == 1 && client.Player.FetchBlob("recipeBook").GetLong("craftingCount", 0) == 2, "every recipe");
            }
        }
    }
}
