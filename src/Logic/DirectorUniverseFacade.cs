/*
 * Gives director and story code access to the game world by forwarding almost every call to a
 * wrapped Universe. Entity creation and server-only packets go through the ServerMainLoop instead.
 * A few methods do their own work: player proximity searches built on GetPlayers, an item search,
 * and villager pet spawning. Pet spawning scans ServerContext.VillageDirector.Village.npcPets for
 * a live pet of the same template before it spawns, registers and records a new one. Apart from
 * the universe and the main loop passed to the constructor, the class keeps no state; everything
 * else comes from ServerContext and GameContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.Data;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Items;
using Dornenor.Mail;
using Dornenor.Player;
using Dornenor.Sky;
using Dornenor.Tiles;
using Dornenor.TileStates;
using Dornenor.Translation;
using Dornenor.Sound;
using Dornenor.Utilities;
using Dornenor.Voxel;
using Dornenor.Weather;
using Dornenor.WorldGen;
using Dornenor.WorldGen.Structures;
using Dornenor.Festivals;
using Dornenor.Server;

namespace Dornenor.Logic
{
	public class DirectorUniverseFacade : IDirectorUniverseFacade
	{
		private readonly Universe _universe;
		private readonly ServerMainLoop _serverMainLoop;

		public DirectorUniverseFacade(Universe universe, ServerMainLoop serverMainLoop)
		{
			// Only the universe is checked for null; serverMainLoop is stored as given and is
			// needed only by AddEntity and SendPacket.
			if (universe == null)
			{
				throw new ArgumentException();
			}
			this._universe = universe;
			this._serverMainLoop = serverMainLoop;
		}

		public bool TryGetEntity(EntityId entityId, out Entity entity)
		{
			return this._universe.TryGetEntity(entityId, out entity);
		}

		public EntityId AllocateNewEntityId(Entity parent, string kind, Timestep step)
		{
			return this._universe.AllocateNewEntityId();
		}

		// Server side only.
		public void AddEntity(Entity entity, Timestep step)
		{
			// The entity is not inserted through the universe here; the server main loop builds
			// and sends an entity packet for it at this step.
			this._serverMainLoop.CreateAndSendEntityPacket(entity, step);
		}

		public void SendPacket(DataPacket packet, EntityId entityId)
		{
			// The packet goes into the main loop's server-only history rather than to a particular
			// client.
			this._serverMainLoop.AddServerOnlyHistoryPacket(packet);
		}

		public bool ReadTileRegion(Vector3I position, Vector3I size, Tile[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId)
		{
			return this._universe.ReadTileRegion(position, size, tiles, accessFlags, kind, entityId);
		}

		public void FetchChunks(ChunkFetch fetches, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId)
		{
			this._universe.FetchChunks(fetches, accessFlags, kind, entityId);
		}

		public void DropChunks(DroppedChunkRegion region)
		{
			this._universe.DropChunks(region);
		}

		public bool ReadTileIds(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId)
		{
			return this._universe.ReadTileIds(position, size, tiles, accessFlags, kind, entityId);
		}

		public bool ReadTileIdsEagerly(Vector3I position, Vector3I size, uint[] tiles, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId)
		{
			return this._universe.ReadTileIdsEagerly(position, size, tiles, accessFlags, kind, entityId);
		}

		/// <summary>
		/// DirectorSpawn is always set, and WorldDrop and AttemptPickup are OR-ed in from the two
		/// booleans; despawnDay is passed through unchanged, -1 when the caller omits it.
		/// </summary>
		public void SpawnDroppedItem(Entity parent, ItemStack stack, Vector3D position, Vector3D velocity, Vector3D lookVector, bool worldDrop, bool attemptPickup, int despawnDay = -1) =>
			ItemEntityBuilder.SpawnDroppedItem(parent, this._universe, stack, position, velocity, lookVector, SpawnDroppedFlags.DirectorSpawn | (worldDrop ? SpawnDroppedFlags.WorldDrop : 0) | (attemptPickup ? SpawnDroppedFlags.AttemptPickup : 0), despawnDay);

		public bool IsItemInArea(Vector3D pos, float radius, Item item)
		{
			var ents = new Lyst<Entity>();

			// The predicate keeps only item entities whose stack item is Same as the given item,
			// so ents ends up holding every matching drop within radius of pos.
			this._universe.FindAllEntitiesInRange(ents, pos, radius, entity =>
			{
				if (!(entity.Logic is ItemEntityLogic ie)) return false;
				return ie.Stack.Item.Same(item);
			});

			// Any single matching item entity in range is enough for true.
			return ents.Count > 0;
		}

		public bool HasRegisteredShippingBox(Entity owner) =>
			this._universe.HasRegisteredShippingBox(owner);

		public void EntityRayIntersect(RayD ray, long tag, double rayLimit, Entity self, ref EntityUniverseFacade.EntityRayResult result) =>
			this._universe.EntityRayIntersect(ray, tag, rayLimit, self, ref result);

		public void TerrainRayIntersect(RayD ray, long tag, long dockRevision, double rayLimit, Lyst<Vector3I> pathCache, Lyst<Tile> tilesCache, Lyst<Vector3I> thickPathCache, ChunkFetchKind kind, EntityId entityId, ref EntityUniverseFacade.RayQuery cacheQuery, ref EntityUniverseFacade.TerrainRayResult cacheResult)
			=> this._universe.TerrainRayIntersect(ray, tag, dockRevision, rayLimit, pathCache, tilesCache, thickPathCache, kind, entityId, ref cacheQuery, ref cacheResult);

		public void GetPlayers(Lyst<Entity> lyst)
		{
			this._universe.GetPlayers(lyst);
		}

		public Entity FindNearestNpcVisiblePlayer(EntityId entityId)
		{
			// Returns null when the id is null, when no entity has that id, or when no player
			// qualifies.
			if (entityId.IsNull())
			{
				return null;
			}
			Entity entity;
			if (!this._universe.TryGetEntity(entityId, out entity))
			{
				return null;
			}

			var entities = Allocator.EntityLystAllocator.Allocate();
			this._universe.GetPlayers(entities);

			// Players hidden from NPCs, fainted or sleeping are removed from the list in place.
			for (var i = 0; i < entities.Count; i++)
			{
				Entity ee = entities[i];
				if (!ee.PlayerEntityLogic.VisibleToNpcs() || ee.PlayerEntityLogic.IsFainted() || ee.PlayerEntityLogic.IsSleeping())
				{
					entities.RemoveAt(i);
					// Stepping back keeps the element that shifted into slot i after RemoveAt from
					// being skipped.
					i--;
				}
			}

			if (entities.Count == 0)
			{
				Allocator.EntityLystAllocator.Release(ref entities);
				return null;
			}

			// Squared distances are compared, so no square root is taken; the ordering is the same
			// as for real distances.
			var nearest = entities.Pop();
			var distanceSq = (nearest.Physics.Position - entity.Physics.Position).LengthSquared();

			while (entities.Count > 0)
			{
				var compare = entities.Pop();
				var compareSq = (compare.Physics.Position - entity.Physics.Position).LengthSquared();

				// Strict comparison keeps the earlier candidate on a tie; for example, players at
				// distances 3 and 4 give squared values 9 and 16, and the first one wins.
				if (compareSq < distanceSq)
				{
					distanceSq = compareSq;
					nearest = compare;
				}
			}

			entities.Clear();
			// The pooled list goes back to the allocator on both the empty path and this path.
			Allocator.EntityLystAllocator.Release(ref entities);
			return nearest;
		}

		public bool IsPlayerNearbySpot(Vector3D spot, float range)
		{
			var entities = Allocator.EntityLystAllocator.Allocate();
			this._universe.GetPlayers(entities);

			// With no players connected the answer is false.
			if (entities.Count <= 0)
			{
				return false;
			}

			for (var i = 0; i < entities.Count; i++)
			{
				Entity ee = entities[i];
				// Uses true Euclidean distance with a strict bound, so a player at exactly range
				// does not count; the loop returns on the first player found inside.
				if ((spot - ee.Physics.Position).Length() < range)
				{
					return true;
				}
			}

			return false;
		}

		public bool NightTransitionActive() => this._universe.NightTransitionActive();
		public DayNightCycle DayNightCycle() => this._universe.DayNightCycle();

		/// <summary>
		/// Looks up the universe's current weather code in the weather database to return the full
		/// specification.
		/// </summary>
		public WeatherSpecification GetWeather() =>
			GameContext.WeatherDatabase.Get(this._universe.WeatherManager.CurrentWeatherCode);

		public bool HasOrderedItem(Entity owner, string itemCode) =>
			this._universe.HasOrderedItem(owner, itemCode);

		/// <summary>
		/// An expedited item counts once the universe reports it as arrived for this owner.
		/// </summary>
		public bool HasExpeditedItem(Entity owner, string itemCode) =>
			this._universe.ItemHasArrived(owner, itemCode);

		public void FreeExpediteOrders(Entity owner) =>
			this._universe.FreeExpediteOrders(owner);

		public int GetItemBuyPrice(PlayerEntityLogic player, Item item) =>
			this._universe.GetItemBuyPrice(player, item);

		public bool ReadTile(Vector3I position, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Tile tile)
		{
			return this._universe.ReadTile(position, accessFlags, kind, entityId, out tile);
		}

		public bool CanServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId)
			=> this._universe.CanServerPlaceTile(location, tile, accessFlags, kind, entityId);

		public void ServerPlaceTile(Vector3I location, Tile tile, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) =>
			this._universe.ServerPlaceTile(location, tile, accessFlags, kind, entityId);

		public void ServerRemoveTile(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) =>
			this._universe.RemoveTile(null, location, accessFlags, kind, entityId);

		public bool FindReadCompoundTileCore(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out Vector3I core, out Tile tile) =>
			this._universe.FindReadCompoundTileCore(location, accessFlags, kind, entityId, out core, out tile);

		public bool TryFetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId, out TileStateEntityLogic tileStateEntityLogic) =>
			this._universe.TryFetchTileStateEntityLogic(location, accessFlags, kind, entityId, out tileStateEntityLogic);

		public TileStateEntityLogic FetchTileStateEntityLogic(Vector3I location, TileAccessFlags accessFlags, ChunkFetchKind kind, EntityId entityId) =>
			this._universe.FetchTileStateEntityLogic(location, accessFlags, kind, entityId);

		public bool IsGamePaused() => this._universe.IsGamePaused();
		public bool IsTimePaused() => this._universe.IsTimeStopped();

		/// <summary>
		/// Villager overrides, the festival host and the quest festival lifecycle all go through
		/// the universe's FestivalManager.
		/// </summary>
		public bool TryGetVillagerOverrideFor(Villager v, out VillagerOverride vo) =>
			this._universe.FestivalManager().TryGetVillagerOverrideFor(v, out vo);

		public bool IsFestivalHost(Villager v) =>
			this._universe.FestivalManager().IsFestivalHost(v);

		/// <summary>
		/// The two festival lookups below ask the universe directly rather than its
		/// FestivalManager.
		/// </summary>
		public bool TryGetFestival(out FestivalDefinition festival) =>
			this._universe.TryGetFestival(out festival);
		public bool TryGetQuestFestival(out FestivalDefinition festival) =>
			this._universe.TryGetQuestFestival(out festival);

		public bool TryStartQuestFestival(string fest) =>
			this._universe.FestivalManager().TryStartQuestFestival(fest);

		public void EndQuestFestival(string festivalCode) =>
			this._universe.FestivalManager().EndQuestFestival(festivalCode);

		public bool IsQuestFestivalActive(string festivalCode) =>
			this._universe.FestivalManager().IsQuestFestivalActive(festivalCode);

		public bool HasQuestFestivalStarted(string code) =>
			this._universe.FestivalManager().HasQuestFestivalStarted(code);

		/// <summary>
		/// atMidday is passed straight to the universe's StopTime; ResumeTime undoes the stop.
		/// </summary>
		public void FreezeTime(bool atMidday) => this._universe.StopTime(atMidday);

		public void ResumeTime() => this._universe.ResumeTime();

		public void SendMail(string uid, MailItem mail, bool keepUnique) => this._universe.SendMail(uid, mail, keepUnique);
		public void SendMailToAll(MailItem mail, bool keepUnique) => this._universe.SendMailToAll(mail, keepUnique);

		public bool IsMailRead(string uid, MailItem mail) => this._universe.IsMailRead(uid, mail);
		public bool IsMailSent(string uid, MailItem mail) => this._universe.IsMailSent(uid, mail);

		public bool DoesUnclaimedMailItemsContainItem(string uid, Item item) => this._universe.DoesUnclaimedMailItemsContainItem(uid, item);
		public int CountItemsWithCodeInMail(string uid, string code) => this._universe.CountItemsWithCodeInMail(uid, code);

		public void SparseQueryWorldGenMapData(Func<WorldGenConfiguration, WorldGenConfiguration.MapData, Vector3I, bool> findLocationFunc, Lyst<Vector3I> results, Vector3I resultOffset, int searchLimit) =>
			this._universe.SparseQueryWorldGenMapData(findLocationFunc, results, resultOffset, searchLimit);

		public bool QueryWorldGenStructureData(string structure, out StructureTemplate template, out Vector3I location, out uint rotation) =>
			this._universe.QueryWorldGenStructureData(structure, out template, out location, out rotation);

		/// <summary>
		/// Gives the villager with code "dornenor.village.character.Rosemary" a rabbit pet named
		/// name, unless she already has a live pet of that template; does nothing if she is not in
		/// the village.
		/// </summary>
		public void SpawnRosemaryRabbit(string name, string type)
		{
			var village = ServerContext.VillageDirector.Village;
			if (!village.TryGetVillagerByCode("dornenor.village.character.Rosemary", out Villager rosemary))
			{
				return;
			}

			// Only the exact string "forest" picks the forest template; any other type, including
			// null, picks the default rabbit.
			var petCode = type == "forest" ? "dornenor.pets.RosemaryRabbitForest" : "dornenor.pets.RosemaryRabbit";

			// npcPets can hold several entries per villager code, so every entry is checked.
			foreach (var kv in village.npcPets)
			{
				if (kv.Key == "dornenor.village.character.Rosemary")
				{
					// Entries whose entity no longer exists in the universe are skipped, so a
					// stale id does not stop a new rabbit from spawning.
					if (this._universe.TryGetEntity(kv.Value, out var ee))
					{
						if (ee.Logic is PetEntityLogic pel)
						{
							if (pel.Specification.Template.Code == petCode)
							{
								return;
							}
						}
					}
				}
			}

			var position = rosemary.EntityLogic.Position();
			var templ = GameContext.PetDatabase.GetTemplate(petCode);
			var petSpec = (PetSpecification)templ.Instance(GameContext.RandomSource);
			// The pet spawns at Rosemary's current position with a fresh AnimalStatus and is tied
			// to her villager code.
			var entityId = PetEntityBuilder.Spawn(null, "dornenor.village.character.Rosemary", position, petSpec, new AnimalStatus(), this._universe, false, true, out var newEntity);
			this._universe.RegisterPet(entityId);
			// Recording the new id in npcPets lets the scan above find this rabbit on later calls,
			// so a second call with the same type returns early.
			village.npcPets.Add(new KeyValuePair<string, EntityId>("dornenor.village.character.Rosemary", entityId));
			// The name is applied only after the entity exists and is registered.
			newEntity.FarmAnimalEntityLogic.Rename(name, this._universe);
		}

		public void SpawnPetForVillager(string petCode, string villagerCode)
		{
			var village = ServerContext.VillageDirector.Village;
			if (!village.TryGetVillagerByCode(villagerCode, out Villager villager))
			{
				return;
			}

			// Same duplicate check as for the rabbit: only a live entity whose pet template code
			// equals petCode stops the spawn.
			foreach (var kv in village.npcPets)
			{
				if (kv.Key == villagerCode)
				{
					if (this._universe.TryGetEntity(kv.Value, out var ee))
					{

						if (ee.Logic is PetEntityLogic pel)
						{
							if (pel.Specification.Template.Code == petCode)
							{
								return;
							}
						}
					}
				}
			}

			var position = villager.EntityLogic.Position();
			var templ = GameContext.PetDatabase.GetTemplate(petCode);
			var petSpec = (PetSpecification)templ.Instance(GameContext.RandomSource);
			var entityId = PetEntityBuilder.Spawn(null, villagerCode, position, petSpec, new AnimalStatus(), this._universe, false, true, out var newEntity);
			this._universe.RegisterPet(entityId);
			// The new pet is registered and recorded in npcPets so a repeat call finds it and
			// returns.
			village.npcPets.Add(new KeyValuePair<string, EntityId>(villagerCode, entityId));
			Console.WriteLine("spawned pet");
		}

		public void SpawnPetForVillagerAtOffmap(string petCode, string villagerCode, string offmapTemplate, string markerString, int amount, int modelOverride = -1)
		{
			for (var i = 0; i < amount; ++i)
			{
				// The village and villager are fetched again on every pass, so each pass sees the
				// pets that earlier passes added.
				var village = ServerContext.VillageDirector.Village;
				if (!village.TryGetVillagerByCode(villagerCode, out Villager villager))
				{
					return;
				}

				// quantity counts the villager's live pets of this template, and reaching
				// maximumAmount stops the whole method.
				var quantity = 0;
				var maximumAmount = 5;
				foreach (var kv in village.npcPets)
				{
					if (kv.Key == villagerCode)
					{
						if (this._universe.TryGetEntity(kv.Value, out var ee))
						{
							if (ee.Logic is PetEntityLogic pel)
							{
								if (pel.Specification.Template.Code == petCode)
								{
									++quantity;
									// For example, with 3 existing pets and amount 4, passes one
									// and two spawn pets four and five, and pass three counts 5
									// and returns.
									if (quantity >= maximumAmount)
									{
										return;
									}
								}
							}
						}
					}
				}

				var markerParsed = StructureTemplate.Marker.DefaultSpawnOverride;
				// Parsing ignores case; an unknown marker name returns before anything spawns, and
				// the DefaultSpawnOverride starting value is overwritten by TryParse.
				if (!Enum.TryParse(markerString, true, out markerParsed))
				{
					return;
				}

				if (!ServerContext.StructureDatabase.TryGetOffmapTemplate(offmapTemplate, out OffmapTemplate template))
				{
					return;
				}

				// The spawn point is the offmap template's marker location for this world, raised
				// 1.6 on Y, plus a random offset from NextVector3D put through X0Z.
				var position = template.GetLocation(this.GetWorldGenInfo(), markerParsed).ToVector3D() + new Vector3D(0.0, 1.6, 0.0);
				position += GameContext.RandomSource.NextVector3D().X0Z();

				var petTemplate = GameContext.PetDatabase.GetTemplate(petCode);
				// The template's NpcPet flag is forced on while the spec is instanced and spawned,
				// and the saved value is restored at the end of the pass.
				var isNpcPet = petTemplate.NpcPet;
				petTemplate.SetIsNpcPet(true);

				var petSpec = (PetSpecification)petTemplate.Instance(GameContext.RandomSource);
				// The override is used only when it is a valid index into the template's Models;
				// otherwise the model chosen by Instance stays.
				if (modelOverride >= 0 && petTemplate.Models.Count > modelOverride)
				{
					petSpec.CharacterDesign.Model.Model = petTemplate.Models[modelOverride];
				}

				// Unlike the other pet spawns, no out entity is requested and the last flag is
				// false.
				var entityId = PetEntityBuilder.Spawn(null, villagerCode, position, petSpec, new AnimalStatus(), this._universe, false, false);

				this._universe.RegisterPet(entityId);
				village.npcPets.Add(new KeyValuePair<string, EntityId>(villagerCode, entityId));
				petTemplate.SetIsNpcPet(isNpcPet);
			}
		}

		// Dialogue API
		public void RequestDialoguePause(string player, Timestep step) => this._universe.RequestDialoguePause(player, step);

		public void CancelDialoguePause(string player) => this._universe.CancelDialoguePause(player);

		/// <summary>
		/// Also supplies the world data that SpawnPetForVillagerAtOffmap uses to place its markers.
		/// </summary>
		public WorldGenInfo GetWorldGenInfo() => this._universe.GetWorldGenInfo();

		public void RemoveMerchant(Vector3I pos, bool ignoreUnbreakable)
		{
			this._universe.RemoveMerchant(pos, ignoreUnbreakable);
		}
	}
}
