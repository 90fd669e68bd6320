/*
 * Decides which tiles can be hoed, watered and dried out, and runs planting, growing, withering,
 * picking and breaking of plants that sit one tile above soil. Rules per tile code come from the
 * farming.config resource, which Initialize must load before any lookup, and are cached per code
 * in GetTileConfig. A list of sprinkler positions is kept in memory, saved to and loaded from a
 * blob store file, and a separate set of soil positions watered by sprinklers is read by
 * DailyFarmPlotVisit. The daily tick runs DailyFarmPlotVisit, then DailyVisit, which grows, wilts
 * or withers the plant and waters or dries the soil. Each tile change made through ChangeTile also
 * writes the current day and season into the tile blob database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Server;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Farming
{
    public sealed class FarmingDatabase
    {
        /// <summary>
        /// Rules read from the config, keyed by tile code; the "__default" entry is kept in
        /// _default instead of here.
        /// </summary>
        private readonly Dictionary<string, TileConfig> _materials = new Dictionary<string, TileConfig>();
        /// <summary>
        /// Cache of resolved rules per tile code, filled lazily by GetTileConfig, including codes
        /// that fell back to the default.
        /// </summary>
        private readonly Dictionary<string, TileConfig> _mapping = new Dictionary<string, TileConfig>();
        /// <summary>
        /// Sprinkler positions; a position appears at most once because Add and Remove check
        /// Contains first.
        /// </summary>
        private readonly List<Vector3I> _sprinklers = new List<Vector3I>();
        /// <summary>
        /// Soil positions watered by sprinklers, without duplicates; entries stay until
        /// ClearSprinklerWateredTiles runs.
        /// </summary>
        private readonly List<Vector3I> _sprinklerWateredTiles = new List<Vector3I>();
        /// <summary>
        /// Rules used when a code matches no configured entry; null until Initialize finds a
        /// "__default" entry.
        /// </summary>
        private TileConfig _default;
        /// <summary>
        /// True once the sprinkler list has changed since the last StoreSprinklers call; only real
        /// changes set it, because adding a known or removing an unknown position returns early.
        /// </summary>
        public bool SprinklersNeedStore { get; private set; }

        public void AddSprinkler(Vector3I location)
        {
            if (_sprinklers.Contains(location)) return;
            _sprinklers.Add(location);
            SprinklersNeedStore = true;
        }

        public void RemoveSprinkler(Vector3I location)
        {
            if (!_sprinklers.Contains(location)) return;
            _sprinklers.Remove(location);
            SprinklersNeedStore = true;
        }

        /// <summary>
        /// Writes one sub-blob per sprinkler under the keys "0", "1", … plus a "count" entry, then
        /// trims leftovers. Example: with 5 stored and 3 now, keys "0"–"2" are overwritten, count
        /// becomes 3, and keys "3" and "4" are deleted.
        /// </summary>
        public void StoreSprinklers()
        {
            // The flag is cleared before writing, so a sprinkler added or removed during the write
            // marks the store as needing another save.
            SprinklersNeedStore = false;

            var storeName = "sprinklerStorage";
            var target = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, storeName + ".bsdb"));
            var binding = ServerContext.BlobStorage.Fetch(storeName, target);
            var blob = binding.Get();
            var nSprinklers = _sprinklers.Count;
            // The old count is read before it is overwritten, so the loop below knows how many
            // stale entries lie past the new end.
            var storedNumber = blob.GetLong("count", 0);
            var i = 0;
            foreach(var sprinkler in _sprinklers)
            {
                // FetchBlob is used so that an index missing from the old store is created rather
                // than looked up.
                var sprinklerBlob = blob.FetchBlob(IntegerStrings.ToString(i));
                sprinklerBlob.SetVector3I(sprinkler);
                i++;
            }
            blob.SetLong("count", nSprinklers);
            if (storedNumber > nSprinklers)
            {
                for (int s = nSprinklers; s < storedNumber; s++)
                {
                    blob.Delete(IntegerStrings.ToString(s));
                }
            }
            // Flushing the binding is what persists the edits to the .bsdb file.
            binding.Flush();
        }

        /// <summary>
        /// Reads the layout StoreSprinklers writes: "count", then keys "0" to count-1. Positions
        /// are appended to the in-memory list without the duplicate check AddSprinkler applies and
        /// without setting SprinklersNeedStore.
        /// </summary>
        public void LoadSprinklers()
        {
            var storeName = "sprinklerStorage";
            var target = PathFacade.GetFullPath(PathFacade.Combine(GameContext.ContentLoader.LocalContentDirectory, storeName + ".bsdb"));
            var binding = ServerContext.BlobStorage.Fetch(storeName, target);
            var blob = binding.Get();
            // A store with no "count" entry yields 0, so a missing file gives an empty load.
            var nSprinklers = (int)blob.GetLong("count", 0);
            for (var i = 0; i < nSprinklers; i++)
            {
                var sprinklerBlob = blob.GetBlob(IntegerStrings.ToString(i));
                var sprinkler = sprinklerBlob.GetVector3I();
                _sprinklers.Add(sprinkler);
            }
            binding.Flush();
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers that edit it change this object's
        /// sprinklers without setting SprinklersNeedStore.
        /// </summary>
        public List<Vector3I> GetSprinklers()
        {
            return _sprinklers;
        }

        /// <summary>
        /// Marks soil as watered by a sprinkler so DailyFarmPlotVisit waters it and skips the
        /// drought checks for the plant above.
        /// </summary>
        public void AddSprinklerWateredTile(Vector3I location)
        {
            if (!_sprinklerWateredTiles.Contains(location)) _sprinklerWateredTiles.Add(location);
        }

        public void ClearSprinklerWateredTiles()
        {
            _sprinklerWateredTiles.Clear();
        }

        /// <summary>
        /// Resolves a tile code in three steps: cached result, exact match in _materials, then any
        /// configured key contained in the code. For example, a code such as "soil.dark" with a key
        /// "soil" gets the "soil" rules. When several keys are substrings, the one enumerated last
        /// wins. With no match the default is used, and whatever is chosen, including null when no
        /// default was loaded, is cached for later calls.
        /// </summary>
        private TileConfig GetTileConfig(string code)
        {
            TileConfig ret;

            if (!_mapping.TryGetValue(code, out ret))
            {
                if (!_materials.TryGetValue(code, out ret))
                {
                    foreach (var key in _materials.Keys)
                    {
                        if (code.Contains(key))
                        {
                            ret = _materials[key];
                        }
                    }
                }
                // A null here means the code matched nothing and no "__default" entry exists; the
                // property reads in the callers then throw.
                ret = ret ?? _default;
                _mapping.Add(code, ret);
            }
            return ret;
        }

        public bool IsMaterialTillable(TileConfiguration material)
        {
            return GetTileConfig(material.Code).Tillable;
        }

        public bool IsMaterialTilled(TileConfiguration material)
        {
            return GetTileConfig(material.Code).Tilled;
        }

        public bool IsMaterialWaterable(TileConfiguration material)
        {
            return GetTileConfig(material.Code).Waterable;
        }

        public bool IsValidMaterialAboveTillable(Tile material)
        {
            return GetTileConfig(material.Configuration.Code).ValidAboveTillable;
        }

        public bool IsValidMaterialAboveDestroyed(Tile material)
        {
            return GetTileConfig(material.Configuration.Code).DestroyAboveTillable;
        }

        public bool IsWateredMaterial(TileConfiguration material)
        {
            return GetTileConfig(material.Code).Watered;
        }

        /// <summary>
        /// Builds the tilled tile for a tillable material, keeping the original tile's variant as
        /// masked by the tilled configuration. Throws a plain Exception when the material is not
        /// tillable or the tile above is not allowed, so callers such as HoeAction check both
        /// first.
        /// </summary>
        public Tile MakeTilledMaterial(Tile material, Tile aboveMaterial)
        {
            if (!IsMaterialTillable(material.Configuration)) throw new Exception();
            if (!IsValidMaterialAboveTillable(aboveMaterial)) throw new Exception();
            var config = GetTileConfig(material.Configuration.Code);
            var variant = material.Variant();
            // The original variant is passed through MaskPlacementVariant so it fits the tilled
            // configuration.
            variant = config.TilledMaterial.MaskPlacementVariant(variant);
            return config.TilledMaterial.MakeTile(variant);
        }

        /// <summary>
        /// Same variant-preserving swap as MakeTilledMaterial, toward the watered material; throws
        /// when the soil is not waterable, which is why every caller checks IsMaterialWaterable
        /// first.
        /// </summary>
        private Tile MakeWateredMaterial(Tile tile)
        {
            if (!IsMaterialWaterable(tile.Configuration)) throw new Exception();
            var config = GetTileConfig(tile.Configuration.Code);
            var variant = tile.Variant();
            variant = config.WateredMaterial.MaskPlacementVariant(variant);
            return config.WateredMaterial.MakeTile(variant);
        }

        /// <summary>
        /// Reverts watered soil to its dry form; no flag is checked, so UnwateredMaterial is set
        /// only for codes configured as watered and callers must check IsWateredMaterial first, as
        /// DailyVisit does.
        /// </summary>
        private Tile MakeUnwateredMaterial(Tile tile)
        {
            var config = GetTileConfig(tile.Configuration.Code);
            var variant = tile.Variant();
            variant = config.UnwateredMaterial.MaskPlacementVariant(variant);
            return config.UnwateredMaterial.MakeTile(variant);
        }

        /// <summary>
        /// Reloads the config and checks that it agrees with the tile database in both directions:
        /// every tillable entry needs a hoeable component, and every tile with a hoeable component
        /// must resolve to tillable rules. A mismatch throws, so startup fails rather than letting
        /// hoes act on unconfigured tiles.
        /// </summary>
        public void Initialize()
        {
            // _default is reset so a reload without a "__default" entry does not keep the earlier
            // one.
            _default = null;
            _materials.Clear();

            var blob = BlobResourceLoader.FetchBlob(GameContext.Resources, "farming.config");

            foreach (var entry in blob.GetBlob("materials").KeyValueIteratable)
            {
                TileConfig config = new TileConfig(entry);
                // The default entry is also checked for tillability below, since both branches
                // fall through to the same test.
                if (config.Code == "__default") _default = config; else _materials.Add(config.Code, config);
                if (config.Tillable)
                {
                    var tileConfiguration = GameContext.TileDatabase.GetTileConfiguration(config.Code);
                    if (!tileConfiguration.Components.Contains<Items.ItemComponents.HoeableComponent>())
                        throw new Exception("Tile " + config.Code + " configuread as tillable but does not have a \"hoeable\" component");
                }
            }

            // The config blob is released once parsed; the TileConfig objects keep only the values
            // read from it.
            Blob.Deallocate(ref blob);

            // This pass runs GetTileConfig on every hoeable material, so their rules are already
            // cached in _mapping once Initialize returns.
            foreach (var tile in GameContext.TileDatabase.AllMaterials())
                if (tile.Components.Contains<Items.ItemComponents.HoeableComponent>())
                    if (!GetTileConfig(tile.Code).Tillable)
                        throw new Exception("Tile " + tile.Code + " configuread with a \"hoeable\" component but not configured as tillable");
        }

        public bool IsTilledMaterial(TileConfiguration material)
        {
            return GetTileConfig(material.Code).Tilled;
        }

        /// <summary>
        /// Tills the soil at location when its rules allow it and the tile above is an allowed
        /// cover. Returns false with no change when either read fails, a rule forbids it, or totem
        /// protection refuses the replacement. aboveDestroyed reports whether the cover is
        /// configured to be destroyed; the tile above is left to the caller.
        /// </summary>
        public bool HoeAction(Entity entity, Vector3I location, EntityUniverseFacade facade, ChunkFetchKind kind, EntityId entityId, out bool aboveDestroyed)
        {
            aboveDestroyed = false;
            Tile target;

            //check against blob database to see if we can till the soil

            if (!facade.ReadTile(location, TileAccessFlags.None, kind, entityId, out target)) return false;
            Tile aboveTarget;

            var above = location + Vector3I.Up;
            if (!facade.ReadTile(above, TileAccessFlags.None, kind, entityId, out aboveTarget)) return false;

            if (!GameContext.FarmingDatabase.IsMaterialTillable(target.Configuration))
            {
                return false;
            }
            if (!GameContext.FarmingDatabase.IsValidMaterialAboveTillable(aboveTarget))
            {
                return false;
            }
            // Both checks above have already passed, so MakeTilledMaterial does not throw here.
            var tile = MakeTilledMaterial(target, aboveTarget);
            // The permission check uses totem protection and notifies the player, while the
            // replacement itself then uses no flags.
            if (!facade.CanReplaceTile(entity, location, tile, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, kind, entityId)) return false;
            facade.ReplaceTile(entity, location, tile, null, TileAccessFlags.None, kind, entityId);

            // aboveDestroyed is set only after the soil has been replaced, so it stays false on
            // every failed path.
            if (GameContext.FarmingDatabase.IsValidMaterialAboveDestroyed(aboveTarget))
            {
                aboveDestroyed = true;
            }

            return true;
        }

        /// <summary>
        /// Builds the grown-plant effect for the plant above soilLocation. With no plant there, the
        /// trigger is returned without data; otherwise it carries the plant's pick particles and
        /// offset for the current tile.
        /// </summary>
        public EffectTrigger MakePickedTrigger(Vector3I soilLocation, EntityUniverseFacade facade, ChunkFetchKind kind, EntityId entityId)
        {
            var effect = new EffectTrigger(GrownPlantEffectBuilder.KindCode());

            PlantConfiguration plant;
            Tile tile;

            if (!TryGetPlant(soilLocation, facade, kind, entityId, out plant, out tile)) return effect;

            var data = BlobAllocator.Blob(true);
            data.SetString("particles", plant.PickParticles(tile));
            data.FetchBlob("offset").SetVector3D(plant.PickOffset(tile));
            effect.Data = data;

            return effect;
        }

        /// <summary>
        /// Waters the soil at location and, first, advances the plant above it by one stage when
        /// that plant grows on watering. checkForEntities picks the permission check: entity
        /// blocking when true, totem protection when false, as in the sprinkler path in
        /// DailyFarmPlotVisit.
        /// </summary>
        public bool EntityWaterCanAction(Entity entity, Vector3I location, EntityUniverseFacade facade, ChunkFetchKind kind, EntityId entityId, bool checkForEntities)
        {
            Tile target;
            if (!facade.ReadTile(location, TileAccessFlags.None, kind, entityId, out target)) return false;
            // Non-waterable soil is rejected before anything changes, so MakeWateredMaterial below
            // cannot throw.
            if (!IsMaterialWaterable(target.Configuration)) return false;

            var above = location + Vector3I.Up;
            Tile aboveTarget;

            if (!facade.ReadTile(above, TileAccessFlags.None, kind, entityId, out aboveTarget)) return false;

            PlantConfiguration plant;
            if (GameContext.PlantDatabase.TryGetByTile(aboveTarget, out plant))
            {
                if (plant.GrowsOnWatering(aboveTarget))
                {
                    var newGrow = plant.MakeGrowTile(aboveTarget, GameContext.RandomSource);
                    // A refused plant change returns false before the soil is touched.
                    if (!ChangeTile(above, newGrow, facade, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities, kind, entityId)) return false;
                    // Quest registration follows the stage change, using the stage read before
                    // growing as the previous state.
                    RegisterOrDeregisterPlant(plant.IsQuestPlantStage(aboveTarget), newGrow, plant, facade, above);
                }
            }

            // A plant that grew above stays grown even when the soil replacement is refused below.
            var tile = MakeWateredMaterial(target);
            if (!facade.CanReplaceTile(entity, location, tile, checkForEntities ? TileAccessFlags.CheckEntities : TileAccessFlags.CheckTotemProtection, kind, entityId)) return false;
            facade.ReplaceTile(entity, location, tile, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, kind, entityId);
            return true;
        }

        /// <summary>
        /// Sets the plant above location straight to its final stage: a withered plant restarts as
        /// a fresh planted seed, then grows stage by stage until it can be picked or cannot grow
        /// further. All intermediate stages are computed locally; only the final tile is written,
        /// in one ChangeTile call.
        /// </summary>
        public bool EntityInstantGrowAction(Entity entity, Vector3I location, EntityUniverseFacade facade, ChunkFetchKind kind)
        {
            PlantConfiguration plant;
            Tile plantTile;
            if (!TryGetPlant(location, facade, kind, entity.Id, out plant, out plantTile)) return false;

            var wasQuest = plant.IsQuestPlantStage(plantTile);

            var above = location + Vector3I.Up;
            if (plant.IsWitheredTile(plantTile))
            {
                plantTile = plant.MakePlantedSeed(GameContext.RandomSource);
            }
            while (!plant.CanBePicked(plantTile) && plant.CanGrow(plantTile))
            {
                plantTile = plant.MakeGrowTile(plantTile, GameContext.RandomSource);
            }
            // Quest registration is updated only once the tile change has succeeded.
            if (!ChangeTile(above, plantTile, facade, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities, kind, entity.Id)) return false;
            RegisterOrDeregisterPlant(wasQuest, plantTile, plant, facade, above);
            return true;
        }

        /// <summary>
        /// Runs one daily tick for a plant and its soil. A growable plant may be removed on season
        /// change, wilt or wither out of season, and otherwise gets one roll per elapsed day to
        /// wilt, wither or grow; a tree plant can then become a structure. Finally the soil is
        /// dried unless weather watered it, or watered when weather is watering it and a plant sits
        /// above. Returns false only when a tile re-read fails or the final soil change is refused.
        /// </summary>
        public bool DailyVisit(Blob plantBlob, Vector3I plantLocation, Tile plantTile, Vector3I soilLocation, Tile soilTile, EntityUniverseFacade universe, bool weatherWatered, bool sprinklerWatered)
        {
            if (GameContext.PlantDatabase.IsGrowable(plantTile))
            {
                var today = (int)(universe.DayNightCycle().Day);
                var season = (int)(universe.DayNightCycle().GetSeason());
                bool changedTile = false;

                var random = GameContext.RandomSource;
                var requiresWatering = GameContext.PlantDatabase.RequiresWatering(plantTile);
                var plant = GameContext.PlantDatabase.GetByTile(plantTile.Configuration);

                // Plants set to break when out of season are removed at once and the soil step is
                // skipped.
                if ((plant.BreakOnSeasonChange) && (!(plant.LivesInSeason(SeasonHelper.FromInt(season)))))
                {
                    universe.RemoveTile(null, plantLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    return true;
                }

                // The "day" entry holds the day of the last recorded visit. Missing (-1) or later
                // than today, it is reset to yesterday so the loop below runs exactly one day.
                var lastVisitDay = plantBlob.GetLong("day", -1);
                if (lastVisitDay == -1 || lastVisitDay > today)
                {
                    lastVisitDay = today - 1;
                    TileUpdated(plantLocation, lastVisitDay, plant.GatherableIsHarvestable, season);
                }

                // Out of season with withering enabled, the plant wilts and then, in the same
                // call, withers if the wilted tile allows it; the tile is re-read between the two
                // so the wither check sees the wilted stage.
                if (universe.GetWitheringPlants() && (!(plant.LivesInSeason(SeasonHelper.FromInt(season)))))
                {
                    Vector2I jitter;

                    if (plant.CanWilt(plantTile, out jitter))
                    {
                        ChangeTile(plantLocation, plant.MakeWiltedTile(plantTile), universe, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        if (!universe.ReadTile(plantLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out plantTile)) return false;
                        changedTile = true;
                    }

                    if (plant.CanWither(plantTile, out jitter))
                    {
                        ChangeTile(plantLocation, plant.MakeWitheredTile(plantTile), universe, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        changedTile = true;
                    }

                    // The visit day is recorded even when nothing changed, so the elapsed-day
                    // count restarts from today.
                    TileUpdated(plantLocation, today, plant.GatherableIsHarvestable, season);
                }

                if (!changedTile)
                {
                    var waterd = IsWateredMaterial(soilTile.Configuration);
                    // One loop pass per elapsed day; with several days since the last visit,
                    // several rolls are made in a single call.
                    var days = today - lastVisitDay;

                    // Each roll succeeds when the value drawn from the plant's jitter range is at
                    // most drought - droughtChance. drought rises by 1 per day and droughtChance
                    // by the drawn value after each growth. Example: days=3, growth on day 0 with
                    // value 1 gives threshold 1 on day 0, 2-1=1 on day 1, then 3-1=2 on day 2.
                    int droughtChance = 0;
                    int drought = 1;

                    for (var d = 0; d < days; d++)
                    {
                        Vector2I jitter;
                        // Dry soil on a plant that needs water can wilt; a successful wilt ends
                        // this visit's daily rolls.
                        if ((!waterd) && requiresWatering && plant.CanWilt(plantTile, out jitter) && !sprinklerWatered)
                        {
                            var value = random.Next(jitter.X, jitter.Y);

                            if (value <= drought - droughtChance && universe.GetWitheringPlants() && ChangeTile(plantLocation, plant.MakeWiltedTile(plantTile), universe, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                            {
                                break;
                            }
                        }
                        // The wither roll uses the same threshold and also ends the rolls on
                        // success.
                        if ((!waterd) && requiresWatering && plant.CanWither(plantTile, out jitter) && !sprinklerWatered)
                        {
                            var value = random.Next(jitter.X, jitter.Y);

                            if (value <= drought - droughtChance && universe.GetWitheringPlants() && ChangeTile(plantLocation, plant.MakeWitheredTile(plantTile), universe, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                            {
                                break;
                            }
                        }

                        // A plant that needs water, is dry and can neither wilt nor wither stops
                        // here with today recorded, so it neither decays nor grows.
                        if ((!waterd) && requiresWatering && !plant.CanWilt(plantTile, out jitter) && !plant.CanWither(plantTile, out jitter) && !sprinklerWatered)
                        {
                            TileUpdated(plantLocation, today, plant.GatherableIsHarvestable, season);
                            break;
                        }

                        // Growth needs water from the soil or a sprinkler, or a plant that needs
                        // none; harvestable gatherables also get a coin-flip chance without water.
                        // CanGrow also takes the current season.
                        if ((waterd || sprinklerWatered || !requiresWatering || (plant.GatherableIsHarvestable && random.NextBool())) && plant.CanGrow(plantTile, SeasonHelper.FromInt(season), out jitter))
                        {
                            var value = random.Next(jitter.X, jitter.Y);
                            if (value <= drought - droughtChance)
                            {
                                var wasQuest = plant.IsQuestPlantStage(plantTile);
                                var plt = plant.MakeGrowTile(plantTile, random);
                                if (ChangeTile(plantLocation, plt, universe, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
                                {
                                    // After a growth the tile is re-read so the next day's rolls
                                    // see the new stage.
                                    RegisterOrDeregisterPlant(wasQuest, plt, plant, universe, plantLocation);
                                    droughtChance += value;
                                    if (!universe.ReadTile(plantLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out plantTile)) return false;
                                }
                            }
                        }
                        drought += 1;
                    }
                }

                if (plant.GrowsTree)
                {
                    // A tree plant whose tile has Alt() equal to 0 is replaced: the plant tile is
                    // removed and a template picked from the plant's structure pool is stamped at
                    // its position. When the pool picks nothing, the plant is simply removed.
                    if (plantTile.Alt() == 0)
                    {
                        StructurePool pool = ServerContext.StructureDatabase.GetStructurePool(plant.TreeStructurePoolCode);
                        Maybe<StructureTemplate> maybeTemplate = pool.Pick(GameContext.RandomSource);
                        universe.RemoveTile(null, plantLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        if (maybeTemplate.HasValue)
                        {
                            StructureTemplate template = maybeTemplate.Value;
                            Lyst<Tile> spawnedTiles;
                            template.StampOutSideWorldGen(plantLocation, 0u, universe, GameContext.RandomSource, false, out spawnedTiles, false,
                                ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                        }
                    }
                }
            }

            // soilTile is the tile read before this visit, so soil a sprinkler watered earlier in
            // DailyFarmPlotVisit is judged here by its earlier state.
            var watered = IsWateredMaterial(soilTile.Configuration);
            // Without weather watering, watered soil dries back to its unwatered form.
            if ((!weatherWatered) && watered)
            {
                return ChangeTile(soilLocation, MakeUnwateredMaterial(soilTile), universe, false, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            }
            // Weather waters dry waterable soil only when the tile above is a known plant; bare
            // soil stays dry.
            if (weatherWatered && !watered && IsMaterialWaterable(soilTile.Configuration))
            {
                Tile newPlantTile;
                PlantConfiguration newPlant;
                if (universe.ReadTile(plantLocation, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out newPlantTile) &&
                    GameContext.PlantDatabase.TryGetByTile(newPlantTile, out newPlant))
                    return ChangeTile(soilLocation, MakeWateredMaterial(soilTile), universe, false, null, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            }

            return true;
        }

        /// <summary>
        /// Entry point for one soil tile in the daily tick. It reads the tile above, waters
        /// sprinkler-covered soil (growing a plant that grows on watering), loads the plant's
        /// "farming" blob when the plant is growable, and runs DailyVisit. The blob is released
        /// here because DailyVisit only reads it.
        /// </summary>
        public bool DailyFarmPlotVisit(Vector3I soilLocation, Tile soilTile, Timestep step, Universe universe, bool weatherWatered)
        {
            var location = soilLocation + Vector3I.Up;
            Tile plantTile;
            if (!universe.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out plantTile)) return false;
            var sprinklerWatered = false;
            if (IsMaterialWaterable(soilTile.Configuration) && _sprinklerWateredTiles.Contains(soilLocation))
            {
                // The result is ignored, so sprinklerWatered is set even if the watering was
                // refused, and DailyVisit then skips the drought rolls.
                EntityWaterCanAction(null, soilLocation, universe, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, false);
                sprinklerWatered = true;
            }
            Blob plantBlob = null;
            // The blob is fetched only for growable plants, matching DailyVisit, which reads
            // plantBlob only inside its growable branch.
            if (GameContext.PlantDatabase.IsGrowable(plantTile))
                plantBlob = ServerContext.TileBlobDatabase.Get("farming", location);
            var result = DailyVisit(plantBlob, location, plantTile, soilLocation, soilTile, universe, weatherWatered, sprinklerWatered);
            if (plantBlob != null) Blob.Deallocate(ref plantBlob);
            return result;
        }

        /// <summary>
        /// Shared write path: checks permission with the given flags, replaces the tile, then
        /// stamps today's day and season into the tile blob under "gathering" for harvestable
        /// gatherables or "farming" otherwise. Returns false without writing anything when the
        /// replacement is not allowed.
        /// </summary>
        private static bool ChangeTile(Vector3I location, Tile tile, EntityUniverseFacade universe, bool isGatherable, Entity playerEntity, TileAccessFlags flags, ChunkFetchKind kind, EntityId entityId)
        {
            if (!universe.CanReplaceTile(playerEntity, location, tile, flags, kind, entityId)) return false;
            universe.ReplaceTile(playerEntity, location, tile, null, flags, kind, entityId);
            TileUpdated(location, universe.DayNightCycle().Day, isGatherable, universe.DayNightCycle().GetSeason());
            return true;
        }

        /// <summary>
        /// Records day and season for the tile at location; does nothing when no tile blob database
        /// is available. The blob is fetched, updated, stored back and released in that order.
        /// </summary>
        private static void TileUpdated(Vector3I location, long day, bool isGatherable, int season)
        {
            var world = ServerContext.TileBlobDatabase;
            if (world == null) return;
            var blob = world.Get(isGatherable ? "gathering" : "farming", location);
            blob.SetLong("day", day);
            blob.SetLong("season", season);
            ServerContext.TileBlobDatabase.Set(isGatherable ? "gathering" : "farming", location, blob);
            Blob.Deallocate(ref blob);
        }

        /// <summary>
        /// Plants tile one above the soil when the plant allows it there. While weather is watering
        /// crops, dry waterable soil is then watered too. Once the seed is placed the result is
        /// true, whether or not the soil watering succeeds.
        /// </summary>
        public bool PlaceSeed(Entity entity, Vector3I soilLocation, PlantConfiguration plant, Tile tile, EntityUniverseFacade facade, ChunkFetchKind kind, EntityId entityId)
        {
            if (!plant.CheckPlantability(entity, soilLocation, tile, facade)) return false;
            var location = soilLocation + Vector3I.Up;
            if (!ChangeTile(location, tile, facade, false, entity, TileAccessFlags.None, kind, entityId)) return false;
            string reason;
            if (!facade.WeatherWateringCrops(out reason)) return true;
            Tile existingTile;
            if (facade.ReadTile(soilLocation, TileAccessFlags.None, kind, entityId, out existingTile) && IsMaterialWaterable(existingTile.Configuration) && !IsWateredMaterial(existingTile.Configuration))
                ChangeTile(soilLocation, MakeWateredMaterial(existingTile), facade, false, entity, TileAccessFlags.IgnoreEntities | TileAccessFlags.SuppressChangedChunkSubscription, kind, entityId);
            return true;
        }

        /// <summary>
        /// Passes an interaction to the plant above soilLocation; with no plant there nothing
        /// happens.
        /// </summary>
        public void EntityInteract(Entity entity, Vector3I soilLocation, EntityUniverseFacade facade, ChunkFetchKind kind)
        {
            PlantConfiguration plant;
            Tile tile;
            if (TryGetPlant(soilLocation, facade, kind, entity.Id, out plant, out tile)) plant.EntityInteract(tile, entity, facade);
        }

        /// <summary>
        /// Looks for a plant one tile above the soil. On a failed read plant stays null and false
        /// is returned; tile then holds whatever ReadTile gave back.
        /// </summary>
        public bool TryGetPlant(Vector3I soilLocation, EntityUniverseFacade facade, ChunkFetchKind kind, EntityId entityId, out PlantConfiguration plant, out Tile tile)
        {
            var location = soilLocation + Vector3I.Up;
            plant = null;
            if (!facade.ReadTile(location, TileAccessFlags.None, kind, entityId, out tile)) return false;
            if (!GameContext.PlantDatabase.TryGetByTile(tile, out plant)) return false;
            return true;
        }

        /// <summary>
        /// Breaks the plant above the soil: its harvest (when pickable) and possibly a seed are
        /// dropped at the soil, the plant becomes its remains tile, and a break effect plays. Seed
        /// and remains come from the tile read before the harvest, even though harvesting may
        /// already have changed the tile. Returns false when there is no plant or the remains tile
        /// cannot be placed; items are dropped before that replacement is attempted.
        /// </summary>
        public bool EntityBreakPlant(Entity entity, EntityUniverseFacade facade, Vector3I soilLocation, ChunkFetchKind kind, bool tryDropSeed = true)
        {
            PlantConfiguration plant;
            Tile tile;
            if (!TryGetPlant(soilLocation, facade, kind, entity.Id, out plant, out tile)) return false;
            var location = soilLocation + Vector3I.Up;
            var drops = new List<ItemStack>();
            EntityHarvestPlant(entity, facade, soilLocation, drops, kind);
            // A seed drops only for a plant that is neither ready to pick nor withered; with
            // tryDropSeed false, the plant's own DropsSeed rule decides.
            if ((tryDropSeed || plant.DropsSeed(tile)) && (!plant.CanBePicked(tile)) && (!plant.IsWitheredTile(tile)))
                drops.Add(new ItemStack(Items.Farming.Seed.SeedToolBuilder.FromMaterial(tile.Configuration), 1));
            foreach (var item in drops)
                Entities.ItemEntityBuilder.SpawnDroppedItem(entity, facade, item, soilLocation.ToTileCenterVector3D(), Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
            var remains = plant.MakeRemainsTile(tile);
            if (ChangeTile(location, remains, facade, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities, kind, entity.Id))
            {
                // Quest registration compares the stage before breaking with the remains tile.
                RegisterOrDeregisterPlant(plant.IsQuestPlantStage(tile), remains, plant, facade, location);
                BaseEffects.BreakTileEffect(entity, tile.Configuration.DamageSoundGroup, BaseEffects.BreakParticleCode, location.ToTileCenterVector3D(), tile.Configuration.FaceColor[2]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps quest registration in line with the plant stage: a quest stage is registered, and
        /// a plant that just left a quest stage is deregistered. When neither holds, nothing
        /// happens. Both branches fetch the tile state logic synchronously and do nothing when it
        /// is not quest plant logic.
        /// </summary>
        public void RegisterOrDeregisterPlant(bool previouslyQuest, Tile current, PlantConfiguration plant, EntityUniverseFacade facade, Vector3I loc)
        {
            if (plant.IsQuestPlantStage(current))
            {
                TileStateEntityLogic logic;
                if (facade.TryFetchTileStateEntityLogic(loc, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out logic))
                {
                    QuestPlantTileStateEntityLogic questPlantLogic = logic as QuestPlantTileStateEntityLogic;
                    if (questPlantLogic != null)
                    {
                        questPlantLogic.RegisterAsQuestEntity();
                    }
                }
            }
            else
            if (previouslyQuest)
            {
                TileStateEntityLogic logic;
                if (facade.TryFetchTileStateEntityLogic(loc, TileAccessFlags.SynchronousWait, ChunkFetchKind.Synchronous, EntityId.NullEntityId, out logic))
                {
                    QuestPlantTileStateEntityLogic questPlantLogic = logic as QuestPlantTileStateEntityLogic;
                    if (questPlantLogic != null)
                    {
                        questPlantLogic.DeregisterAsQuestEntity();
                    }
                }
            }
        }

        /// <summary>
        /// False when there is no plant above the soil; otherwise the plant's own pick rule
        /// decides.
        /// </summary>
        public bool CanBePicked(Entity entity, EntityUniverseFacade facade, Vector3I soilLocation, ChunkFetchKind kind)
        {
            PlantConfiguration plant;
            Tile tile;
            if (TryGetPlant(soilLocation, facade, kind, entity.Id, out plant, out tile)) return plant.CanBePicked(tile);
            return false;
        }

        /// <summary>
        /// Picks the plant above the soil, appending its treasure to items. Harvestable gatherables
        /// with a single alt are removed and replaced by sky; other plants have their quest
        /// registration cleared when at a quest stage and become their picked tile. A statistic
        /// counts each successful change.
        /// </summary>
        public bool EntityHarvestPlant(Entity entity, EntityUniverseFacade facade, Vector3I soilLocation, List<ItemStack> items, ChunkFetchKind kind)
        {
            PlantConfiguration plant;
            Tile tile;
            if (!TryGetPlant(soilLocation, facade, kind, entity.Id, out plant, out tile)) return false;
            var location = soilLocation + Vector3I.Up;
            if (!plant.CanBePicked(tile)) return false;

            var gatheredTreasure = plant.PickedTreasure(tile);
            // Treasure is added before the tile change, so items holds it even when the change
            // below is refused.
            if (gatheredTreasure != null) items.AddRange(GameContext.TreasureDatabase.Spawn(gatheredTreasure));

            if (plant.GatherableIsHarvestable && tile.Configuration.AltsCount == 1)
            {
                // The sky tile stands for an empty space, so a single-alt gatherable disappears
                // once picked.
                var changed = ChangeTile(location, GameContext.TileDatabase.GetTileConfiguration(Core.Constants.SkyCode).MakeTile(), facade, true, null, TileAccessFlags.IgnoreEntities, kind, entity.Id);
                if (changed)
                {
                    if (plant.GatherableIsHarvestable)
                        ServerContext.Statistics.UpdateStatistic(Statistic.ItemsGathered, 1);
                    else
                        ServerContext.Statistics.UpdateStatistic(Statistic.PlantsHarvested, 1);
                }
                return changed;
            }

            // Deregistration happens before the picked tile is written and is not undone if that
            // write is refused.
            if (plant.IsQuestPlantStage(tile))
            {
                TileStateEntityLogic logic;
                if (facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.SynchronousWait, kind, entity.Id, out logic))
                {
                    QuestPlantTileStateEntityLogic questPlantLogic = logic as QuestPlantTileStateEntityLogic;
                    if (questPlantLogic != null)
                    {
                        questPlantLogic.DeregisterAsQuestEntity();
                    }
                }
            }

            var returnVal = ChangeTile(location, plant.MakePickedTile(tile), facade, plant.GatherableIsHarvestable, null, TileAccessFlags.IgnoreEntities, kind, entity.Id);
            if (returnVal)
            {
                if (plant.GatherableIsHarvestable)
                    ServerContext.Statistics.UpdateStatistic(Statistic.ItemsGathered, 1);
                else
                    ServerContext.Statistics.UpdateStatistic(Statistic.PlantsHarvested, 1);
            }
            return returnVal;
        }

        /// <summary>
        /// True only when a plant exists above the soil and its DropsSeed rule holds for the
        /// current tile.
        /// </summary>
        public bool CanDropSeed(Entity entity, EntityUniverseFacade facade, Vector3I soilLocation, ChunkFetchKind kind)
        {
            PlantConfiguration plant;
            Tile tile;
            return TryGetPlant(soilLocation, facade, kind, entity.Id, out plant, out tile) && plant.DropsSeed(tile);
        }

        /// <summary>
        /// Rules for one tile code, parsed from a config entry whose key is the code. Target
        /// materials are looked up only when their flag is set, so TilledMaterial, WateredMaterial
        /// and UnwateredMaterial stay null otherwise. That is why the Make methods check the
        /// matching flag first, or rely on their callers to.
        /// </summary>
        private sealed class TileConfig
        {
            public TileConfig(KeyValuePair<string, BlobEntry> entry)
            {
                Code = entry.Key;
                var blob = entry.Value.Blob();
                // Missing flags read as false, so an entry with no fields gives a tile that cannot
                // be tilled, covered or watered.
                Tillable = blob.GetBool("tillable", false);
                Tilled = blob.GetBool("tilled", false);
                ValidAboveTillable = blob.GetBool("validAboveTillable", false);
                DestroyAboveTillable = blob.GetBool("destroyAboveTillable", false);
                if (Tillable) TilledMaterial = GameContext.TileDatabase.GetTileConfiguration(blob.GetString("tilledMaterial"));
                Waterable = blob.GetBool("waterable", false);
                if (Waterable) WateredMaterial = GameContext.TileDatabase.GetTileConfiguration(blob.GetString("wateredMaterial"));
                Watered = blob.GetBool("watered", false);
                if (Watered) UnwateredMaterial = GameContext.TileDatabase.GetTileConfiguration(blob.GetString("unwateredMaterial"));
            }
            public string Code { get; private set; }
            public bool Tillable { get; private set; }
            public bool ValidAboveTillable { get; private set; }
            public bool DestroyAboveTillable { get; private set; }
            public TileConfiguration TilledMaterial { get; private set; }
            public TileConfiguration WateredMaterial { get; private set; }
            public bool Tilled { get; private set; }
            public bool Waterable { get; private set; }
            public bool Watered { get; private set; }
            public TileConfiguration UnwateredMaterial { get; private set; }
        }
    }
}
