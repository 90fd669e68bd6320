/*
 * Decides where catchable bugs and harvestable plants appear, keeps their per-location state, and
 * handles catching, breaking and replacing bug entities. Each location's state lives in the tile
 * blob database under the "gathering" key, with fields such as kind, spawned, leaveDay,
 * spawnChance, debug and stored area data. Initialize must run first: it builds the
 * tile-code-to-item map and sizes the pooled arrays used by PickCatchable and PickHarvestable.
 * Visits and condition checks gate spawning on season, weather, festival, village globals and
 * date. Picks weight every eligible candidate, choose one, and release the tile maps of the
 * others, while removal and recycling re-pick a different bug for the same location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Behavior;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Farming;
using Dornenor.Festivals;
using Dornenor.Items;
using Dornenor.Journal;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Server;
using Dornenor.TileStates;
using Dornenor.Tiles;
using Dornenor.WorldGen;
using static Dornenor.WorldGen.WorldGenConfiguration;

namespace Dornenor.Gatherables
{
    /// <summary>
    /// Holds the catchable map and the pick pools. Its public methods read and write the shared
    /// tile blob database and GameContext services.
    /// </summary>
    public sealed class GatheringDatabase
    {
        /// <summary>
        /// Key is a tile configuration code and value is the catchable item that uses that tile. It
        /// is filled only by Initialize, and two items claiming one tile code make Initialize
        /// throw.
        /// </summary>
        private readonly Dictionary<string, ItemConfiguration> _catchablesByTile = new Dictionary<string, ItemConfiguration>();

        /// <summary>
        /// Pooled scratch arrays for the pick methods. Each entry pairs a weight with a candidate.
        /// An array is taken, filled, sorted and returned within one call. Both stay null until
        /// Initialize runs.
        /// </summary>
        private FixedSizeArrayAllocator<KeyValuePair<double, PickedHarvestable>> _pickedHarvestableAllocator;
        private FixedSizeArrayAllocator<KeyValuePair<double, PickedCatchable>> _pickedCatchableAllocator;

        /// <summary>
        /// Rebuilds the map from scratch on every call, so calling it twice does not trip the
        /// duplicate check with old entries. Throws if the item database or its catchable list is
        /// missing.
        /// </summary>
        public void Initialize()
        {
            _catchablesByTile.Clear();

            if (GameContext.ItemDatabase == null)
            {
                throw new NullReferenceException("GameContext.ItemDatabase");
            }

            var catchableGatherables = GameContext.ItemDatabase.GetCatchableGatherables();
            if (catchableGatherables == null)
            {
                throw new NullReferenceException("catchableGatherables");
            }

            foreach (var pair in catchableGatherables)
            {
                // pair.B is the tile configuration and pair.A is the item. The tile code must be
                // unique because catching and removal look the item up by tile code alone.
                if (_catchablesByTile.ContainsKey(pair.B.Code))
                {
                    throw new Exception(
                        "Duplicate catchable gatherable with code :" + pair.B.Code +
                        " itemConfiguration:" + pair.A.Code);
                }

                _catchablesByTile.Add(pair.B.Code, pair.A);
            }

            var harvestableGatherables = GameContext.PlantDatabase.GetHarvestableGatherables();

            // Capacity equals the number of harvestable candidates, since PickHarvestable stores
            // at most one entry per candidate.
            _pickedHarvestableAllocator = new FixedSizeArrayAllocator<KeyValuePair<double, PickedHarvestable>>(harvestableGatherables.Count, true, 2, new KeyValuePair<double, PickedHarvestable>(13d, default(PickedHarvestable)));
            _pickedHarvestableAllocator.SetMode(true);

            // Sized from the map count, which after the duplicate check equals the number of
            // catchable pairs that PickCatchable iterates.
            _pickedCatchableAllocator = new FixedSizeArrayAllocator<KeyValuePair<double, PickedCatchable>>(_catchablesByTile.Count, true, 2, new KeyValuePair<double, PickedCatchable>(13d, default(PickedCatchable)));
            _pickedCatchableAllocator.SetMode(true);
        }

        /// <summary>
        /// A blob with no "kind" reads as an empty string, so it matches neither kind.
        /// </summary>
        public bool IsTileBlobCatchable(Blob blob)
        {
            return blob.GetString("kind", "") == GatherableComponent.CatchableConfig.KindCode();
        }

        public bool IsTileBlobHarvestable(Blob blob)
        {
            return blob.GetString("kind", "") == GatherableComponent.HarvestableConfig.KindCode();
        }

        /// <summary>
        /// True only when the stored spawned flag is set and exactly one bug entity is bound to the
        /// location. When several are bound, TryGetBugEntityAt throws, and the exception passes
        /// through here uncaught.
        /// </summary>
        public bool IsCatchableSpawned(EntityUniverseFacade facade, Vector3I location, Blob tileBlob, ChunkFetchKind kind, EntityId entityId)
        {
            return tileBlob.GetBool("spawned", false) && LocationHasCatchable(facade, location, kind, entityId);
        }

        public static bool LocationHasCatchable(EntityUniverseFacade facade, Vector3I location, ChunkFetchKind kind, EntityId entityId)
        {
            Entity entity;
            return TryGetBugEntityAt(facade, location, kind, entityId, out entity);
        }

        public bool IsTileCatchable(Tile tile)
        {
            return _catchablesByTile.ContainsKey(tile.Configuration.Code);
        }

        public bool TryGetCatchableByTile(Tile tile, out ItemConfiguration catchable)
        {
            return _catchablesByTile.TryGetValue(tile.Configuration.Code, out catchable);
        }

        public bool TryGetCatchableByTile(TileConfiguration tile, out ItemConfiguration catchable)
        {
            return _catchablesByTile.TryGetValue(tile.Code, out catchable);
        }

        /// <summary>
        /// Harvestable only when the plant database maps the tile to a plant and that plant's
        /// configuration flags it as a harvestable gatherable.
        /// </summary>
        public bool IsTileHarvestable(Tile tile)
        {
            PlantConfiguration plant;
            return GameContext.PlantDatabase.TryGetByTile(tile, out plant) && plant.GatherableIsHarvestable;
        }

        /// <summary>
        /// The tile directly below must be readable and not open. A below tile that cannot be read
        /// counts as not grounded.
        /// </summary>
        public bool IsTileGrounded(EntityUniverseFacade universe, Tile tile, Vector3I location, TileAccessFlags flags, ChunkFetchKind kind, EntityId entityId)
        {
            Tile belowTile;
            return universe.ReadTile(location + Direction.Down.ToVector(), flags, kind, entityId, out belowTile) && !belowTile.Configuration.Open;
        }

        /// <summary>
        /// Validates the target cell and fills results with the placements that auto-tiling would
        /// make. Without replace, the cell must be open. With replace, a non-open cell is still
        /// accepted when the configuration being placed is a registered catchable tile. Returns
        /// true only when auto-tiling produced at least one placement.
        /// </summary>
        public bool CanCreateCatchableTile(EntityUniverseFacade universe, TileConfiguration configuration, Vector3I location, Vector3IMap<Tile> results, bool replace, ChunkFetchKind kind, EntityId entityId)
        {
            Tile checkTile;
            if (!universe.ReadTile(location, TileAccessFlags.None, kind, entityId, out checkTile))
            {
                return false;
            }

            if (replace)
            {
                if (!_catchablesByTile.ContainsKey(configuration.Code) && !checkTile.Configuration.Open)
                {
                    return false;
                }
            }
            else if (!checkTile.Configuration.Open)
            {
                return false;
            }

            TileProcessLogic.AutoTileProcess(configuration, 0, location, location, 0u, universe, TileAccessFlags.None, kind, results);
            return results.Count > 0;
        }

        /// <summary>
        /// Picks one placement uniformly at random. For example, with 3 placements, Next(3)
        /// returning 2 skips two entries and takes the third. The offset and tile are copied out
        /// before the pooled map is cleared and released.
        /// </summary>
        public bool TryCreateCatchableTile(EntityUniverseFacade universe, TileConfiguration configuration, Vector3I location, ChunkFetchKind kind, EntityId entityId, out Vector3I? offset, out Tile? result)
        {
            offset = null;
            result = null;
            var placements = Allocator.TileVector3IMap.Allocate();
            if (!CanCreateCatchableTile(universe, configuration, location, placements, false, kind, entityId))
            {
                Allocator.TileVector3IMap.Release(ref placements);
                return false;
            }
            var skipCount = GameContext.RandomSource.Next(placements.Count);
            foreach (var placement in placements)
            {
                if (skipCount == 0)
                {
                    offset = placement.Key;
                    result = placement.Value;
                    // The map is emptied before it goes back to the pool, so the next user starts
                    // with no leftover placements.
                    placements.Clear();
                    Allocator.TileVector3IMap.Release(ref placements);
                    return true;
                }
                --skipCount;
            }

            // The skip counter starts below placements.Count, so this is reached only if
            // enumeration yields fewer entries than Count reported.
            throw new Exception();
        }

        /// <summary>
        /// Succeeds only when the tile code maps to an item whose GatherableComponent exists and
        /// reports itself catchable. On failure the out value is the default config.
        /// </summary>
        public bool TryGetCatchableComponent(TileConfiguration tileConfig, out GatherableComponent.CatchableConfig component)
        {
            component = default(GatherableComponent.CatchableConfig);
            ItemConfiguration item;
            if (!_catchablesByTile.TryGetValue(tileConfig.Code, out item))
            {
                return false;
            }

            var itemComponent = item.Components.GetOrDefault<GatherableComponent>();
            if (itemComponent == null || !itemComponent.IsCatchable())
            {
                return false;
            }

            component = itemComponent.Catching;
            return true;
        }

        /// <summary>
        /// Checks run in this order: stored blob, catchable component, debug bypass, season,
        /// weather, festival, village globals, real-time date window, then leave day. The first
        /// failing check returns false. A blob marked debug skips everything after the component
        /// lookup, including the leave day. The component is returned only on success.
        /// </summary>
        public bool CheckCatchableConditions(EntityUniverseFacade facade, Tile tile, Vector3I location, out GatherableComponent.CatchableConfig catchableComponent)
        {
            catchableComponent = default(GatherableComponent.CatchableConfig);
            Blob blob;
            if (!ServerContext.TileBlobDatabase.TryGet("gathering", location, out blob))
            {
                return false;
            }

            // Proactively clean up old, unused blob data
            blob.Delete("attachOffset");
            blob.Delete("season");
            blob.Delete("itemCode");

            GatherableComponent.CatchableConfig component;
            if (!TryGetCatchableComponent(tile.Configuration, out component))
            {
                return false;
            }

            var debug = blob.GetBool("debug", false);
            if (debug)
            {
                catchableComponent = component;
                return true;
            }

            var season = facade.DayNightCycle().GetSeason();
            if (!SeasonHelper.HasFlag(component.Seasons, season.FromInt()))
            {
                return false;
            }

            // Weather is checked only for catchables flagged to leave during off weather; others
            // ignore the current weather here.
            if (component.LeaveDuringOffWeather && !IsSpawnableWeather(component.SpawnWeathers, facade.GetWeather()))
            {
                return false;
            }

            if (!IsSpawnableFestival(component.SpawnFestivals, facade))
            {
                return false;
            }

            if (!IsSpawnableGlobal(component.Globals, null))
            {
                return false;
            }

            // Uses the wall-clock UTC date, not the in-game day, so date windows follow real time.
            if (!IsSpawnableDate(DateTime.UtcNow, component.SpawnStartDate, component.SpawnEndDate))
            {
                return false;
            }

            var day = facade.DayNightCycle().Day;
            // The first successful check stamps a leave day and saves the blob. Later checks fail
            // once the in-game day reaches it. For example, with leaveDay 12, day 11 passes and
            // day 12 fails.
            if (!blob.Contains("leaveDay"))
            {
                blob.SetLong("leaveDay", GetLeaveDay(day));
                ServerContext.TileBlobDatabase.Set("gathering", location, blob);
            }
            else if (day >= blob.GetLong("leaveDay", 0))
            {
                return false;
            }

            catchableComponent = component;
            return true;
        }

        /// <summary>
        /// A spawn chance stored for the location overrides the catchable's configured default.
        /// Without a blob, or without the field, the config value is used.
        /// </summary>
        public double GetSpawnChance(Vector3I location, GatherableComponent.CatchableConfig currentCatchable)
        {
            Blob blob;
            if (ServerContext.TileBlobDatabase.TryGet("gathering", location, out blob))
            {
                return blob.GetDouble("spawnChance", currentCatchable.SpawnChance);
            }

            return currentCatchable.SpawnChance;
        }
        /// <summary>
        /// A location without a gathering blob returns true without any farming work. Otherwise the
        /// plant's attached tile is found by adding the stored attachOffset to the location. The
        /// visit fails if that tile cannot be read, and the daily growth logic is delegated to the
        /// farming database with this blob.
        /// </summary>
        public bool DailyHarvestableVisit(Universe universe, Vector3I location, Tile tile, bool weatherWatered)
        {
            Blob blob;
            if (!ServerContext.TileBlobDatabase.TryGet("gathering", location, out blob))
            {
                return true;
            }

            var attachOffset = blob.FetchBlob("attachOffset").GetVector3I();
            var place = attachOffset + location;
            Tile placeTile;
            return universe.ReadTile(place, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out placeTile)
                && GameContext.FarmingDatabase.DailyVisit(blob, location, tile, place, placeTile, universe, weatherWatered, false);
        }

        /// <summary>
        /// Places a catchable tile, marks the location as spawned with a fresh leave day, saves the
        /// blob, then spawns a bug entity at the tile centre. The entity's blob names the placed
        /// tile's code and variant and the location, with forceVisit set.
        /// </summary>
        public bool CatchableInitialVisit(Universe universe, Blob catchableBlob, Vector3I location, Tile tile, int daysPassedTotal, ChunkFetchKind kind, EntityId entityId)
        {
            Tile? result;
            Vector3I? offset;

            // Fails if no placement could be made, or if the placement call did not produce both
            // an offset and a tile.
            if (!TryCreateCatchableTile(universe, tile.Configuration, location, kind, entityId, out offset, out result) || ((!offset.HasValue || !result.HasValue)))
            {
                return false;
            }

            catchableBlob.SetBool("spawned", true);
            catchableBlob.SetLong("leaveDay", GetLeaveDay(universe.DayNightCycle().Day));
            ServerContext.TileBlobDatabase.Set("gathering", location, catchableBlob);

            var itemBlob = BlobAllocator.Blob(true);
            itemBlob.SetString("tileCode", result.Value.Configuration.Code);
            itemBlob.SetLong("tileVariant", result.Value.Variant());
            itemBlob.FetchBlob("tileLocation").SetVector3I(location);
            itemBlob.SetBool("forceVisit", true);

            BugEntityBuilder.Spawn(location.ToTileCenterVector3D(), itemBlob, universe);
            return true;
        }

        /// <summary>
        /// Re-checks the stored plant against season, weather and festival, then rolls whether it
        /// grew over the days passed. If it did, it plants a random seed tile, places one
        /// auto-tiled result and records the attachment, planting day and season in the blob.
        /// </summary>
        public bool HarvestableInitialVisit(Universe universe, Blob plantBlob, Vector3I location, Tile tile, int daysPassedTotal)
        {
            PlantConfiguration plant;

            if (!GameContext.PlantDatabase.TryGet(plantBlob.GetString("code"), out plant))
            {
                return false;
            }

            var season = universe.DayNightCycle().GetSeason().FromInt();

            if (!plant.LivesInSeason(season))
            {
                return false;
            }

            var harvesting = plant.Components.Get<GatherableComponent>().Harvesting;
            if (!IsSpawnableWeather(harvesting.SpawnWeathers, universe.WeatherManager.CurrentWeatherCode))
            {
                return false;
            }

            if (!IsSpawnableFestival(harvesting.SpawnFestivals, universe))
            {
                return false;
            }

            // The plant survives the roll with probability 1 - (1 - GrowthChance)^days. For
            // example, GrowthChance 0.25 over 2 days gives 0.75^2 = 0.5625, so rolls up to 0.5625
            // fail and about 44% pass.
            if (GameContext.RandomSource.NextFloat(0.0f, 1.0f) <= Math.Pow(1.0f - plant.GrowthChance, daysPassedTotal))
            {
                return false;
            }

            Tile checkTile;
            if (!universe.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out checkTile) || (!tile.Configuration.Open))
            {
                return false;
            }

            // Builds a seed tile for the plant, then auto-tiles it using the rotation encoded in
            // the seed's own variant.
            tile = plant.MakePlantedSeed(GameContext.RandomSource);
            var results = Allocator.TileVector3IMap.Allocate();
            TileProcessLogic.AutoTileProcess(tile.Configuration, (int)tile.Configuration.Rotation(tile.Variant()), location, location, tile.Variant(), universe, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, results);

            if (results.Count == 0)
            {
                Allocator.TileVector3IMap.Release(ref results);
                return false;
            }

            var randomSource = GameContext.RandomSource;
            // Uniform choice among the auto-tile results, using the same skip-count walk as
            // TryCreateCatchableTile.
            var count = randomSource.Next(results.Count);
            var chosen = default(KeyValuePair<Vector3I, Tile>);

            foreach (var source in results)
            {
                if (count == 0)
                {
                    chosen = source;
                    break;
                }

                --count;
            }

            // The map is returned to the pool before chosen is used. chosen is a copy,
            // so it is still valid.
            results.Clear();
            Allocator.TileVector3IMap.Release(ref results);
            // The chosen tile is placed only if the server allows it. A refusal leaves the blob
            // unsaved and the location unchanged.
            if (!universe.CanServerPlaceTile(location, chosen.Value, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId))
            {
                return false;
            }

            universe.ServerPlaceTile(location, chosen.Value, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            plantBlob.FetchBlob("attachOffset").SetVector3I(chosen.Key);
            // Backdates the stored day by the days passed. For example, on day 20 with 3 days
            // passed, the stored day is 18.
            plantBlob.SetLong("day", universe.DayNightCycle().Day - daysPassedTotal + 1);
            plantBlob.SetLong("season", universe.DayNightCycle().GetSeason());
            ServerContext.TileBlobDatabase.Set("gathering", location, plantBlob);
            return true;
        }

        /// <summary>
        /// Marks the location as a spawned catchable with the given spawn chance and debug flag.
        /// The leave day is renewed only on request. Area fields (inVillage, inBuilding, biome,
        /// customBiome) are not written by this overload.
        /// </summary>
        public void InitialiseCatchableState(Vector3I location, int currentDay, bool updateLeaveDay, double spawnChance, bool debug = false)
        {
            var blob = ServerContext.TileBlobDatabase.Get("gathering", location);
            blob.SetString("kind", GatherableComponent.CatchableConfig.KindCode());
            blob.SetBool("spawned", true);
            if (updateLeaveDay) blob.SetLong("leaveDay", GetLeaveDay(currentDay));
            blob.SetDouble("spawnChance", spawnChance);
            blob.SetBool("debug", debug);
            ServerContext.TileBlobDatabase.Set("gathering", location, blob);
        }

        /// <summary>
        /// Writes the full catchable state, including area data. The leave day is stamped only when
        /// spawned, and debug is kept only for spawned state, so a non-spawned location never stays
        /// in debug mode.
        /// </summary>
        public void InitialiseCatchableState(Vector3I location, int currentDay, bool spawned, bool inVillage, bool inBuilding, BiomeType biome, double spawnChance, string customBiome = "", bool debug = false)
        {
            var blob = ServerContext.TileBlobDatabase.Get("gathering", location);
            blob.SetString("kind", GatherableComponent.CatchableConfig.KindCode());
            blob.SetBool("spawned", spawned);
            if (spawned) blob.SetLong("leaveDay", GetLeaveDay(currentDay));
            blob.SetBool("inVillage", inVillage);
            blob.SetBool("inBuilding", inBuilding);
            // The biome is narrowed to a byte and stored as a long. Readers cast the long back to
            // BiomeType.
            blob.SetLong("biome", (byte)biome);
            blob.SetDouble("spawnChance", spawnChance);
            blob.SetString("customBiome", customBiome);
            blob.SetBool("debug", spawned && debug);
            ServerContext.TileBlobDatabase.Set("gathering", location, blob);
        }

        /// <summary>
        /// Stores everything DailyHarvestableVisit and the farming logic read later: the kind,
        /// plant code, offset of the attached tile, planting day and area data.
        /// </summary>
        public void InitialiseHarvestableState(Vector3I location, Vector3I attachOffset, string plantCode, int currentDay, bool inVillage, bool inBuilding, BiomeType biome)
        {
            var blob = ServerContext.TileBlobDatabase.Get("gathering", location);
            blob.SetString("kind", GatherableComponent.HarvestableConfig.KindCode());
            blob.SetString("code", plantCode);
            blob.FetchBlob("attachOffset").SetVector3I(attachOffset);
            blob.SetLong("day", currentDay);
            blob.SetBool("inVillage", inVillage);
            blob.SetBool("inBuilding", inBuilding);
            blob.SetLong("biome", (byte)biome);

            ServerContext.TileBlobDatabase.Set("gathering", location, blob);
        }

        /// <summary>
        /// The leave day is the current day plus the base live days plus a random extra from
        /// Next(spread), the same call used elsewhere here as a 0-based index. For example, with 5
        /// live days and a spread of 3, day 10 gives 15, 16 or 17.
        /// </summary>
        private static int GetLeaveDay(int currentDay)
        {
            return currentDay + Constants.GatherableLiveDays + GameContext.RandomSource.Next(Constants.GatherableLiveDaysSpread);
        }

        /// <summary>
        /// Resolves the one bug entity at the cursor and the compound tile's core. It removes the
        /// bug, drops either the catchable's treasure or the item itself near the catcher, and
        /// plays a break effect. If several bugs share the tile, the error is logged and the catch
        /// fails; the extras may already have been removed by TryGetBugEntityAt.
        /// </summary>
        public bool EntityCatch(Entity entity, EntityUniverseFacade facade, Vector3I cursor, ChunkFetchKind kind, EntityId entityId)
        {
            Entity bugEntity;
            try
            {
                if (!TryGetBugEntityAt(facade, cursor, kind, entityId, out bugEntity))
                {
                    return false;
                }
            }
            catch (MultipleBugEntityException e)
            {
                Logger.LogException(e);
                return false;
            }

            Tile tile;
            ItemConfiguration itemConfiguration;
            // The cursor is replaced by the compound tile's core location, so the particle offset
            // and the catchable lookup use the core tile.
            if (!facade.FindReadCompoundTileCore(cursor, TileAccessFlags.None, kind, entityId, out cursor, out tile) || !_catchablesByTile.TryGetValue(tile.Configuration.Code, out itemConfiguration))
            {
                return false;
            }

            // The particle offset and colour are read from the tile before the bug is removed.
            var tileObjectParticleOffset = BaseEffects.FetchTileObjectParticleOffset(tile, cursor);
            var color = tile.Configuration.FaceColor[2];
            bugEntity.BugEntityLogic.Remove(facade, false);

            var gatherable = itemConfiguration.Components.Get<GatherableComponent>();
            var catchTreasure = gatherable.Catching.CatchTreasure;

            // A non-empty catch treasure replaces the item drop with every stack the treasure
            // table spawns, and this branch records no BugsCaught statistic.
            if (!string.IsNullOrEmpty(catchTreasure))
            {
                var itemStacks = new List<ItemStack>();
                itemStacks.AddRange(GameContext.TreasureDatabase.Spawn(catchTreasure));

                foreach (var itemStack in itemStacks)
                {
                    ItemEntityBuilder.SpawnDroppedItem(entity, facade, itemStack, entity.Physics.Position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, -1, 0.0);
                }
            }
            else
            {
                var itemBlob = BlobAllocator.Blob(true);
                FillCatchBlob(itemBlob, itemConfiguration, entity, facade);

                var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
                // The item blob is returned to its pool once the item has been built from it.
                Blob.Deallocate(ref itemBlob);

                ItemEntityBuilder.SpawnDroppedItem(entity, facade, new ItemStack(item, 1), entity.Physics.Position, Vector3D.Zero, Vector3D.UnitY, SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup, -1, 0.0);
                ServerContext.Statistics.UpdateStatistic(item, Statistic.BugsCaught, 1);
            }

            BaseEffects.BreakTileEffect(entity, tile.Configuration.DamageSoundGroup, BaseEffects.BreakParticleCode, tileObjectParticleOffset, color);
            return true;
        }

        /// <summary>
        /// Fills the blob for the caught item. It may substitute one of two special placer items,
        /// each on a percentage roll. Because the conditions short-circuit in order, the random
        /// roll is consumed only when the checks before it pass, which changes later random draws.
        /// </summary>
        private static void FillCatchBlob(Blob itemBlob, ItemConfiguration config, Entity entity, EntityUniverseFacade facade)
        {
            Villager villager;

            // The villager placer needs all of these: the day threshold has been reached, that
            // villager is not yet in the village, Next(100) falls below the percent constant (for
            // example, a value of 5 accepts rolls 0 to 4), and the catcher does not already carry
            // the spawner.
            if (facade.DayNightCycle().Day >= Constants.MinDaysBeforeCuratorAvailable
                && !ServerContext.VillageDirector.Village.TryGetVillagerByName("Vorlen", out villager) && GameContext.RandomSource.Next(100) < Constants.VorlenSpawnChancePercent
                && !entity.Inventory.HasItemWithCode("dornenor.tileObject.villagers.VorlenSpawner"))
            {
                // Spawn in a Vorlen Placer!
                itemBlob.SetString("kind", "dornenor.item.Placer");
                itemBlob.SetString("tile", "dornenor.tileObject.villagers.VorlenSpawner");
            }
            else if (config.Code == "dornenor.item.museum.Fossil" && ServerContext.VillageDirector.Village.Globals.TryGetValue("LQuest_FarmFan_TractorFossil", out bool value) && value && GameContext.RandomSource.Next(100) < Constants.TractorFossilSpawnChancePercent &&
                     !entity.Inventory.HasItemWithCode("dornenor.tileObject.museum.fossils.TractorFossil"))
            {
                // Spawn in a tractor fossil Placer!
                itemBlob.SetString("kind", "dornenor.item.Placer");
                itemBlob.SetString("tile", "dornenor.tileObject.museum.fossils.TractorFossil");
            }
            else
            {
                // The normal case copies the catchable's own code and kind.
                itemBlob.SetString("code", config.Code);
                itemBlob.SetString("kind", config.Kind);
            }
        }

        /// <summary>
        /// Either asks the bug to try recycling or removes it. As in EntityCatch, a tile with
        /// several bugs is logged and reported as failure.
        /// </summary>
        public bool EntityBreak(Entity entity, EntityUniverseFacade facade, Vector3I cursor, bool attemptRecycle, ChunkFetchKind kind, EntityId entityId)
        {
            Entity bugEntity;
            try
            {
                if (!TryGetBugEntityAt(facade, cursor, kind, entityId, out bugEntity))
                {
                    return false;
                }
            }
            catch (MultipleBugEntityException e)
            {
                Logger.LogException(e);
                return false;
            }

            if (attemptRecycle) bugEntity.BugEntityLogic.ForceAttemptRecycle();
            else bugEntity.BugEntityLogic.Remove(facade, true);
            return true;
        }

        /// <summary>
        /// Runs after a bug leaves its tile. It re-picks a different catchable for the location
        /// from the stored area data. Debug locations are cleared instead. The weather constraint
        /// is left unset here and no weight boosts are requested, unlike in
        /// AttemptImmediateRecycle.
        /// </summary>
        public void CatchableRemoved(Entity bugEntity, EntityUniverseFacade facade, TileConfiguration tileConfig)
        {
            var logic = bugEntity.BugEntityLogic;
            if (logic == null)
            {
                return;
            }

            ItemConfiguration bugConfiguration;
            if (!_catchablesByTile.TryGetValue(tileConfig.Code, out bugConfiguration))
            {
                return;
            }

            // The location comes from the bug logic's bound tile, not from the entity's position.
            var location = logic.TileLocation;
            Blob blob;
            if (!ServerContext.TileBlobDatabase.TryGet("gathering", location, out blob) || !IsTileBlobCatchable(blob))
            {
                return;
            }

            // A debug location is removed entirely together with its entity, so no replacement is
            // ever picked for it.
            if (blob.GetBool("debug", false))
            {
                ServerContext.TileBlobDatabase.Remove("gathering", location);
                facade.RemoveEntity(bugEntity.Id);
                return;
            }

            // The cleared debug flag reaches storage only through the save on a failed pick; the
            // success path rewrites the state through InitialiseCatchableState.
            blob.SetBool("debug", false);
            var inVillage = blob.GetBool("inVillage", false);
            var inBuilding = blob.GetBool("inBuilding", false);
            var biome = (BiomeType)blob.GetLong("biome", 0L);
            var customBiome = blob.GetString("customBiome", "");
            var currentFestival = facade.TryGetFestival(out FestivalDefinition currentFestivalDef) ? currentFestivalDef.Code : null;

            var constraints = new PickConstraints
            {
                InVillage = inVillage,
                InBuilding = inBuilding,
                Biome = biome,
                CustomBiome = customBiome,
                Season = facade.DayNightCycle().GetSeason().FromInt(),
                Festival =
                {
                    Value = currentFestival
                },
                Date =
                {
                    Value = DateTime.UtcNow
                }
            };

            double spawnChance;
            Vector3IMap<Tile> results;
            // The removed bug's code is passed as previousBug, so the same bug is never picked
            // again here.
            if (!PickCatchable(facade, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, GameContext.RandomSource, location, constraints, bugConfiguration.Code, out results, out bugConfiguration, out spawnChance))
            {
                ServerContext.TileBlobDatabase.Set("gathering", location, blob);
                return;
            }

            // The picked candidate can carry an empty map when its component has no tile code, and
            // nothing is spawned then.
            if (results.Count == 0)
            {
                Allocator.TileVector3IMap.Release(ref results);
                return;
            }

            // When a placement exists, the location is rewritten as not spawned with the new spawn
            // chance and the stored area data. No tile or entity is created here.
            var spawnTile = GameContext.RandomSource.Next(results.Count);
            foreach (var kvp in results)
            {
                if (spawnTile == 0)
                {
                    results.Clear();
                    Allocator.TileVector3IMap.Release(ref results);
                    GameContext.GatheringDatabase.InitialiseCatchableState(location, facade.DayNightCycle().Day, false, inVillage, inBuilding, biome, spawnChance, customBiome);
                    return;
                }

                spawnTile--;
            }

            throw new Exception();
        }

        /// <summary>
        /// Re-picks a bug for the location as soon as one would recycle. Weather, festival and date
        /// matches boost a candidate's weight. If no other bug fits and the current bug logic is no
        /// longer alive, the same bug may stay if it still passes the constraints here. On success,
        /// the location is stored as spawned and the logic config is pointed at the new tile.
        /// </summary>
        public bool AttemptImmediateRecycle(BugEntityLogic logic, TileConfiguration tileConfig, Vector3I location, Blob catchableBlob, Blob logicConfig, EntityUniverseFacade facade)
        {
            ItemConfiguration bugConfiguration;
            if (!_catchablesByTile.TryGetValue(tileConfig.Code, out bugConfiguration))
            {
                return false;
            }

            var day = facade.DayNightCycle().Day;
            var season = facade.DayNightCycle().GetSeason().FromInt();
            var inVillage = catchableBlob.GetBool("inVillage", false);
            var inBuilding = catchableBlob.GetBool("inBuilding", false);
            var biome = (BiomeType)catchableBlob.GetLong("biome", 0L);
            var customBiome = catchableBlob.GetString("customBiome", "");
            var currentFestival = facade.TryGetFestival(out FestivalDefinition currentFestivalDef) ? currentFestivalDef.Code : null;
            var constraints = new PickConstraints
            {
                InVillage = inVillage,
                InBuilding = inBuilding,
                Biome = biome,
                CustomBiome = customBiome,
                Season = season,
                Weather =
                {
                    Value = facade.GetWeather(),
                    BoostWeight = true
                },
                Festival =
                {
                    Value = currentFestival,
                    BoostWeight = true
                },
                Date =
                {
                    Value = DateTime.UtcNow,
                    BoostWeight = true
                }
            };

            double spawnChance;
            Vector3IMap<Tile> results;
            var alternativeBugConfiguration = bugConfiguration;
            // bugConfiguration is overwritten by the out parameter, so the original is saved first
            // for the fallback.
            if (!PickCatchable(facade, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, GameContext.RandomSource, location, constraints, bugConfiguration.Code, out results, out bugConfiguration, out spawnChance))
            {
                // Allow this bug to be replaced if it wouldn't be able to spawn at its new location and there are limited bugs achievable
                if (!logic.IsAlive())
                {
                    bugConfiguration = alternativeBugConfiguration;
                    var component = bugConfiguration.Components.Get<GatherableComponent>().Catching;
                    double alternativeSpawnChance;
                    // The fallback tests the current tile configuration against the same
                    // constraints PickCatchable used.
                    if (!PassesContraints(facade, TileAccessFlags.None, ChunkFetchKind.LivingWorldGathering, location, constraints, component, tileConfig, out results, out alternativeSpawnChance))
                    {
                        return false;
                    }

                    // The spawn chance is computed as if one candidate were available and none
                    // spawned. For example, with SpawnChance 0.3 the boost is (3-1)/3, giving 0.3
                    // + 0.7 × 2/3 ≈ 0.77.
                    spawnChance = GetSpawnChance(component, 1, false);
                }
                else
                {
                    return false;
                }
            }

            // Either path can yield an empty map, for example when the component has no tile code.
            // That ends the recycle as a failure.
            if (results.Count == 0)
            {
                Allocator.TileVector3IMap.Release(ref results);
                return false;
            }

            var spawnTile = default(Tile);
            var created = false;

            var spawnTileIndex = GameContext.RandomSource.Next(results.Count);
            foreach (var kvp in results)
            {
                if (spawnTileIndex == 0)
                {
                    results.Clear();
                    spawnTile = kvp.Value;
                    Allocator.TileVector3IMap.Release(ref results);
                    created = true;
                    break;
                }

                spawnTileIndex--;
            }

            if (!created)
            {
                throw new Exception();
            }

            // This overload keeps the stored area data and renews the leave day.
            GameContext.GatheringDatabase.InitialiseCatchableState(location, day, true, spawnChance);
            logicConfig.SetString("tileCode", spawnTile.Configuration.Code);
            logicConfig.SetLong("tileVariant", spawnTile.Variant());
            logicConfig.FetchBlob("tileLocation").SetVector3I(location);
            return true;
        }

        /// <summary>
        /// Collects entities within range 1 of the tile centre that are not removed, have bug
        /// logic, and are bound to exactly this tile location.
        /// </summary>
        public static void GetBugEntities(Lyst<Entity> entities, EntityUniverseFacade facade, Vector3I location)
        {
            facade.FindAllEntitiesInRange(entities, location.ToTileCenterVector3D(), 1f,
                x => !x.Removed && x.BugEntityLogic != null && x.BugEntityLogic.TileLocation == location);
        }

        /// <summary>
        /// Returns false for no bug and true with the entity for exactly one. With more than one,
        /// it logs their positions, tries to repair the tile, then throws. The pooled list is
        /// cleared and released in every case, including the throw.
        /// </summary>
        public static bool TryGetBugEntityAt(EntityUniverseFacade facade, Vector3I location, ChunkFetchKind kind, EntityId entityId, out Entity bugEntity)
        {
            bugEntity = null;
            var entityLyst = Allocator.EntityLystAllocator.Allocate();
            try
            {
                GetBugEntities(entityLyst, facade, location);
                if (entityLyst.Count <= 0)
                {
                    return false;
                }

                if (entityLyst.Count > 1)
                {
                    var builder = new StringBuilder("Multiple bug entities in the same location - ");
                    builder.Append(location);
                    builder.Append(": ");

                    foreach (var entity in entityLyst)
                    {
                        builder.Append(entity.Physics.Position);
                        builder.Append(", ");
                    }

                    // Repair works only when the tile's state logic is a catchable one. Entities
                    // not coupled to it are removed, and if none was coupled, the tile's owner is
                    // reset.
                    var logic = facade.FetchTileStateEntityLogic(location, TileAccessFlags.None, kind, entityId) as CatchableTileStateEntityLogic;
                    if (logic != null)
                    {
                        var isCoupled = false;
                        foreach (var entity in entityLyst)
                        {
                            if (entity.BugEntityLogic.IsCoupled(logic))
                            {
                                isCoupled = true;
                            }
                            else
                            {
                                facade.RemoveEntity(entity.Id);
                            }
                        }

                        if (!isCoupled)
                        {
                            logic.ResetOwner();
                        }
                    }

                    // It throws even after repair, so this call still fails and only a later
                    // lookup can succeed.
                    throw new MultipleBugEntityException(builder.ToString());
                }

                bugEntity = entityLyst[0];
                return true;
            }
            finally
            {
                entityLyst.Clear();
                Allocator.EntityLystAllocator.Release(ref entityLyst);
            }
        }

        /// <summary>
        /// Weighted random choice of a harvestable plant for one location. Candidates are filtered
        /// by village, building and biome. A festival only adds weight and never excludes. Season
        /// and weather are not checked. On success the caller owns pickedResults and must release
        /// it to the tile map pool.
        /// </summary>
        public bool PickHarvestable(IReadTileFacade facade, TileAccessFlags accessFlags, ChunkFetchKind chunkFetchKind, DeterministicRandom random, Vector3I tileLocation, bool inVillage, bool inBuilding, BiomeType biome, string currentFestival, out Vector3IMap<Tile> pickedResults, out PlantConfiguration pickedPlant)
        {
            pickedResults = null;
            pickedPlant = null;

            var count = 0;
            var gatherables = GameContext.PlantDatabase.GetHarvestableGatherables();
            if (gatherables.Count <= 0)
            {
                return false;
            }

            var results = _pickedHarvestableAllocator.AllocateDirty();

            foreach (var gatherablePair in gatherables)
            {
                var harvestableConfig = gatherablePair.A.Components.Get<GatherableComponent>().Harvesting;

                if (harvestableConfig.AvoidVillageArea && inVillage)
                {
                    continue;
                }

                if (harvestableConfig.AvoidBuildingArea && inBuilding)
                {
                    continue;
                }

                if (!harvestableConfig.SpawnBiomes.Contains(biome))
                {
                    continue;
                }

                // The weight is 1 plus the configured weight, plus 1 for a listed current
                // festival. For example, a weight of 0.5 during a listed festival gives 2.5.
                var weight = 1.0 + harvestableConfig.SpawnChanceWeight;
                if (!string.IsNullOrEmpty(currentFestival) && harvestableConfig.SpawnFestivals.Contains(currentFestival))
                    weight += 1;

                // Each candidate gets its own pooled map of auto-tile placements. A candidate with
                // no placements is dropped and its map is released at once.
                var mapJournalRenderCache = Allocator.TileVector3IMap.Allocate();
                TileProcessLogic.AutoTileProcess(gatherablePair.B, 0, tileLocation, tileLocation, 0u, facade, accessFlags, chunkFetchKind, mapJournalRenderCache);
                if (mapJournalRenderCache.Count == 0)
                {
                    Allocator.TileVector3IMap.Release(ref mapJournalRenderCache);
                    continue;
                }

                // At most one entry per gatherable, which fits the pool capacity as long as the
                // list has not grown since Initialize.
                results[count++] = new KeyValuePair<double, PickedHarvestable>(
                    weight,
                    new PickedHarvestable
                    {
                        Results = mapJournalRenderCache,
                        Plant = gatherablePair.A
                    });
            }

            if (count == 0)
            {
                _pickedHarvestableAllocator.Release(ref results);
                return false;
            }

            // Entries are ordered by ascending weight before the weighted choice.
            Array.Sort(results, 0, count, PickedHarvestableComparer.Comparer);

            var chosenValue = random.WeighedChoice(results, count);
            pickedResults = chosenValue.Results;
            pickedPlant = chosenValue.Plant;

            // Every map except the chosen one is released, and each slot is reset so the pooled
            // array keeps no references after it is returned.
            for (var i = 0; i < count; i++)
            {
                var value = results[i].Value;
                if (!ReferenceEquals(chosenValue.Results, value.Results))
                {
                    value.Results.Clear();
                    Allocator.TileVector3IMap.Release(ref value.Results);
                }

                results[i] = default(KeyValuePair<double, PickedHarvestable>);
            }

            _pickedHarvestableAllocator.Release(ref results);
            return true;
        }

        /// <summary>
        /// Tests one catchable against the constraints and computes its pick weight. The weight
        /// starts at 1 plus the configured weight and gains 1 for each boosted match. For example,
        /// a weight of 0.5 with a boosted matching weather and festival gives 3.5. On success,
        /// results is a pooled map the caller must release.
        /// </summary>
        private static bool PassesContraints(IReadTileFacade facade, TileAccessFlags accessFlags, ChunkFetchKind chunkFetchKind, Vector3I tileLocation, PickConstraints constraints, GatherableComponent.CatchableConfig component, TileConfiguration tileConfig, out Vector3IMap<Tile> results, out double weight)
        {
            weight = 1.0;
            results = null;

            if (component.AvoidVillageArea && constraints.InVillage)
            {
                return false;
            }

            if (component.AvoidBuildingArea && constraints.InBuilding)
            {
                return false;
            }

            if (!component.SpawnBiomes.Contains(constraints.Biome))
            {
                return false;
            }

            // Custom biomes constrain only catchables that list some. Those require a matching
            // non-empty custom biome.
            if (component.SpawnCustomBiomes.Count > 0)
            {
                if (string.IsNullOrEmpty(constraints.CustomBiome) || !component.SpawnCustomBiomes.Contains(constraints.CustomBiome))
                {
                    return false;
                }
            }

            if (!SeasonHelper.HasFlag(component.Seasons, constraints.Season))
            {
                return false;
            }

            if (!IsSpawnableGlobal(component.Globals, null))
            {
                return false;
            }

            weight = 1.0 + component.SpawnChanceWeight;

            // Weather and festival are tested only when the constraint carries a value. The "all"
            // entry passes the test, but only an explicit listing earns the boost.
            if (!string.IsNullOrEmpty(constraints.Weather))
            {
                if (!IsSpawnableWeather(component.SpawnWeathers, constraints.Weather))
                {
                    return false;
                }

                if (constraints.Weather.BoostWeight && component.SpawnWeathers.Contains(constraints.Weather))
                {
                    ++weight;
                }
            }

            if (!string.IsNullOrEmpty(constraints.Festival))
            {
                if (!IsSpawnableFestival(component.SpawnFestivals, constraints.Festival))
                {
                    return false;
                }

                if (constraints.Festival.BoostWeight && component.SpawnFestivals.Contains(constraints.Festival))
                {
                    ++weight;
                }
            }

            // The date window applies only when both bounds are set. The date boost is then given
            // to every catchable that has a window and is inside it.
            if (component.SpawnStartDate != null && component.SpawnEndDate != null)
            {
                var now = DateTime.UtcNow;
                if (now < component.SpawnStartDate || now > component.SpawnEndDate)
                {
                    return false;
                }

                if (constraints.Date.BoostWeight)
                {
                    ++weight;
                }
            }

            // The map stays empty when the component has no tile code. Callers then see a count of
            // 0 and place nothing.
            results = Allocator.TileVector3IMap.Allocate();
            if (!string.IsNullOrEmpty(component.TileCode))
            {
                if (!TileProcessLogic.AutoTileProcess(tileConfig, 0, tileLocation, tileLocation, 0u,
                    facade, accessFlags, chunkFetchKind, results))
                {
                    Allocator.TileVector3IMap.Release(ref results);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Weighted random choice of a catchable for one location, skipping previousBug, using
        /// PassesContraints for filtering and weights. The spawn chance is boosted when few
        /// candidates qualify. On success the caller owns pickedResults; every other map is
        /// released here.
        /// </summary>
        public bool PickCatchable(IReadTileFacade facade, TileAccessFlags accessFlags, ChunkFetchKind chunkFetchKind, DeterministicRandom random, Vector3I tileLocation, PickConstraints constraints, string previousBug, out Vector3IMap<Tile> pickedResults, out ItemConfiguration pickedBug, out double spawnChance)
        {
            pickedResults = null;
            pickedBug = null;
            spawnChance = 0;

            var count = 0;
            var gatherables = GameContext.ItemDatabase.GetCatchableGatherables();
            if (gatherables.Count <= 0)
            {
                return false;
            }

            var results = _pickedCatchableAllocator.AllocateDirty();

            foreach (var pair in gatherables)
            {
                if (!string.IsNullOrEmpty(previousBug) && previousBug == pair.A.Code)
                {
                    continue;
                }

                var threshold = pair.A.Components.Get<GatherableComponent>().Catching;
                Vector3IMap<Tile> mapJournalRenderCache;
                double weight;
                if (!PassesContraints(facade, accessFlags, chunkFetchKind, tileLocation, constraints, threshold, pair.B, out mapJournalRenderCache, out weight))
                {
                    continue;
                }

                results[count++] = new KeyValuePair<double, PickedCatchable>(
                    weight,
                    new PickedCatchable
                    {
                        Results = mapJournalRenderCache,
                        Bug = pair.A
                    });
            }

            if (count == 0)
            {
                _pickedCatchableAllocator.Release(ref results);
                return false;
            }

            Array.Sort(results, 0, count, PickedCatchableComparer.Comparer);

            var chosenValue = random.WeighedChoice(results, count);
            pickedResults = chosenValue.Results;
            pickedBug = chosenValue.Bug;
            var catching = pickedBug.Components.Get<GatherableComponent>().Catching;
            // The candidate count and whether a previous bug existed feed the boost. For example,
            // 1 candidate with a previous bug counts as 2 attempts, giving a boost of 1/3.
            spawnChance = GetSpawnChance(catching, count, !string.IsNullOrEmpty(previousBug));

            for (var i = 0; i < count; i++)
            {
                var value = results[i].Value;
                if (!ReferenceEquals(chosenValue.Results, value.Results))
                {
                    value.Results.Clear();
                    Allocator.TileVector3IMap.Release(ref value.Results);
                }

                results[i] = default(KeyValuePair<double, PickedCatchable>);
            }

            _pickedCatchableAllocator.Release(ref results);
            return true;
        }

        /// <summary>
        /// Raises the base chance toward 1 by the share of a pool of 3 that is missing. For
        /// example, SpawnChance 0.4 with 1 available and none spawned gives a boost of 2/3 and a
        /// chance of 0.4 + 0.6 × 2/3 = 0.8. Three or more attempts leave the base chance, and 0
        /// attempts give 1.0.
        /// </summary>
        public static double GetSpawnChance(GatherableComponent.CatchableConfig catchable, int availableCatchables, bool currentlySpawned)
        {
            // Assumes at least 3 possible catchables; fewer available ones boost the chance
            var catchableAttempts = availableCatchables;
            if (currentlySpawned) ++catchableAttempts;
            var noCatchableBoost = (3.0 - Math.Min(catchableAttempts, 3)) / 3.0;
            var chance = catchable.SpawnChance + (((1.0 - catchable.SpawnChance) * noCatchableBoost));

            return chance;
        }

        /// <summary>
        /// An empty set or "all" allows any weather, even none. Otherwise the current weather must
        /// be non-empty and listed.
        /// </summary>
        public static bool IsSpawnableWeather(HashSet<string> spawnableWeathers, string currentWeather)
        {
            if (spawnableWeathers.Count <= 0 || spawnableWeathers.Contains("all")) return true;
            return !string.IsNullOrEmpty(currentWeather) && spawnableWeathers.Contains(currentWeather);
        }

        /// <summary>
        /// Same rule as the string overload, but it reads the current festival from the facade.
        /// </summary>
        public static bool IsSpawnableFestival(HashSet<string> spawnableFestivals, EntityUniverseFacade facade)
        {
            if (spawnableFestivals.Count <= 0 || spawnableFestivals.Contains("all")) return true;
            return facade.TryGetFestival(out FestivalDefinition festivalDef) && spawnableFestivals.Contains(festivalDef.Code);
        }

        /// <summary>
        /// Passes when any one listed quest is active in the catcher's journal. Entities without
        /// player logic fail unless the set is empty or "all".
        /// </summary>
        public static bool IsSpawnableQuest(HashSet<string> spawnableQuests, Entity catcher)
        {
            if (spawnableQuests.Count <= 0 || spawnableQuests.Contains("all")) return true;

            var playerEntity = catcher.PlayerEntityLogic;
            if (playerEntity == null)
            {
                return false;
            }

            var journal = catcher.PlayerEntityLogic.Journal;
            foreach (var quest in spawnableQuests)
            {
                if (journal.IsQuestActive(quest)) return true;
            }

            return false;
        }

        /// <summary>
        /// Every listed global must exist and be true. "all" has no special meaning here. Without a
        /// village director the check passes.
        /// </summary>
        public static bool IsSpawnableGlobal(HashSet<string> spawnableGlobals, Entity catcher)
        {
            if (spawnableGlobals.Count <= 0 || ServerContext.VillageDirector == null) return true;

            foreach (var global in spawnableGlobals)
            {
                if (!ServerContext.VillageDirector.Village.Globals.TryGetValue(global, out var value) || !value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every listed totem type must have a valid totem in the village. An empty set or "all"
        /// passes.
        /// </summary>
        public static bool HasSpawnableTotem(HashSet<string> spawnableTotems, Village village)
        {
            if (spawnableTotems.Count <= 0 || spawnableTotems.Contains("all")) return true;

            foreach (var totem in spawnableTotems)
            {
                if (!village.HasValidTotemOfType(totem))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsSpawnableFestival(HashSet<string> spawnableFestivals, string currentFestival)
        {
            if (spawnableFestivals.Count <= 0 || spawnableFestivals.Contains("all")) return true;
            return !string.IsNullOrEmpty(currentFestival) && spawnableFestivals.Contains(currentFestival);
        }

        /// <summary>
        /// Both bounds are inclusive and either may be null for an open end. A date equal to start
        /// or end passes.
        /// </summary>
        public static bool IsSpawnableDate(DateTime date, DateTime? start, DateTime? end)
        {
            if (start != null)
            {
                if (date < start)
                    return false;
            }

            if (end != null)
            {
                if (date > end)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A catchable candidate during a pick. Results is a pooled map owned by the pick until it
        /// is released or handed to the caller.
        /// </summary>
        private struct PickedCatchable
        {
            public Vector3IMap<Tile> Results;
            public ItemConfiguration Bug;
        }

        private struct PickedHarvestable
        {
            public Vector3IMap<Tile> Results;
            public PlantConfiguration Plant;
        }

        /// <summary>
        /// Orders pick entries by ascending weight.
        /// </summary>
        private class PickedHarvestableComparer : IComparer<KeyValuePair<double, PickedHarvestable>>
        {
            public static readonly PickedHarvestableComparer Comparer = new PickedHarvestableComparer();

            public int Compare(KeyValuePair<double, PickedHarvestable> x, KeyValuePair<double, PickedHarvestable> y)
            {
                return x.Key.CompareTo(y.Key);
            }
        }

        /// <summary>
        /// Orders pick entries by ascending weight, the same ordering used for harvestables.
        /// </summary>
        private class PickedCatchableComparer : IComparer<KeyValuePair<double, PickedCatchable>>
        {
            public static readonly PickedCatchableComparer Comparer = new PickedCatchableComparer();

            public int Compare(KeyValuePair<double, PickedCatchable> x, KeyValuePair<double, PickedCatchable> y)
            {
                return x.Key.CompareTo(y.Key);
            }
        }
    }
}
