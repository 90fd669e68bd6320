/*
 * Pet-house tile state built on the dock logic. It holds the pet specification and status, the
 * owner's id and whether that owner is a player, and the id of the spawned pet. PostUpdate spawns
 * the pet at the first dock site when a specification is present and no pet exists. Once the tile
 * is replaced and the linger time has run out, it removes both the house and the pet. Pet fields
 * travel with the dock state in the synced blob and in persistence data.
 */
using System;
using Plukit.Base;
using Dornenor.Behavior;
using Dornenor.Core;
using Dornenor.FarmAnimals;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Dornenor.TileStates.Docks;

namespace Dornenor.TileStates
{
  internal class PetHouseTileStateEntityLogic : DockTileStateEntityLogic
  {
    private PetSpecification _specification;
    private AnimalStatus _stats;
    /// <summary>
    /// Stays NullEntityId until a pet is spawned; PostUpdate uses that to decide whether to spawn
    /// one.
    /// </summary>
    private EntityId _pet = EntityId.NullEntityId;
    private string _owner = "";
    private bool _ownerIsPlayer;

    public PetHouseTileStateEntityLogic(Entity entity)
      : base(entity)
    {
      this._specification = null;
      this._stats = null;
    }

    public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
    {
      if (this.Done)
        return;
      base.Interact(user, facade, main, alt);
    }

    public override void Update(Timestep timestep, EntityUniverseFacade universe)
    {
    }

    public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
    {
      // A done house that is looked at again while a linger time is set comes back to life.
      if (this.Done && this.IsBeingLookedAt() && !this._linger.IsNull())
        this.Done = false;
      bool spawned = false;
      // The pet appears at the house position plus the first dock site's offset and is registered
      // with the universe.
      if (this._pet == EntityId.NullEntityId && this._specification != null)
      {
        Vector3F siteOffset = this._dockSites[0].Location;
        this._pet = PetEntityBuilder.Spawn(this.Entity, this._owner, this.Entity.Physics.Position + siteOffset.ToVector3D(), this._specification, this._stats, universe, this._ownerIsPlayer, false);
        universe.RegisterPet(this._pet);
        spawned = true;
      }
      Tile tile;
      if (universe.ReadTile(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
      {
        Vector3F offset;
        universe.TileOffset(tile, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset, 0);
        this.BottomCentre = new Vector3D?(this._configuration.TileCenterBottom(this.Location, this.Variant) + offset.ToVector3D());
        // A different tile configuration marks the house done and starts the linger clock.
        if (tile.Configuration != this._configuration)
        {
          this.Done = true;
          this._linger = new Timestep();
          this.NeedsStore();
        }
      }
      // Removal waits until the time since _linger reaches TileStateCleanupLinger, and removes the
      // pet together with the house.
      if (this.Done && !(timestep - this._linger < Constants.TileStateCleanupLinger))
      {
        universe.RemoveEntity(this.Entity.Id);
        universe.RemovePet(this._pet);
      }
      if (this._prevLookedAt != this._lookedAt)
        this.NeedsStore();
      Entity ownerEntity;
      Entity petEntity;
      // The getPet achievement goes to the owner only on the tick the pet was spawned, when the
      // house is not done, the owner is a player entity and the pet entity's logic is a
      // PetEntityLogic.
      if (!spawned || this.Done || (!universe.TryGetEntityByGUID(this._owner, out ownerEntity) || ownerEntity.PlayerEntityLogic == null || !universe.TryGetEntity(this._pet, out petEntity) || !(petEntity.FarmAnimalEntityLogic is PetEntityLogic)))
        return;
      ownerEntity.PlayerEntityLogic.Achievements().RegisterMiscAchievement("getPet");
    }

    public override void Store()
    {
      this._blob.SetLong("petId", this._pet.Id);
      this._blob.SetString("owner", this._owner);
      this._blob.SetBool("ownerIsPlayer", this._ownerIsPlayer);
      // Without a specification only the specification key is deleted; the stats key is left as it
      // was.
      if (this._specification != null)
      {
        this._specification.Store(this._blob.FetchBlob("specification"));
        this._stats.Store(this._blob.FetchBlob("stats"));
      }
      else
        this._blob.Delete("specification");
      base.Store();
    }

    public override void Restore()
    {
      this._pet = (EntityId) this._blob.GetLong("petId");
      this._owner = this._blob.GetString("owner");
      this._ownerIsPlayer = this._blob.GetBool("ownerIsPlayer");
      if (this._blob.Contains("specification"))
      {
        // Existing specification and status objects are reused and refilled rather than replaced.
        if (this._specification == null)
          this._specification = new PetSpecification();
        this._specification.Restore(this._blob.GetBlob("specification"));
        if (this._stats == null)
          this._stats = new PetStatus();
        this._stats.Restore(this._blob.GetBlob("stats"));
      }
      base.Restore();
    }

    public override bool IsPersistent()
    {
      return true;
    }

    public override void StorePersistenceData(Blob data)
    {
      data.SetLong("petId", this._pet.Id);
      data.SetString("owner", this._owner);
      data.SetBool("ownerIsPlayer", this._ownerIsPlayer);
      if (this._specification != null)
      {
        this._specification.StorePersistenceData(data.FetchBlob("specification"));
        this._stats.StorePersistenceData(data.FetchBlob("stats"));
      }
      else
        data.Delete("specification");
      base.StorePersistenceData(data);
    }

    public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
    {
      base.RestoreFromPersistedData(data, facade);
      this._pet = (EntityId) data.GetLong("petId");
      this._owner = data.GetString("owner");
      VillagerDefinition villagerDefinition;
      // When ownerIsPlayer is absent it is derived: a non-empty owner that is not a villager
      // definition counts as a player.
      if (data.Contains("ownerIsPlayer"))
        this._ownerIsPlayer = data.GetBool("ownerIsPlayer");
      else
        this._ownerIsPlayer = !this._owner.IsNullOrEmpty() && !ServerContext.VillagerDefinitionDatabase.TryGet(this._owner, out villagerDefinition);
      if (data.Contains("specification"))
      {
        this._specification = new PetSpecification();
        this._specification.RestorePersistenceData(data.GetBlob("specification"));
      }
      else
        this._specification = null;
      // Status is always recreated, and stays default when no stats key is present.
      this._stats = new PetStatus();
      if (data.Contains("stats"))
        this._stats.Restore(data.GetBlob("stats"));
      this.NeedsStore();
    }

    public override void UpdateWithData(Blob blob)
    {
      this._specification = new PetSpecification();
      this._specification.Restore(blob.GetBlob("specification"));
      this._stats = new PetStatus();
      this._stats.Restore(blob.GetBlob("stats"));
      // Store runs at once, and the entity is flagged so the new pet data is persisted.
      this.Store();
      this.Entity.HasChangesToPersist = true;
    }

    public override void NotifyPlacedBy(Entity entity)
    {
      PlayerEntityLogic playerEntityLogic = entity.PlayerEntityLogic;
      // Only players become owners; any other placer leaves the owner unchanged.
      if (playerEntityLogic == null)
        return;
      this._owner = playerEntityLogic.Uid();
      this._ownerIsPlayer = true;
    }

    public PetEntityLogic GetPet(EntityUniverseFacade facade)
    {
      Entity entity;
      // Returns null when the pet entity is gone or its logic is not a PetEntityLogic.
      if (!facade.TryGetEntity(this._pet, out entity))
        return null;
      return entity.Logic as PetEntityLogic;
    }
  }
}
