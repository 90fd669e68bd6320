/*
 * Server-side state for a frame-animated tile. Construct seeds it from the spawn blob, and
 * PostUpdate re-reads the tile each tick, copying any change in configuration, variant, bottom
 * centre or sub-voxel offset. Each change raises a dirty flag that Store turns into a new blob
 * revision, and Restore skips blobs whose revision it already holds. Persistence writes a
 * constructData blob shaped like the spawn blob so a reload can replay Construct. A tile with a
 * MagicTeleportComponent also makes the entity interactable and usable as a teleport.
 */
using System;
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
  public class FrameAnimatedTileStateEntityLogic : TileStateEntityLogic, IFrameAnimatedLogic, IUseItemEntityCallback
  {
    /// <summary>
    /// Raised on every Store that writes; Restore compares it with the blob's value to skip blobs
    /// it has already applied.
    /// </summary>
    private long _revision = 0L;
    protected TileConfiguration Configuration;
    private MagicTeleportComponent _magicTeleportComponent;
    protected bool _done;
    private bool _lookedAt;
    private bool _lookedAtLinger;
    protected uint Variant;
    private Vector3D? _bottomCenter;
    /// <summary>
    /// Starts true so the first Store after construction writes the full state.
    /// </summary>
    private bool _needsStore = true;
    private Vector3F _tileSubvoxelOffset;
    protected bool _entityRemoved;

    public FrameAnimatedTileStateEntityLogic(Entity entity)
      : base(entity)
    {
      this.Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
    }

    public Vector3F TileOffset()
    {
      return this.Configuration.PositionAdjustment(this.Location, 0U);
    }

    public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
    {
      // Only an alt press does anything, and only when Construct found a teleport component; the
      // teleport action is queued on the user rather than run here.
      if (!alt.Down || this._magicTeleportComponent == null)
        return;
      user.Logic.ActionFacade.NextAction(this._magicTeleportComponent.UseEntityAction);
    }

    public override bool CanChangeActiveItem()
    {
      return true;
    }

    public override bool Interactable()
    {
      return this.Configuration.Components.Contains<MagicTeleportComponent>();
    }

    public Vector3I GetLocation()
    {
      return this.Location;
    }

    public uint GetVariant()
    {
      return this.Variant;
    }

    public TileConfiguration GetTileConfig()
    {
      return this.Configuration;
    }

    public Vector3F GetTileSubvoxelOffset()
    {
      return this._tileSubvoxelOffset;
    }

    public override bool IsLingering()
    {
      return this._done;
    }

    /// <summary>
    /// Clearing done also marks the state dirty, so the next Store writes done as false.
    /// </summary>
    public override void KeepAlive()
    {
      if (!this._done)
        return;
      this._done = false;
      this._needsStore = true;
    }

    public override void BeingLookedAt(Entity entity)
    {
      this.KeepAlive();
      this._lookedAt = true;
      this._lookedAtLinger = true;
    }

    public override bool IsBeingLookedAt()
    {
      return this._lookedAt;
    }

    /// <summary>
    /// Looks linger for one tick: BeingLookedAt sets both flags, the next PreUpdate keeps _lookedAt
    /// but clears the linger flag, and only a second PreUpdate without a new look clears _lookedAt.
    /// </summary>
    public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
    {
      if (!this._lookedAtLinger)
        this._lookedAt = false;
      this._lookedAtLinger = false;
    }

    public override void Update(Timestep timestep, EntityUniverseFacade universe)
    {
    }

    public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
    {
      Tile tile;
      // If the tile cannot be read, the cached state stays as it was for this tick.
      if (!universe.ReadTile(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
        return;
      if (tile.Configuration != this.Configuration)
      {
        // A configuration with the same canonical configuration is the same tile in another form,
        // so it is adopted; any other tile means this one was replaced, and the entity removes
        // itself.
        if (tile.Configuration.CanonicalConfiguration == this.Configuration.CanonicalConfiguration)
        {
          this.Configuration = tile.Configuration;
          if (this.Configuration.Disposed)
            throw new ObjectDisposedException(nameof (TileConfiguration));
          this._needsStore = true;
        }
        else
        {
          universe.RemoveEntity(this.Entity.Id);
          this._entityRemoved = true;
          return;
        }
      }
      uint variant = tile.Variant();
      if (this.Variant != variant)
      {
        this.Variant = tile.Variant();
        this._needsStore = true;
      }
      Vector3F offset;
      universe.TileOffset(tile, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset, 0);
      // The bottom centre includes the live tile offset, e.g. a centre-bottom of (4.5, 2, 7.5)
      // plus an offset of (0, 0.25, 0) stores (4.5, 2.25, 7.5).
      Vector3D newBottomCenter = this.Configuration.TileCenterBottom(this.Location, this.Variant) + offset.ToVector3D();
      Vector3D? bottomCenter = this._bottomCenter;
      if (!bottomCenter.HasValue || bottomCenter.Value != newBottomCenter)
      {
        this._bottomCenter = new Vector3D?(newBottomCenter);
        this._needsStore = true;
      }
      if (this._tileSubvoxelOffset != offset)
      {
        this._tileSubvoxelOffset = offset;
        this._needsStore = true;
      }
    }

    public override void Store()
    {
      // Writes nothing unless something changed; the revision is raised before base.Store so the
      // whole blob carries the new number.
      if (!this._needsStore)
        return;
      this._needsStore = false;
      ++this._revision;
      this._blob.SetLong("revision", this._revision);
      base.Store();
      this._blob.SetBool("done", this._done);
      this._blob.SetString("tile", this.Configuration.Code);
      this._blob.FetchBlob("location").SetVector3I(this.Location);
      this._blob.SetLong("variant", (long) this.Variant);
      // An unknown centre is deleted rather than written, so Restore leaves _bottomCenter empty
      // and GetBottomCenter falls back to the unadjusted tile centre.
      if (this._bottomCenter.HasValue)
        this._blob.FetchBlob("center").SetVector3D(this._bottomCenter.Value);
      else
        this._blob.Delete("center");
      this._blob.FetchBlob("offset").SetVector3F(this._tileSubvoxelOffset);
    }

    protected override void ActiveEmoteChanged()
    {
      this._needsStore = true;
    }

    public override void Restore()
    {
      // A blob without a revision reads as -1, which differs from a fresh counter at 0, so it is
      // still applied.
      int revision = (int) this._blob.GetLong("revision", -1L);
      if (revision == this._revision)
        return;
      this._revision = revision;
      base.Restore();
      this._done = this._blob.GetBool("done");
      this.Configuration = GameContext.TileDatabase.GetTileConfiguration(this._blob.GetString("tile"));
      this.Location = this._blob.FetchBlob("location").GetVector3I();
      this.Variant = (uint) this._blob.GetLong("variant");
      if (this._blob.Contains("center"))
        this._bottomCenter = new Vector3D?(this._blob.GetBlob("center").GetVector3D());
      else
        this._bottomCenter = new Vector3D?();
      // A missing offset key leaves the previous sub-voxel offset in place.
      if (!this._blob.Contains("offset"))
        return;
      this._tileSubvoxelOffset = this._blob.FetchBlob("offset").GetVector3F();
    }

    public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
    {
      this.Configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
      // The teleport component is cached once here, while Interactable checks the current
      // configuration instead.
      this._magicTeleportComponent = this.Configuration.Components.GetOrDefault<MagicTeleportComponent>();
      this.Location = arguments.FetchBlob("location").GetVector3I();
      this.Variant = (uint) arguments.GetLong("variant");
      this.Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
      // Physics is switched off after position and velocity are set, so the entity stays where
      // Spawn placed it.
      this.Entity.Physics.MakePhysicsless();
    }

    /// <summary>
    /// Before PostUpdate has computed a centre, this returns the tile's centre bottom without the
    /// sub-voxel offset.
    /// </summary>
    public Vector3D GetBottomCenter()
    {
      if (this._bottomCenter.HasValue)
        return this._bottomCenter.Value;
      return this.Configuration.TileCenterBottom(this.Location, this.Variant);
    }

    public bool BottomCenterValid()
    {
      return this._bottomCenter.HasValue;
    }

    public override bool IsPersistent()
    {
      return true;
    }

    public override void StorePersistenceData(Blob data)
    {
      base.StorePersistenceData(data);
      // constructData carries the keys Spawn writes, with position and velocity taken from
      // physics, so RestoreFromPersistedData can rebuild the entity through Construct.
      Blob blob = data.FetchBlob("constructData");
      blob.SetString("tile", this.Configuration.Code);
      blob.FetchBlob("location").SetVector3I(this.Location);
      blob.SetLong("variant", (long) this.Variant);
      blob.FetchBlob("position").SetVector3D(this.Entity.Physics.Position);
      blob.FetchBlob("velocity").SetVector3D(this.Entity.Physics.Velocity);
      data.SetBool("done", this._done);
    }

    public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
    {
      // Construct must run before base restoration and the done flag; NeedsStore then forces the
      // restored state into the next Store.
      this.Entity.Construct(data.GetBlob("constructData"), facade);
      base.RestoreFromPersistedData(data, facade);
      this._done = data.GetBool("done");
      this.NeedsStore();
    }

    public override void Bind()
    {
    }

    protected void NeedsStore()
    {
      this._needsStore = true;
    }

    public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
    {
      // Only players can use the teleport. With ForceReturn the player is sent back to their home
      // or a default target; otherwise a new magic teleport starts. Either failure is only logged.
      if (this._magicTeleportComponent == null || entity.PlayerEntityLogic == null)
        return;
      Vector3D returnTarget = Vector3D.Zero;
      if (entity.PlayerEntityLogic != null)
        returnTarget = entity.PlayerEntityLogic.GetHomeOrDefault();
      if (this._magicTeleportComponent.ForceReturn)
      {
        if (MagicTeleportComponent.TryReturn(entity, returnTarget, this._magicTeleportComponent))
          return;
        Logger.WriteLine("Magic teleport failed to return from " + this._magicTeleportComponent.OffmapTemplate);
      }
      else
      {
        if (MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), entity, this._magicTeleportComponent))
          return;
        Logger.WriteLine("Magic teleport failed to start for " + this._magicTeleportComponent.OffmapTemplate);
      }
    }
  }
}
