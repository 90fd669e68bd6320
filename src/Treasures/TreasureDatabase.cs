/*
 * Loads treasure definitions into pools named by code and draws item stacks from them. Initialize
 * reads every treasure asset, merging files that share a code into one pool, then builds a fishing
 * pool per tile code from the fishable items. The public lookups route each request to a pool by
 * code. Pools pick entries by weight, and most draw methods also keep a running Bias on each entry
 * between calls, so earlier draws shape later ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Modding;
using Dornenor.Sky;
using Dornenor.TileStates.Totems;

namespace Dornenor.Treasures {
    public sealed class TreasureDatabase {

        /// <summary>
        /// Fishing pools live in the same map under "&lt;tile code&gt;.fishabletreasure" keys, so a
        /// treasure file using such a code shares its pool with the fish.
        /// </summary>
        private readonly Dictionary<string, TreasurePool> _treasurePools = new Dictionary<string, TreasurePool>();

        /// <summary>
        /// Clears the pools first, so a repeat call discards every pool and its biases. Files are
        /// handled in the order FindByExtension returns. The first file with a code creates the
        /// pool and sets its Resource; later files with that code only append entries, using their
        /// own bypass flags. Any failure is rethrown with the path of the file being parsed.
        /// </summary>
        public void Initialize(bool validate) {

            _treasurePools.Clear();
            var all = GameContext.AssetBundleManager.FindByExtension(".treasure");
            // Per code, X counts the files seen and Y how many set "additive"; used only for the
            // warnings after the loop.
            var additiveCounter = new Dictionary<string, Holder<Vector2I>>();

            foreach (var treasurePath in all) {
                try {
                    var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, treasurePath);
                    bool additive = blob.GetBool("additive", false);
                    string code = blob.GetString("code");

                    Holder<Vector2I> holder;
                    if (!additiveCounter.TryGetValue(code, out holder)) {
                        holder = new Holder<Vector2I>();
                        additiveCounter.Add(code, holder);
                    }
                    var counter = holder.Value;
                    counter.X++;
                    if (additive) {
                        counter.Y++;
                    }
                    holder.Value = counter;

                    TreasurePool pool;
                    if (_treasurePools.TryGetValue(code, out pool)) {
                        bool bypassTotemCheck = blob.GetBool("bypassTotemCheck", false);
                        bool bypassItemCheck = blob.GetBool("bypassItemCheck", false);
                        pool.AddToTreasurePool(blob, validate, bypassTotemCheck, bypassItemCheck);
                    } else {
                        pool = new TreasurePool(treasurePath, blob, validate);
                        _treasurePools.Add(pool.Code, pool);
                    }
                    Blob.Deallocate(ref blob);
                } catch (Exception e) {
                    throw new ContentBuildException("Exception while parsing treasure definitions: ", treasurePath, e);
                }
            }

            // Warns when several files share a code but none is additive, or when more than one is
            // additive. Three files with one additive (X = 3, Y = 1) pass silently, as does a
            // single plain file (X = 1, Y = 0). The warnings leave the pools unchanged.
            foreach (var entry in additiveCounter) {
                if (entry.Value.Value.Y == 0) {
                    if (entry.Value.Value.X > 1) {
                        Logger.WriteLine("Treasure does not have a parent file: " + entry.Key);
                    }
                    continue;
                }

                if (entry.Value.Value.Y > 1) {
                    Logger.WriteLine("Treasure has multiple parent files: " + entry.Key);
                }
            }

            // Each fishable item joins the fishing pool of every tile it lists in SpawnsOn, so one
            // item can sit in several pools.
            foreach(ItemConfiguration fishable in GameContext.ItemDatabase.GetFishableGatherables()) {
                GatherableComponent gatherable = fishable.Components.Get<GatherableComponent>();
                var fishable_config = gatherable.Fishing;
                foreach (string tile_code in fishable_config.SpawnsOn) {
                    AddToFishableTreasurePool(tile_code, fishable);
                }
            }
        }

        /// <summary>
        /// For tile "water" the key is "water.fishabletreasure". The first fish naming a tile
        /// creates that pool empty, with an empty Resource.
        /// </summary>
        public void AddToFishableTreasurePool(string tileCode, ItemConfiguration fishable) {
            string treasurePoolCode = tileCode + ".fishabletreasure";
            TreasurePool pool;

            if (!_treasurePools.TryGetValue(treasurePoolCode, out pool)) {
                pool = new TreasurePool(treasurePoolCode);
                _treasurePools.Add(treasurePoolCode, pool);
            }

            pool.AddFishableTreasure(fishable);
        }

        /// <summary>
        /// An empty tile code gives a new empty list, and a non-empty fishPoolOverride replaces the
        /// pool derived from the tile. An unknown pool is logged and also yields an empty list
        /// rather than throwing.
        /// </summary>
        public List<ItemStack> SpawnFishable(string tileCode, EntityUniverseFacade facade, Entity catcher, string fishPoolOverride) {
            if (tileCode.IsNullOrEmpty()) {
                return new List<ItemStack>();
            }

            string fishPoolCode;

            if (!string.IsNullOrEmpty(fishPoolOverride)) {
                fishPoolCode = fishPoolOverride;
            } else {
                fishPoolCode = tileCode + ".fishabletreasure";
            }

            TreasurePool pool;
            if (!_treasurePools.TryGetValue(fishPoolCode, out pool)) {
                Logger.WriteLine("Unknown treasure: " + fishPoolCode);
                return new List<ItemStack>();
            }
            return pool.SpawnFishable(GameContext.RandomSource, facade, catcher);
        }

        /// <summary>
        /// Empty and unknown codes both return a new empty list; only unknown ones are logged.
        /// </summary>
        public List<ItemStack> Spawn(string treasure) {
            if (treasure.IsNullOrEmpty()) {
                return new List<ItemStack>();
            }
            TreasurePool pool;
            if (!_treasurePools.TryGetValue(treasure, out pool)) {
                Logger.WriteLine("Unknown treasure: " + treasure);
                return new List<ItemStack>();
            }
            return pool.Spawn(GameContext.RandomSource);
        }

        public void Validate() {
            foreach (var pool in _treasurePools) {
                pool.Value.Validate();
            }
        }

        public void ValidateSellable(string treasure) {
            if (treasure.IsNullOrEmpty()) {
                throw new Exception("Empty treasure code.");
            }

            TreasurePool pool;
            if (!_treasurePools.TryGetValue(treasure, out pool)) {
                throw new Exception("No such treasure: " + treasure);
            }

            pool.ValidateSellable();
        }

        /// <summary>
        /// Throws on an empty code but returns null for an unknown one.
        /// </summary>
        public TreasurePool GetPool(string code) {
            if (code.IsNullOrEmpty()) {
                throw new Exception("Empty treasure code.");
            }

            TreasurePool pool;
            if (!_treasurePools.TryGetValue(code, out pool)) {
                return null;
            }

            return pool;
        }

        public bool TryGetPool(string code, out TreasurePool pool) {
            if (code.IsNullOrEmpty()) {
                throw new Exception("Empty treasure code.");
            }

            return _treasurePools.TryGetValue(code, out pool);
        }

        /// <summary>
        /// Unlike Spawn, this and SpawnBiasedUnique throw for empty or unknown codes.
        /// </summary>
        public List<ItemStack> SpawnUnique(string treasure, int count, Season seasonRestriction = Season.None) {
            if (treasure.IsNullOrEmpty()) {
                throw new Exception("Unknown treasure: " + treasure);
            }
            TreasurePool pool;
            if (!_treasurePools.TryGetValue(treasure, out pool)) {
                throw new Exception("Unknown treasure: " + treasure);
            }
            return pool.SpawnUnique(GameContext.RandomSource, count, seasonRestriction);
        }

        public List<ItemStack> SpawnBiasedUnique(string treasure, int count, Season seasonRestriction = Season.None) {
            if (treasure.IsNullOrEmpty()) {
                throw new Exception("Unknown treasure: " + treasure);
            }
            TreasurePool pool;
            if (!_treasurePools.TryGetValue(treasure, out pool)) {
                throw new Exception("Unknown treasure: " + treasure);
            }
            return pool.SpawnBiasedUnique(GameContext.RandomSource, count, seasonRestriction);
        }

        public sealed class TreasurePool {
            public string Resource { get; private set; }
            public string Code { get; private set; }
            /// <summary>
            /// Sum of all entry weights, kept up to date by both add methods; only SpawnUnique
            /// draws against it.
            /// </summary>
            private double _weight;

            private readonly List<TreasureEntry> _entries = new List<TreasureEntry>();

            public TreasurePool(string code) {
                Code = code;
                _weight = 0;
                Resource = "";
            }

            /// <summary>
            /// Returns the live list, so caller changes alter the pool.
            /// </summary>
            public List<TreasureEntry> GetEntries() {
                return _entries;
            }

            /// <summary>
            /// Code and bypass flags come from the file's top level; entries are loaded through
            /// AddToTreasurePool.
            /// </summary>
            public TreasurePool(string resource, Blob config, bool validate) {
                Resource = resource;
                Code = config.GetString("code");
                bool bypassTotemCheck = config.GetBool("bypassTotemCheck", false);
                bool bypassItemCheck = config.GetBool("bypassItemCheck", false);
                _weight = 0;
                AddToTreasurePool(config, validate, bypassTotemCheck, bypassItemCheck);
            }

            public void AddToTreasurePool(Blob config, bool validate, bool bypassTotemCheck, bool bypassItemCheck) {
                foreach (var entry in config.GetList("entries")) {
                    var entryBlob = entry.Blob();
                    var treasureEntry = new TreasureEntry(entryBlob, validate, bypassTotemCheck, bypassItemCheck);
                    _entries.Add(treasureEntry);
                    _weight += treasureEntry.Weight;
                }
            }

            public void AddFishableTreasure(ItemConfiguration item) {
                var treasureEntry = TreasureEntry.SpawnFishableTreasureEntry(item);
                _entries.Add(treasureEntry);
                _weight += treasureEntry.Weight;
            }

            /// <summary>
            /// Raises every entry's Bias by its Weight, then draws a point between 0 and the sum of
            /// positive biases. It walks the entries, skipping negative ones, until the running
            /// total reaches that point. The winner drops by the sum of all biases, so while only
            /// Spawn changes them they sum to zero after each pick. Weights 1 and 3 from zero give
            /// biases 1 and 3; a draw of 2.5 picks the second, which falls to -1, and the next call
            /// starts from 2 and 2.
            /// </summary>
            public List<ItemStack> Spawn(DeterministicRandom random) {
                double totalBias = 0;
                double totalBiasSum = 0;
                foreach (TreasureEntry entry in _entries) {
                    entry.Bias += entry.Weight;
                    totalBiasSum += entry.Bias;
                    if (entry.Bias > 0) {
                        totalBias += entry.Bias;
                    }
                }

                double need = random.NextDouble(0, totalBias);
                double total = 0;

                foreach (TreasureEntry entry in _entries) {
                    if (entry.Bias < 0) {
                        continue;
                    }
                    total += entry.Bias;
                    if (total >= need) {
                        entry.Bias -= totalBiasSum;
                        // Hands back the entry's own list, not a copy.
                        return entry.ItemStacks;
                    }
                }
                // Reached, for example, by an empty pool, where totalBias is 0 and the loop has
                // nothing to visit.
                throw new Exception("Failed to spawn " + total + " " + totalBias + " " + need + " " + Code);
            }

            /// <summary>
            /// Works like Spawn but only over entries that pass IsFishSpawnable for the current
            /// season, day phase, weather and catcher. Ineligible entries keep their bias
            /// untouched, and the winner drops by the sum over eligible entries only.
            /// </summary>
            public List<ItemStack> SpawnFishable(DeterministicRandom random, EntityUniverseFacade facade, Entity catcher) {
                var sky = facade.DayNightCycle();
                var season = SeasonHelper.FromInt(sky.GetSeason());
                float phase = sky.Phase;

                double totalBias = 0;
                double totalBiasSum = 0;
                int spawnableCount = 0;
                foreach (TreasureEntry entry in _entries) {
                    if (!IsFishSpawnable(entry, season, phase, facade, catcher)) {
                        continue;
                    }

                    entry.Bias += entry.Weight;
                    totalBiasSum += entry.Bias;
                    if (entry.Bias > 0) {
                        totalBias += entry.Bias;
                    }
                    spawnableCount++;
                }

                // Returns the shared EmptyStack list, not a new one.
                if (spawnableCount <= 0) {
                    return TreasureEntry.EmptyStack;
                }

                // Eligible fish exist but none has a positive bias, so no draw could land.
                // Resetting their biases to their weights makes totalBias positive whenever any
                // eligible weight is.
                if (totalBias <= 0) {
                    Logger.WriteLine("Bias sum for fishing was not positive, but we had fish to spawn. Resetting weights.");

                    totalBias = 0;
                    totalBiasSum = 0;
                    spawnableCount = 0;
                    foreach (TreasureEntry entry in _entries) {
                        if (!IsFishSpawnable(entry, season, phase, facade, catcher)) {
                            continue;
                        }

                        entry.Bias = entry.Weight;
                        totalBiasSum += entry.Bias;
                        if (entry.Bias > 0) {
                            totalBias += entry.Bias;
                        }
                        spawnableCount++;
                    }
                    if (spawnableCount <= 0) {
                        return TreasureEntry.EmptyStack;
                    }
                }

                double need = random.NextDouble(0, totalBias);
                double total = 0;

                foreach (TreasureEntry entry in _entries) {
                    // Entries that were not eligible this time still hold old biases, so they are
                    // skipped here as well.
                    if (entry.Bias < 0 || !IsFishSpawnable(entry, season, phase, facade, catcher)) {
                        continue;
                    }
                    total += entry.Bias;
                    if (total >= need) {
                        entry.Bias -= totalBiasSum;
                        return entry.ItemStacks;
                    }
                }
                throw new Exception("Failed to pick fishable " + spawnableCount + " " + totalBias + " " + need + " " + Code);
            }

            /// <summary>
            /// Reads the fishing settings of the entry's first stack. The season must match, the
            /// phase must fall in the day window, and the weather, festival, quest, global and
            /// totem checks must all pass.
            /// </summary>
            private bool IsFishSpawnable(TreasureEntry item, Season season, float phase, EntityUniverseFacade facade, Entity catcher) {
                var fishingConfig = item.ItemStacks.First().Item.Configuration.Components.Get<GatherableComponent>().Fishing;


                if (SeasonHelper.HasFlag(fishingConfig.Seasons, season)) {
                    // With X below Y the window is X to Y inclusive. Otherwise it wraps, refusing
                    // only phases strictly between Y and X. With X = 0.8 and Y = 0.2, phase 0.5 is
                    // refused and 0.9 allowed; X equal to Y allows every phase.
                    if (fishingConfig.DayTimePeriod.X < fishingConfig.DayTimePeriod.Y) {
                        if (phase > fishingConfig.DayTimePeriod.Y || phase < fishingConfig.DayTimePeriod.X) {
                            return false;
                        }
                    } else {
                        if (phase > fishingConfig.DayTimePeriod.Y && phase < fishingConfig.DayTimePeriod.X) {
                            return false;
                        }
                    }

                    if (!GatheringDatabase.IsSpawnableWeather(fishingConfig.Weathers, facade.GetWeather())) {
                        return false;
                    }
                    if (!GatheringDatabase.IsSpawnableFestival(fishingConfig.Festivals, facade)) {
                        return false;
                    }
                    if (!GatheringDatabase.IsSpawnableQuest(fishingConfig.Quests, catcher)) {
                        return false;
                    }
                    if (!GatheringDatabase.IsSpawnableGlobal(fishingConfig.Globals, catcher)) {
                        return false;
                    }
                    if (!GatheringDatabase.HasSpawnableTotem(fishingConfig.Totems, ServerContext.VillageDirector.Village)) {
                        return false;
                    }
                    return true;
                }
                return false;
            }

            [UsedImplicitly]
            public List<ItemStack> SpawnUnique(DeterministicRandom random, int count, Season seasonRestriction) {
                var results = new List<ItemStack>(count);
                double weight = _weight;

                for (var i = 0; i < count * 3; i++) {
                    double need = random.NextDouble(0, weight);
                    ItemStack stack = default(ItemStack);
                    bool picked = false;
                    double total = 0;

                    foreach (var entry in _entries) {
                        if (results.Contains(entry.ItemStacks.First())) {
                            continue;
                        }
                        // Weight is added before the gate checks, so a draw landing on a closed
                        // entry rolls over to the next open one after it.
                        total += entry.Weight;

                        // A global gate passes only if the village has the global set to true. A
                        // totem gate passes if PopulateSiteAnyways is set or a valid totem meets
                        // the tier.
                        if (entry.IsGated()) {
                            if (!entry.GateGlobal.IsNullOrEmpty()) {
                                bool val;
                                if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(entry.GateGlobal, out val)) {
                                    continue;
                                }
                                if (!val) {
                                    continue;
                                }
                            }
                            if (!entry.GateTotem.IsNullOrEmpty()) {
                                Totem totem;
                                if (!entry.PopulateSiteAnyways && !ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(entry.GateTotem, entry.GateTotemTier, out totem)) {
                                    continue;
                                }
                            }
                        }

                        if (total >= need) {
                            var candidate = entry.ItemStacks.First();
                            // total stays above need, so the next open, in-season entry is taken
                            // instead; if none follows, the attempt adds nothing.
                            if (!candidate.Item.AvailableInSeason(seasonRestriction)) {
                                continue;
                            }
                            stack = candidate;
                            picked = true;

                            weight -= entry.Weight;
                            break;
                        }
                    }

                    if (picked && !results.Contains(stack)) {
                        results.Add(stack);

                        if (results.Count == count) {
                            break;
                        }
                    }
                }

                if (results.Count < count) {
                    FillWithNonRandomUnique(results, random, count, seasonRestriction);
                }
                return results;
            }

            [UsedImplicitly]
            public List<ItemStack> SpawnBiasedUnique(DeterministicRandom random, int count, Season seasonRestriction) {
                if (count >= _entries.Count) {
                    return SpawnUnique(random, count, seasonRestriction);
                }
                var results = new List<ItemStack>(count);

                for (var i = 0; i < count * 3; i++) {
                    double totalBias = 0;
                    double totalBiasSum = 0;

                    foreach (TreasureEntry entry in _entries) {
                        if (entry.IsGated()) {
                            if (!entry.GateGlobal.IsNullOrEmpty()) {
                                bool val;
                                if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(entry.GateGlobal, out val) || !val) {
                                    // Setting -Weight keeps a closed entry out of the draw and
                                    // lets it restart from zero once its gate opens.
                                    entry.Bias = -entry.Weight;
                                    continue;
                                }
                            }
                            if (!entry.GateTotem.IsNullOrEmpty()) {
                                Totem totem;
                                if (!entry.PopulateSiteAnyways && !ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(entry.GateTotem, entry.GateTotemTier, out totem)) {
                                    entry.Bias = -entry.Weight;
                                    continue;
                                }
                            }
                        }

                        entry.Bias += entry.Weight;
                        totalBiasSum += entry.Bias;
                        if (entry.Bias > 0) {
                            totalBias += entry.Bias;
                        }
                    }

                    double need = random.NextDouble(0, totalBias);
                    ItemStack stack = default(ItemStack);
                    bool picked = false;
                    double total = 0;

                    foreach (TreasureEntry entry in _entries) {
                        if (entry.Bias < 0) {
                            continue;
                        }
                        total += entry.Bias;
                        if (total >= need) {
                            var candidate = entry.ItemStacks.First();
                            // As in SpawnUnique, the running total carries the pick to the next
                            // non-negative entry.
                            if (!candidate.Item.AvailableInSeason(seasonRestriction)) {
                                continue;
                            }
                            stack = candidate;
                            picked = true;

                            // The winner drops even if its stack is already in results; such an
                            // attempt adds nothing but still counts toward the limit.
                            entry.Bias -= totalBiasSum;
                            break;
                        }
                    }

                    if (picked && !results.Contains(stack)) {
                        results.Add(stack);

                        if (results.Count == count) {
                            break;
                        }
                    }
                }

                if (results.Count < count) {
                    FillWithNonRandomUnique(results, random, count, seasonRestriction);
                }
                return results;
            }

            [UsedImplicitly]
            public void FillWithNonRandomUnique(List<ItemStack> results, DeterministicRandom random, int count, Season seasonRestriction) {
                foreach (TreasureEntry entry in _entries) {
                    ItemStack item = entry.ItemStacks.First();
                    if (entry.IsGated()) {
                        if (!entry.GateGlobal.IsNullOrEmpty()) {
                            bool val;
                            if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(entry.GateGlobal, out val)) {
                                continue;
                            }
                            if (!val) {
                                continue;
                            }
                        }
                        if (!entry.GateTotem.IsNullOrEmpty()) {
                            Totem totem;
                            if (!entry.PopulateSiteAnyways && !ServerContext.VillageDirector.Village.TryGetValidTotemThatMeetsTier(entry.GateTotem, entry.GateTotemTier, out totem)) {
                                continue;
                            }
                        }
                    }

                    if (!item.Item.AvailableInSeason(seasonRestriction)) {
                        continue;
                    }

                    if (results.Contains(item)) {
                        continue;
                    }

                    results.Add(item);

                    if (results.Count == count) {
                        break;
                    }
                }

                results.Shuffle(random);
            }

            public void Validate() {
                // Wraps the first failure with the pool code and the entry's index.
                for (int i = 0; i < _entries.Count; i++) {
                    var treasureEntry = _entries[i];
                    try {
                        treasureEntry.Validate();
                    } catch (Exception e) {
                        throw new AggregateException("Unsellable item '" + treasureEntry.ItemStacks[0].Item.GetItemCode() + "' in pool '" + Code + "' used by merchant/shop at position '" + i + ".", e);
                    }
                }
            }

            public void ValidateSellable() {
                for (int i = 0; i < _entries.Count; i++) {
                    var treasureEntry = _entries[i];
                    try {
                        treasureEntry.ValidateSellable();
                    } catch (Exception e) {
                        throw new AggregateException("Unsellable item '" + treasureEntry.ItemStacks[0].Item.GetItemCode() + "' in pool '" + Code + "' used by merchant/shop at position '" + i + ".", e);
                    }
                }
            }

            public class TreasureEntry {
                /// <summary>
                /// Relative chance, from "weight" in the file or the item's fishing spawn weight.
                /// </summary>
                public double Weight;

                /// <summary>
                /// Running state shared by Spawn, SpawnFishable and SpawnBiasedUnique and kept
                /// between calls; a negative value keeps the entry out of their draws.
                /// </summary>
                public double Bias;
                public List<ItemStack> ItemStacks = new List<ItemStack>();

                /// <summary>
                /// -1 and empty strings mean no gate; IsGated looks only at the two strings.
                /// </summary>
                public int GateTotemTier = -1;
                public string GateTotem = "";
                public string GateGlobal = "";

                /// <summary>
                /// Lets a totem-gated entry pass even without a matching totem; it has no effect on
                /// global gates.
                /// </summary>
                public bool PopulateSiteAnyways = false;

                private bool _bypassTotemCheck;
                /// <summary>
                /// One instance returned by SpawnFishable whenever no fish is eligible.
                /// </summary>
                public static readonly List<ItemStack> EmptyStack = new List<ItemStack>();

                public double GetWeight() {
                    return Weight;
                }

                public List<ItemStack> GetStacks() {
                    return ItemStacks;
                }

                /// <summary>
                /// Builds a one-stack entry of quantity 1 weighted by the item's fishing spawn
                /// weight, and throws for items that are not fishable.
                /// </summary>
                public static TreasureEntry SpawnFishableTreasureEntry(ItemConfiguration config) {
                    var gatherableComponent = config.Components.Get<GatherableComponent>();
                    if (!gatherableComponent.IsFishable()) {
                        throw new Exception("Not fishable");
                    }

                    return new TreasureEntry(gatherableComponent.Fishing.SpawnChanceWeight, new ItemStack(GameContext.ItemDatabase.InstanceFromItemConfiguration(config), 1));
                }

                /// <summary>
                /// Entry-level bypass flags add to the pool-level ones and cannot switch them off.
                /// </summary>
                public TreasureEntry(Blob blob, bool validate, bool bypassTotemCheck, bool bypassItemCheck) {
                    Weight = blob.GetDouble("weight");

                    _bypassTotemCheck = bypassTotemCheck || blob.GetBool("bypassTotemCheck", false);
                    bypassItemCheck = bypassItemCheck || blob.GetBool("bypassItemCheck", false);

                    foreach (var item in blob.GetList("items")) {
                        var itemBlob = item.Blob();
                        int quantity = 1;
                        // Quantity defaults to 1, and the key is deleted from the item blob before
                        // it reaches the item spawner.
                        if (itemBlob.Contains("quantity")) {
                            quantity = (int)itemBlob.GetLong("quantity");
                            itemBlob.Delete("quantity");
                        }
                        Item temp;
                        if (validate && !bypassItemCheck) {
                            temp = GameContext.ItemDatabase.SpawnItemOrThrow(itemBlob, null);
                        } else {
                            temp = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
                        }
                        ItemStacks.Add(new ItemStack(temp, quantity));
                    }

                    // populateAnyways is false when absent; "globalGate" sets only the global
                    // name.
                    if (blob.Contains("gate")) {
                        var gate = blob.GetBlob("gate");
                        GateTotem = gate.GetString("totem");
                        GateTotemTier = (int)gate.GetLong("tier");
                        PopulateSiteAnyways = gate.GetBool("populateAnyways", false);
                    }
                    if (blob.Contains("globalGate")) {
                        var globalGate = blob.GetBlob("globalGate");
                        GateGlobal = globalGate.GetString("global");
                    }
                }

                private TreasureEntry(float weight, ItemStack itemStack) {
                    Weight = weight;
                    ItemStacks.Add(itemStack);
                }

                public bool IsGated() {
                    return !GateTotem.IsNullOrEmpty() || !GateGlobal.IsNullOrEmpty();
                }

                /// <summary>
                /// Checks only that a totem gate names a known totem, unless bypassTotemCheck was
                /// set on the pool or the entry.
                /// </summary>
                public void Validate() {
                    if (!_bypassTotemCheck) {
                        TotemConfiguration ignored;
                        if (!GateTotem.IsNullOrEmpty() && !GameContext.TotemDatabase.TryGetTotemConfiguration(GateTotem, out ignored)) {
                            throw new Exception("Could not find a totem with the code: " + GateTotem + ". If intended, use \"bypassTotemCheck\": true.");
                        }
                    }
                }

                [UsedImplicitly]
                public void ValidateSellable() {
                    foreach (ItemStack itemStack in ItemStacks) {
                        if (itemStack.IsNull()) {
                            throw new Exception("A null item was added to Shop pool. An item might have errored, check console.");
                        }
                        if (!itemStack.Item.GetComponents().Contains<PricingComponent>() || !itemStack.Item.GetComponents().Get<PricingComponent>().Buyable) {
                            throw new Exception("Unsellable item: " + itemStack.Item.GetItemCode());
                        }
                        var recipe = itemStack.Item as RecipeItem;
                        if (recipe != null && recipe.GetRecipe().Starter) {
                            throw new Exception("Starter recipes should not be sold in shops: " + recipe.GetItemCode());
                        }
                    }
                }
            }
        }
    }
}
