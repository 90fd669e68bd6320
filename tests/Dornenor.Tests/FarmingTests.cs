using System.Diagnostics;
using System.IO;
using Dornenor;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Items.Pricing;
using Dornenor.TileStates;
using Plukit.Base;
using Xunit;

namespace Dornenor.Tests {
    public class FarmingTests {
        private const string Plant = "dornenor.plant.crop.Turnip";

        /// <summary>The player's entity blob as the client keeps it: each update packet applied in turn.</summary>
        private sealed class PlayerView {
            private readonly JoinedClient _client;
            public readonly Blob State = BlobAllocator.Blob(true);

            public PlayerView(JoinedClient client) {
                _client = client;
            }

            /// <summary>Sends extended actions the way the client's avatar packet carries them (before the avatar state).</summary>
            public void Send(params Blob[] actions) {
                var stream = new MemoryStream();
                foreach (var action in actions) {
                    stream.WriteByte(254);
                    action.WriteFull(stream);
                }
                stream.WriteByte(252);
                BlobAllocator.Blob(true).WriteFull(stream);
                stream.Seek(0, SeekOrigin.Begin);
                _client.Connection.Write(JoinedClient.Packet(DataPacketKind.AvatarUpdate, stream));
            }

            /// <summary>Applies updates of the player until its money reads the expected amount (or 20 s pass).</summary>
            public long WaitMoney(long expected) {
                long money = -1;
                var watch = Stopwatch.StartNew();
                while (money != expected && watch.Elapsed.TotalSeconds < 20) {
                    var packet = _client.Next();
                    if (packet.Kind == DataPacketKind.UpdateEntity && packet.Blob.GetLong("id") == _client.PlayerId) {
                        packet.ApplyData(State);
                        money = State.FetchBlob("inventory").GetLong("currency", -1);
                    }
                    packet.Recycle();
                }
                return money;
            }
        }

        private static Blob Seed() {
            var item = BlobAllocator.Blob(true);
            item.SetString("kind", "dornenor.item.Seed");
            item.SetString("plant", Plant);
            return item;
        }

        private static Blob Buy(int quantity) {
            var action = BlobAllocator.Blob(true);
            action.SetString("action", "buyItem");
            action.SetString("mode", "firstFreeSlot");
            action.SetLong("quantity", quantity);
            action.FetchBlob("item").MergeFrom(Seed());
            return action;
        }

        private static Blob Sell(string amountType, int held) {
            var action = BlobAllocator.Blob(true);
            action.SetString("action", "sellItem");
            action.SetLong("index", 0);
            action.SetString("amountType", amountType);
            action.SetLong("heldQuantity", held);
            return action;
        }

        /// <summary>Shop: buying takes the price (value 10) in coins, selling gives the sell price (6), and a purchase the player cannot afford is refused.</summary>
        [LiveFact]
        public void BuyingTakesCoinsSellingGivesThemAndTooDearIsRefused() {
            using (var client = new JoinedClient()) {
                var view = new PlayerView(client);
                view.Send(Buy(2));
                Assert.Equal(80, view.WaitMoney(80));
                view.Send(Sell("single", 2));
                Assert.Equal(86, view.WaitMoney(86));
                // 9 seeds cost 90 of the 86 coins: refused, nothing charged and nothing given,
                // so selling everything left in the slot brings only the one seed's price.
                view.Send(Buy(9), Sell("all", 99));
                Assert.Equal(92, view.WaitMoney(92));
            }
        }

        /// <summary>Prices: a computed price rounds up to four significant digits, and a zero or negative one is free.</summary>
        [Fact]
        public void PricesRoundUpToFourSignificantDigits() {
            Assert.Equal(6, PricingManager.ConvertToFourSigLeadingDigits(5.992f));
            Assert.Equal(10, PricingManager.ConvertToFourSigLeadingDigits(10f));
            Assert.Equal(12350, PricingManager.ConvertToFourSigLeadingDigits(12345.6f));
            Assert.Equal(1001, PricingManager.ConvertToFourSigLeadingDigits(1000.01f));
            Assert.Equal(0, PricingManager.ConvertToFourSigLeadingDigits(0f));
            Assert.Equal(0, PricingManager.ConvertToFourSigLeadingDigits(-3f));
        }

        /// <summary>Growth: a planted Turnip seed needs watering, grows stage by stage to "grown", and the grown stage grows no further.</summary>
        [Fact]
        public void PlantedSeedGrowsStageByStageThenStops() {
            Programs.EnterOut();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.None, null);
            var plant = GameContext.PlantDatabase.Get(Plant);
            var random = new DeterministicRandom(7);
            var seed = plant.MakePlantedSeed(random);
            Assert.True(GameContext.PlantDatabase.IsGrowable(seed));
            Assert.True(GameContext.PlantDatabase.RequiresWatering(seed));
            Assert.Equal("seed", plant.GetGrowthStage(seed).Code);
            Assert.True(plant.CanGrow(seed));
            var sprout = plant.MakeGrowTile(seed, random);
            Assert.Equal("sprout", plant.GetGrowthStage(sprout).Code);
            var grown = plant.MakeGrowTile(sprout, random);
            Assert.Equal("grown", plant.GetGrowthStage(grown).Code);
            Assert.True(plant.CanBePicked(grown));
            Assert.False(plant.CanGrow(grown));
        }

        private static Item Tool(string kind, string code) {
            var blob = BlobAllocator.Blob(true);
            blob.SetString("kind", kind);
            blob.SetString("code", code);
            var item = GameContext.ItemDatabase.SpawnItemOrThrow(blob, null);
            Blob.Deallocate(ref blob);
            return item;
        }

        /// <summary>Soil (farming.config as the server loads it): the hoe tills dirt under open sky into tilled dirt, which takes water and seeds, and the watering can's watered dirt dries back; all carry the dirt tile state the tools act through.</summary>
        [Fact]
        public void HoeTillsDirtAndTilledDirtTakesWater() {
            Programs.EnterOut();
            Loader.RegisterAssembly(typeof(GameContext).Assembly);
            GameContext.Initialize(GameContextInitFlags.None, null);
            var farming = GameContext.FarmingDatabase;
            var dirt = GameContext.TileDatabase.GetTileConfiguration(Constants.DirtCode).MakeTile();
            var sky = GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode).MakeTile();
            Assert.True(Tool("dornenor.item.Hoe", HoeableComponent.RequiredToolCode).HasAssociatedToolComponent(dirt.Configuration.Components));
            Assert.NotNull(Tool("dornenor.item.WateringCan", "dornenor.item.tool.WateringCan"));
            Assert.True(farming.IsMaterialTillable(dirt.Configuration));
            Assert.False(farming.IsMaterialWaterable(dirt.Configuration));
            Assert.False(farming.IsValidMaterialAboveTillable(dirt));
            var tilled = farming.MakeTilledMaterial(dirt, sky).Configuration;
            Assert.True(farming.IsTilledMaterial(tilled));
            Assert.True(farming.IsMaterialWaterable(tilled));
            Assert.False(farming.IsWateredMaterial(tilled));
            var watered = GameContext.TileDatabase.GetTileConfiguration("dornenor.tile.dirt.WateredDirt");
            Assert.True(farming.IsWateredMaterial(watered));
            Assert.True(farming.IsTilledMaterial(watered));
            Assert.False(farming.IsMaterialWaterable(watered));
            foreach (var soil in new[] { dirt.Configuration, tilled, watered })
                Assert.Equal(DirtTileStateBuilder.KindCode(), soil.TileStateKind);
        }
    }
}