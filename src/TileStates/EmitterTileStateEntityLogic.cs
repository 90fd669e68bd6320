/*
 * Server-side state for an emitter tile. It keeps the tile's configuration, variant and
 * bottom-centre position in step with the world and syncs them through a revision-counted blob.
 * PostUpdate reads the tile each tick and sets _needsStore on any change. Store then writes out a
 * new revision, and Restore applies a blob only when its revision differs. If the tile turns into
 * a different canonical tile, the entity removes itself. When the configuration has a
 * MagicTeleportComponent, alt-interacting or using an item on the tile starts a magic teleport or
 * a forced return.
 */
using System;
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    public class EmitterTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
    {
        public EmitterTileStateEntityLogic(Entity entity) : base(entity)
        {
            // A chunk radius hint of 0 asks for no extra chunks to be kept around this static
            // entity.
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        protected TileConfiguration Configuration;
        private MagicTeleportComponent _magicTeleportComponent;

        protected bool _done;
        private bool _lookedAt;
        private bool _lookedAtLinger;
        private uint _variant;
        private Vector3D? _bottomCenter;
        private long _revision = 0;
        private bool _needsStore = true;

        protected Vector3D? BottomCentre
        {
            get { return _bottomCenter; }
            set
            {
                // Nullable equality treats two nulls as equal, so setting the same value, or null
                // again, does not mark the entity dirty.
                if (_bottomCenter == value)
                {
                    return;
                }

                _bottomCenter = value;
                _needsStore = true;
            }
        }

        public Vector3F TileOffset()
        {
            return Configuration.PositionAdjustment(Location, 0);
        }

        /// <summary>
        /// Only the alt control does anything. It queues the teleport component's use action on the
        /// interacting entity.
        /// </summary>
        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // _magicTeleportComponent is set only in Construct, so a later Configuration swap in
            // PostUpdate does not refresh it.
            if (alt.Down && _magicTeleportComponent != null) user.Logic.ActionFacade.NextAction(_magicTeleportComponent.UseEntityAction);
        }

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override bool Interactable()
        {
            return Configuration.Components.Contains<MagicTeleportComponent>();
        }

        public Vector3I GetLocation()
        {
            return Location;
        }

        public uint GetVariant()
        {
            return _variant;
        }

        public TileConfiguration GetTileConfig()
        {
            return Configuration;
        }

        public override bool IsLingering()
        {
            return _done;
        }

        public override void KeepAlive()
        {
            if (_done)
            {
                _done = false;
            }
        }

        /// <summary>
        /// Setting both flags lets a look survive one PreUpdate. For example, after BeingLookedAt
        /// the first PreUpdate keeps _lookedAt true and clears the linger, and the second PreUpdate
        /// clears _lookedAt unless another look came in.
        /// </summary>
        public override void BeingLookedAt(Entity entity)
        {
            _lookedAt = true;
            _lookedAtLinger = true;
        }

        public override bool IsBeingLookedAt()
        {
            return _lookedAt;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (!_lookedAtLinger) _lookedAt = false;
            _lookedAtLinger = false;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;
            // If the tile cannot be read, the cached configuration, variant and centre are left
            // unchanged for this tick.
            if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
            {
                if (tile.Configuration != Configuration)
                {
                    // A different configuration with the same canonical configuration is the same
                    // tile in another form, so it is adopted. Any other tile means this tile is
                    // gone, and the entity removes itself.
                    if (tile.Configuration.CanonicalConfiguration == Configuration.CanonicalConfiguration)
                    {
                        Configuration = tile.Configuration;
                        _needsStore = true;
                    }
                    else
                    {
                        universe.RemoveEntity(Entity.Id);
                        return;
                    }
                }
                
                var variant = tile.Variant();
                if (_variant != variant)
                {
                    _variant = tile.Variant();
                    _needsStore = true;
                }

                Vector3F offset;
                if (universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset, 0))
                {
                    // The bottom centre is recomputed every tick, but the BottomCentre setter
                    // marks the entity dirty only when the value changes.
                    BottomCentre = Configuration.TileCenterBottom(Location, variant) + offset.ToVector3D();
                }
            }

        }

        public override void Store()
        {
            // Writes only when something changed. Each write bumps the revision, which Restore
            // compares to decide whether to reread the blob.
            if (_needsStore)
            {
                _needsStore = false;
                _revision++;
                if (BottomCentre != null) _blob.FetchBlob("center").SetVector3D(BottomCentre.Value);
                _blob.SetLong("revision", _revision);
                base.Store();
                _blob.SetBool("done", _done);
                _blob.SetString("tile", Configuration.Code);
                _blob.FetchBlob("location").SetVector3I(Location);
                _blob.SetLong("variant", _variant);
            }
        }

        public override void Restore()
        {
            // A missing revision reads as -1, so a blob without one is still applied over the
            // initial _revision of 0.
            var revision = (int)_blob.GetLong("revision", -1);
            if (revision != _revision)
            {
                _revision = revision;
                base.Restore();
                if (_blob.Contains("center")) BottomCentre = _blob.GetBlob("center").GetVector3D(); else BottomCentre = null;
                _done = _blob.GetBool("done");
                Configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
                Location = _blob.FetchBlob("location").GetVector3I();
                _variant = (uint)_blob.GetLong("variant");
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            // Reads the arguments that EmitterTileStateEntityBuilder.Spawn writes, and also picks
            // up the teleport component once.
            Configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            _magicTeleportComponent = Configuration.Components.GetOrDefault<MagicTeleportComponent>();
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            // The emitter stays at its tile position and does not take part in physics.
            Entity.Physics.MakePhysicsless();
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public Vector3D? GetBottomCenter()
        {
            return BottomCentre;
        }

        /// <summary>
        /// Construct arguments go into the constructData sub-blob so that RestoreFromPersistedData
        /// can replay them through Entity.Construct. The centre and the done flag are stored at the
        /// top level.
        /// </summary>
        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            var constructData = data.FetchBlob("constructData");
            if (BottomCentre != null) data.FetchBlob("center").SetVector3D(BottomCentre.Value); else data.Delete("center");
            constructData.SetString("tile", Configuration.Code);
            constructData.FetchBlob("location").SetVector3I(Location);
            constructData.SetLong("variant", _variant);
            constructData.FetchBlob("position").SetVector3D(Entity.Physics.Position);
            constructData.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
            data.SetBool("done", _done);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // Construct runs first so that configuration, location and physics exist before the
            // base and the extra fields are restored.
            Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            if (data.Contains("center")) BottomCentre = data.GetBlob("center").GetVector3D(); else BottomCentre = null;
            _done = data.GetBool("done");
            // Forces the next Store to publish the restored state under a new revision.
            NeedsStore();
        }

        public override void Bind() { }

        protected void NeedsStore()
        {
            _needsStore = true;
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            // Only player entities can teleport, and only when the tile has a teleport component.
            if (_magicTeleportComponent == null || entity.PlayerEntityLogic == null) return;

            var destination = Vector3D.Zero;
            if (entity.PlayerEntityLogic != null) destination = entity.PlayerEntityLogic.GetHomeOrDefault();

            // ForceReturn sends the player back toward the home position (or its default).
            // Otherwise a teleport starts from the world-gen info. In both cases a failure is only
            // logged.
            if (_magicTeleportComponent.ForceReturn)
            {
                if (!MagicTeleportComponent.TryReturn(entity, destination, _magicTeleportComponent)) Logger.WriteLine("Magic teleport failed to return from " + _magicTeleportComponent.OffmapTemplate);
            }
            else
            {
                if (!MagicTeleportComponent.TryMagicTeleport(facade.GetWorldGenInfo(), entity, _magicTeleportComponent)) Logger.WriteLine("Magic teleport failed to start for " + _magicTeleportComponent.OffmapTemplate);
            }
        }
    }
}
