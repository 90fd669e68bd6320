/*
 * Binds a catchable tile's state entity to a bug entity and clears both away when the catch is
 * over. While no owner is recorded, Update checks the tile and its "gathering" tile blob. It then
 * either reconstructs the bug already at the location or spawns a new one, and stores that bug's
 * id as owner. PostUpdate removes the tile and this entity once done, or once despawn is set and
 * an owner exists. The owner id is persisted, and ResetOwner, SetOwner and UpdateWithData can
 * change it.
 */
namespace Dornenor.TileStates;

using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

internal sealed class CatchableTileStateEntityLogic : FrameAnimatedTileStateEntityLogic {

	/// <summary>
	/// Null until Update attaches a bug; while it stays null, Update retries the attach step every
	/// tick.
	/// </summary>
	private EntityId _bugLogicOwner = EntityId.NullEntityId;
	private bool _despawn;

	public CatchableTileStateEntityLogic(Entity entity) : base(entity) { }

	public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
		base.Construct(arguments, entityUniverseFacade);
		_despawn = arguments.GetBool("despawn", false);
	}

	public override void Update(Timestep timestep, EntityUniverseFacade universe) {
		if (_bugLogicOwner == EntityId.NullEntityId) {
			if (!universe.FindReadCompoundTileCore(Location,
					TileAccessFlags.None,
					ChunkFetchKind.LivingWorld,
					EntityId.NullEntityId,
					out var currentPos,
					out var currentTile)) {
				return;
			}

			// With no catchable "gathering" blob here, the tile is removed only if it is still a
			// catchable kind. _done is set just once, so NeedsStore is not requested every tick.
			if (!ServerContext.TileBlobDatabase.TryGet("gathering", Location, out var blob) || !GameContext.GatheringDatabase.IsTileBlobCatchable(blob)) {
				if (GameContext.GatheringDatabase.IsTileCatchable(currentTile)) {
					universe.RemoveTile(Entity, currentPos, TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
				}

				if (!_done) {
					_done = true;
					NeedsStore();
				}
				return;
			}

			// A tile whose configuration differs from this entity's is left alone; no owner is set
			// and the check repeats next tick.
			if (currentTile.Configuration == Configuration) {
				if (GameContext.GatheringDatabase.TryGetCatchableByTile(currentTile, out var catchableCfg)) {
					// Returning here also skips base.Update for this tick.
					if (!GameContext.GatheringDatabase.TryGetCatchableComponent(currentTile.Configuration, out var catchableComponentlConfig)) return;

					GameContext.GatheringDatabase.InitialiseCatchableState(
						Location,
						universe.DayNightCycle().Day,
						true,
						GameContext.GatheringDatabase.GetSpawnChance(Location, catchableComponentlConfig),
						false
					);

					Entity bugEntity = null;
					var found = false;

					try {
						if (GatheringDatabase.TryGetBugEntityAt(
							universe,
							Location,
							ChunkFetchKind.LivingWorld,
							EntityId.NullEntityId,
							out bugEntity
							)) {
							found = true;
						}
					}
					catch (MultipleBugEntityException ex) {
						Logger.LogException(ex);
						bugEntity = null;
						found = false;
					}

					Blob spawnBlob = BlobAllocator.Blob(true);
					spawnBlob.SetString("tileCode", Configuration.Code);
					spawnBlob.SetLong("tileVariant", currentTile.Variant());
					spawnBlob.FetchBlob("tileLocation").SetVector3I(Location);
					// forceVisit is true only when an existing bug is reused rather than spawned.
					spawnBlob.SetBool("forceVisit", found);
					spawnBlob.SetBool("ignoreSpawn", _despawn);

					if (found) {
						_bugLogicOwner = bugEntity.Id;
						bugEntity.BugEntityLogic.Reconstruct(spawnBlob, universe);
					} else {
						_bugLogicOwner = BugEntityBuilder.Spawn(currentPos.ToTileCenterVector3D(), spawnBlob, universe);
					}

					// The blob is freed only after Reconstruct or Spawn has returned.
					Blob.Deallocate(ref spawnBlob);
				} else {
					// A matching tile with no catchable entry is removed and this entity is marked
					// done, so PostUpdate then does the cleanup.
					universe.RemoveTile(Entity, currentPos, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
					_done = true;
					NeedsStore();
				}
			}
		}

		base.Update(timestep, universe);
	}

	public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
		base.PostUpdate(timestep, universe);

		// Cleanup runs when done, or when despawn is set and an owner exists. For example, _done
		// false, _despawn true and a null owner returns here.
		if (!_done && (!_despawn || _bugLogicOwner.IsNull())) {
			return;
		}

		_done = true;
		if (!universe.FindReadCompoundTileCore(Location,
				TileAccessFlags.None,
				ChunkFetchKind.LivingWorld,
				EntityId.NullEntityId,
				out var currentPos,
				out var currentTile)) {
			return;
		}
		// Only the tile this entity was made for is removed; a tile with a changed configuration
		// or variant stays.
		if (currentTile.Configuration == Configuration && currentTile.Variant() == Variant) {
			universe.RemoveTile(Entity, currentPos, TileAccessFlags.SuppressChangedChunkSubscription, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
		}

		if (!_entityRemoved) {
			universe.RemoveEntity(Entity.Id);
		}
	}

	public override bool Interactable() {
		return !Configuration.InteractActionTrigger.IsNullOrEmpty();
	}

	public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
		// Only an alt down-click runs the configured interact action.
		if (!alt.DownClick) return;
		user.PlayerEntityLogic.NextAction(Configuration.InteractActionTrigger);
	}

	public void GetCaught(Entity user, EntityUniverseFacade facade) {
		GameContext.GatheringDatabase.EntityCatch(user, facade, Location, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
	}

	public override void StorePersistenceData(Blob data) {
		base.StorePersistenceData(data);
		data.SetLong("bugLogicOwner", _bugLogicOwner.Id);
		data.SetBool("despawn", _despawn);
	}

	public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
		// These fields are read before the base restore, and a missing owner is read as 0.
		_bugLogicOwner = (EntityId)data.GetLong("bugLogicOwner", 0);
		_despawn = data.GetBool("despawn", false);
		base.RestoreFromPersistedData(data, facade);
		NeedsStore();
	}

	public void ResetOwner() {
		_bugLogicOwner = EntityId.NullEntityId;
	}

	public void SetOwner(Entity bugEntity) {
		_bugLogicOwner = bugEntity.Id;
	}

	public EntityId Owner() {
		return _bugLogicOwner;
	}

	public override void UpdateWithData(Blob blob) {
		// A null owner returns before the tile and variant are read, so configuration and variant
		// keep their old values.
		_bugLogicOwner = (EntityId)blob.GetLong("owner", 0);
		if (_bugLogicOwner == EntityId.NullEntityId) return;

		Configuration = GameContext.TileDatabase.GetTileConfiguration(blob.GetString("tile"));
		Variant = (uint)blob.GetLong("variant");
		NeedsStore();
	}
}
