/*
 * Lists what village logic may ask of the world. Tile and chunk calls name the access flags, the
 * fetch kind and the entity asking. Lookups come as Try pairs with out parameters or as calls that
 * fill caller-owned lists, so callers can reuse buffers. The other groups cover time and pausing,
 * festivals, mail per player uid, world generation queries and spawning, each a thin request for
 * the implementing side to carry out.
 */
using System;
using Plukit.Base;
using Dornenor.Festivals;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Mail;
using Dornenor.Player;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.Weather;
using Dornenor.WorldGen;
using Dornenor.WorldGen.Structures;

namespace Dornenor.Behavior {
	/// <summary>
	/// The universe as the village director, its villagers, totems, quests and dialogue see it:
	/// entities, tiles, time, weather, festivals, mail and world generation data. The server's
	/// DirectorUniverseFacade implements it over the Universe. A dropped item handed to a player
	/// lands with no look vector and is picked up at once unless the caller says otherwise; a
	/// world data query without a limit finds every match.
	/// </summary>
	public interface IDirectorUniverseFacade {
		/// <summary>
		/// Follows the Try pattern: the out entity is only meaningful when the call returns true.
		/// </summary>
		bool TryGetEntity(EntityId entityId, out Entity entity);
		/// <summary>
		/// Allocation takes the parent and the kind. AddEntity then takes the finished entity with
		/// the same timestep type.
		/// </summary>
		EntityId AllocateNewEntityId(Entity parent, string kind, Timestep step);
		void AddEntity(Entity entity, Timestep step);
		/// <summary>
		/// Tile region reads take a position and size, fill the caller's array and report success
		/// as a bool. The Tile and uint id forms differ only in what they write.
		/// </summary>
		bool ReadTileRegion(Vector3I position, Vector3I size, Tile[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		void FetchChunks(ChunkFetch fetches, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		void DropChunks(DroppedChunkRegion region);
		bool ReadTileIds(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		bool ReadTileIdsEagerly(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		/// <summary>
		/// Unless told otherwise, drops are world drops, try a pickup, and have despawnDay -1.
		/// </summary>
		void SpawnDroppedItem(Entity parent, ItemStack stack, Vector3D position, Vector3D velocity, Vector3D lookVector = default(Vector3D), bool worldDrop = true, bool attemptPickup = true, int despawnDay = -1);
		bool IsItemInArea(Vector3D pos, float radius, Item item);
		bool HasRegisteredShippingBox(Entity owner);
		/// <summary>
		/// The result struct is passed by ref and filled by the call, so callers reuse one result
		/// value across rays.
		/// </summary>
		void EntityRayIntersect(RayD ray, long tag, double rayLimit, Entity self, ref EntityUniverseFacade.EntityRayResult result);
		/// <summary>
		/// The caller owns the path, tile and thick-path caches and the cached query and result.
		/// Passing them by ref lets repeated terrain rays reuse them rather than allocate.
		/// </summary>
		void TerrainRayIntersect(RayD ray, long tag, long dockRevision, double rayLimit, Lyst<Vector3I> pathCache, Lyst<Tile> tilesCache, Lyst<Vector3I> thickPathCache, ChunkFetchKind kind, EntityId entityId, ref EntityUniverseFacade.RayQuery cacheQuery, ref EntityUniverseFacade.TerrainRayResult cacheResult);
		/// <summary>
		/// Fills the caller's list instead of returning a new collection.
		/// </summary>
		void GetPlayers(Lyst<Entity> lyst);
		Entity FindNearestNpcVisiblePlayer(EntityId entityId);
		bool IsPlayerNearbySpot(Vector3D spot, float range);
		bool NightTransitionActive();
		DayNightCycle DayNightCycle();
		WeatherSpecification GetWeather();
		bool HasExpeditedItem(Entity owner, string itemCode);
		void FreeExpediteOrders(Entity owner);
		int GetItemBuyPrice(PlayerEntityLogic player, Item item);
		bool ReadTile(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile tile);
		bool CanServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		void ServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		/// <summary>
		/// On success gives both the core location of the compound tile and the tile read there.
		/// </summary>
		bool FindReadCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core, out Tile tile);
		bool TryFetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileStateEntityLogic tileStateEntityLogic);
		/// <summary>
		/// The Fetch form returns the logic directly. TryFetch reports through its bool whether
		/// logic was found.
		/// </summary>
		TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId);
		bool IsGamePaused();
		bool IsTimePaused();
		bool TryGetVillagerOverrideFor(Villager v, out VillagerOverride vo);
		bool IsFestivalHost(Villager v);
		bool TryGetFestival(out FestivalDefinition festival);
		bool TryGetQuestFestival(out FestivalDefinition festival);
		bool TryStartQuestFestival(string fest);
		void EndQuestFestival(string festivalCode);
		bool IsQuestFestivalActive(string festivalCode);
		bool HasQuestFestivalStarted(string code);
		/// <summary>
		/// Pairs with ResumeTime. atMidday selects the freeze variant by that flag.
		/// </summary>
		void FreezeTime(bool atMidday);
		void ResumeTime();
		/// <summary>
		/// keepUnique is passed through to the mail side for a single player uid. SendMailToAll
		/// takes the same flag for every player.
		/// </summary>
		void SendMail(string uid, MailItem mail, bool keepUnique);
		void SendMailToAll(MailItem mail, bool keepUnique);
		bool IsMailRead(string uid, MailItem mail);
		bool IsMailSent(string uid, MailItem mail);
		bool DoesUnclaimedMailItemsContainItem(string uid, Item item);
		int CountItemsWithCodeInMail(string uid, string code);
		/// <summary>
		/// The callback sees the generation configuration, the map data and a location, and returns
		/// true to accept it. Accepted locations go into the caller's results list, and searchLimit
		/// caps how many are taken.
		/// </summary>
		void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, WorldGenConfiguration.MapData, Vector3I, bool> findLocationFunc, Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit = int.MaxValue);
		/// <summary>
		/// On success gives the structure's template, its location and its rotation.
		/// </summary>
		bool QueryWorldGenStructureData(string structure, out StructureTemplate template, out Vector3I location, out uint rotation);
		void SpawnRosemaryRabbit(string name, string type);
		void SpawnPetForVillager(string petCode, string villagerCode);
		/// <summary>
		/// modelOverride defaults to -1 when no override is given.
		/// </summary>
		void SpawnPetForVillagerAtOffmap(string petCode, string villagerCode, string offmapTemplate, string markerString, int amount, int modelOverride = -1);
		/// <summary>
		/// Pauses are keyed by the player string and stamped with the timestep. CancelDialoguePause
		/// lifts the pause for that player.
		/// </summary>
		void RequestDialoguePause(string player, Timestep step);
		void CancelDialoguePause(string player);
		WorldGenInfo GetWorldGenInfo();
		void RemoveMerchant(Vector3I pos, bool ignoreUnbreakable);
	}
}
