using System;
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

        /// <summary>/spawntile's placer, aimed at the ground and clicked: the station stands on the spot above, and the client aims at it.</summary>
        private static Vector3I PlaceStation(JoinedClient client, string tile) {
            Assert.Equal("commands.spawnTile.success", client.Command("/spawntile " + tile)[0]);
            client.Until(() => client.SlotOf(tile) >= 0, "placer");
            client.Slot = client.SlotOf(tile);
            client.Aim(client.Ground(2));
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(tile) < 0, "placer used up");
            client.Idle();
            client.Cursor = client.Adjacent;
            client.Adjacent = client.Cursor + new Vector3I(0, 1, 0);
            // The client subscribes to the chunks it shows, ClientWorldManager's ChunkSubscribe: the station's dock entity then reaches it.
            var root = BlobAllocator.Blob(true);
            root.FetchBlob("chunk").SetVector3I(new ChunkKey(client.Cursor).Vector3I());
            client.Connection.Write(JoinedClient.Packet(DataPacketKind.ChunkSubscribe, root));
            Blob.Deallocate(ref root);
            return client.Cursor;
        }

        /// <summary>The docked item (code and count) on a site of the station's dock entity, as the client keeps it; null before the entity arrives or when the site is empty.</summary>
        internal static Tuple<string, long> Docked(JoinedClient client, string tile, int site) {
            var data = DockSite(client, tile, site);
            if (data == null || data.GetLong("dockedItemsLength", 0) == 0) return null;
            var docked = data.FetchBlob("dockedItem");
            return Tuple.Create(docked.FetchBlob("item").GetString("code", ""), docked.GetLong("dockCount", 0));
        }

        internal static Blob DockSite(JoinedClient client, string tile, int site) {
            var dock = client.Entities.Values.FirstOrDefault(entity => entity.FetchBlob("logic").GetString("tile", "") == tile);
            return dock == null ? null : dock.FetchBlob("logic").FetchBlob("dockSites").FetchBlob(IntegerStrings.ToString(site));
        }

        /// <summary>Docks the held stack on the named site: Main while the client shows it as the nearest free site.</summary>
        internal static void Dock(JoinedClient client, string item, string site) {
            client.Until(() => client.SlotOf(item) >= 0, item);
            client.Slot = client.SlotOf(item);
            client.Docking["nearestFreeSite"] = site;
            client.Docking["nearestSite"] = site;
            client.Click(ControlAxis.Main);
            client.Until(() => client.SlotOf(item) < 0, item + " docked");
            client.Docking.Clear();
            client.Idle();
        }

        /// <summary>Crafting: Wood docked alone makes nothing (Alt with no reaction the client could pick: NotACraft, the Wood stays); with Stone beside it, Alt with the Post reaction selected uses both up and puts a Post on the result site; Alt there takes it into the inventory.</summary>
        [LiveFact]
        public void DockedIngredientsCraftIntoTheProduct() {
            const string station = "dornenor.tile.crafting.CraftingStation";
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Command("/enablecheats");
                PlaceStation(client, station);
                Assert.Equal("commands.giveRecipeItems.success", client.Command("/giveRecipeItems dornenor.recipe.crafting.Post")[0]);
                Dock(client, Wood, "left");
                client.Until(() => Equals(Docked(client, station, 0), Tuple.Create(Wood, 1L)), "Wood on the left site");

                client.Docking["nearestSite"] = "right";
                client.Click(ControlAxis.Alt);
                client.Until(() => client.Notified("dornenor.notifications.crafting.NotACraft"), "NotACraft");
                client.Idle();
                Assert.Null(Docked(client, station, 2));

                Dock(client, Stone, "right");
                client.Docking["nearestSite"] = "right";
                client.Docking["selectedReactionCode"] = "dornenor.reaction.crafting.Post";
                client.Click(ControlAxis.Alt);
                client.Until(() => Equals(Docked(client, station, 2), Tuple.Create(Post, 1L)) && Docked(client, station, 0) == null && Docked(client, station, 1) == null, "Post on the result site, Wood and Stone used up");
                client.Idle();

                client.Docking.Clear();
                client.Docking["dockedItemDockSite"] = "result";
                client.Docking["nearestSite"] = "right";
                client.LookingAtDockedItem = DockSite(client, station, 2).FetchBlob("dockedItem").FetchBlob("item");
                client.LookingAtDockedItemCount = 1;
                client.Click(ControlAxis.Alt);
                client.Until(() => client.SlotOf(Post) >= 0 && Docked(client, station, 2) == null, "Post taken into the inventory");
            }
        }

        /// <summary>Cooking: an Egg docked on the cooking station starts its timed reaction at once (the station is busy); a second later the FriedEgg lies on the result site.</summary>
        [LiveFact]
        public void DockedIngredientCooksIntoTheDish() {
            const string station = "dornenor.tile.crafting.CookingStation";
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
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

        /// <summary>Recipe book: a new player knows the starter Plank; reading the Post scroll (Main) learns Post, notifies and uses the scroll up; /giveallrecipes teaches the three cooking recipes too.</summary>
        [LiveFact]
        public void RecipesUnlockAndReachTheClient() {
            using (var client = new JoinedClient(JoinedClient.DryLand)) {
                client.Until(() => Learnt(client, "crafting", 0, "dornenor.recipe.crafting.Plank") == 1, "starter Plank recipe");
                client.Command("/enablecheats");
                Assert.Equal("commands.spawnItem.success", client.Command("/spawnitem {\\\"kind\\\":\\\"dornenor.item.Recipe\\\",\\\"recipe\\\":\\\"dornenor.recipe.crafting.Post\\\"}")[0]);
                client.Until(() => client.SlotOf("dornenor.recipe.crafting.Post") >= 0, "Post scroll");
                client.Slot = client.SlotOf("dornenor.recipe.crafting.Post");
                client.Click(ControlAxis.Main);
                client.Until(() => Learnt(client, "crafting", 1, "dornenor.recipe.crafting.Post") == 2 && client.Notified("dornenor.notifications.recipeLearnt"), "Post learnt");
                client.Until(() => client.SlotOf("dornenor.recipe.crafting.Post") < 0, "scroll used up");
                Assert.Equal("commands.giveallrecipes.success", client.Command("/giveallrecipes")[0]);
                client.Until(() => Enumerable.Range(0, 3).Any(i => Learnt(client, "cooking", i, "dornenor.recipe.crafting.FriedEgg") == 3) && client.Player.FetchBlob("recipeBook").GetLong("craftingCount", 0) == 2, "every recipe");
            }
        }
    }
}
