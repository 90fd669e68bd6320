/*
 * Keeps the server-side state of a door tile as a physicsless entity that tracks the tile at its
 * location. Interact counts alt down-clicks in a revision number and records who toggled, so a
 * reader can tell a new toggle by comparing revisions. Each tick PreUpdate ages the looked-at flag
 * and, until it succeeds, builds a collision shape from the tile's bounding box. PostUpdate then
 * re-reads the tile: it adopts a configuration with the same canonical form, or removes the entity
 * if the tile changed to anything else, and caches variant, bottom centre and sub-voxel offset.
 * Store/Restore and the persistence pair round-trip this state through blobs.
 */
using System;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public class DoorTileStateEntityLogic : TileStateEntityLogic, IEntityAnimationFacade {
        /// <summary>
        /// Copied from the tile on each successful PostUpdate; rotation and bottom-centre lookups
        /// use it.
        /// </summary>
        public uint Variant { get; private set; }

        protected TileConfiguration Configuration;
        /// <summary>
        /// Reported by IsLingering; KeepAlive, and so BeingLookedAt, reset it to false.
        /// </summary>
        protected bool _done;

        private Timestep _linger;
        /// <summary>
        /// _lookedAt is raised by BeingLookedAt, and _lookedAtLinger carries it through one
        /// PreUpdate, so IsBeingLookedAt stays true until the second PreUpdate without another
        /// look.
        /// </summary>
        private bool _lookedAt;
        private bool _lookedAtLinger;
        /// <summary>
        /// Null until PostUpdate first reads the tile; until then GetBottomCenter computes a centre
        /// without the tile offset.
        /// </summary>
        private Vector3D? _bottomCenter;
        private Vector3F _tileSubvoxelOffset;

        private long _interactRevision;
        private EntityId _lastTogglingEntity;

        public DoorTileStateEntityLogic(Entity entity) : base(entity) {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            // The entity is its own animation facade, so bones come from the tile configuration's
            // Animation.
            AnimationFacade = this;
        }

        public Vector3F TileOffset() {
            return Configuration.PositionAdjustment(Location, 0u);
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            // Only the alt control's DownClick counts; the main control is ignored.
            if (!alt.DownClick) return;

            // A counter rather than a toggled flag: each interaction raises it by one, so a reader
            // comparing against the value it last saw detects every toggle.
            _interactRevision++;
            _lastTogglingEntity = user.Id;
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool Interactable() {
            return true;
        }

        public TileConfiguration GetTileConfig() {
            return Configuration;
        }

        public Vector3F GetTileSubvoxelOffset() {
            return _tileSubvoxelOffset;
        }

        public override bool IsLingering() {
            return _done;
        }

        public override void KeepAlive() {
            _done = false;
        }

        public override void BeingLookedAt(Entity entity) {
            KeepAlive();
            _lookedAt = true;
            _lookedAtLinger = true;
        }

        public override bool IsBeingLookedAt() {
            return _lookedAt;
        }

        public long GetInteractionRevision() {
            return _interactRevision;
        }

        /// <summary>
        /// Returns null when the stored id is not found in the universe.
        /// </summary>
        public Entity GetLastToggleEntity(EntityUniverseFacade facade) {
            Entity entity;
            if (facade.TryGetEntity(_lastTogglingEntity, out entity)) {
                return entity;
            }
            return null;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
            // Trace: BeingLookedAt sets both flags; the next PreUpdate keeps _lookedAt because the
            // linger flag is set, then clears the linger flag; the one after that clears
            // _lookedAt.
            if (!_lookedAtLinger) _lookedAt = false;
            _lookedAtLinger = false;

            // A zero radius means no shape has been built yet; once a shape is set this lookup is
            // skipped, and if the compound tile cannot be read it is tried again next tick.
            if (Entity.Physics.CollisionShape.Radius == Vector3D.Zero) {
                Vector3I beginLocation;
                Tile tile;
                if (universe.FindReadCompoundTileCore(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out beginLocation, out tile)) {
                    Vector3D position;
                    // The box for the tile's current variant is turned into a shape and moved by
                    // the position FetchBoundingBox returns.
                    Entity.Physics.CollisionShape = Configuration.FetchBoundingBox(tile.Variant(), out position).ToShape().Translate(position);
                }
            }
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            if (universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                // A configuration that shares this one's canonical configuration is adopted in
                // place; any other tile means the door is gone, so the entity removes itself and
                // skips the cache updates below.
                if (tile.Configuration != Configuration) {
                    if (tile.Configuration.CanonicalConfiguration == Configuration.CanonicalConfiguration) {
                        Configuration = tile.Configuration;
                    } else {
                        universe.RemoveEntity(Entity.Id);
                        return;
                    }
                }

                Variant = tile.Variant();

                Vector3F offset;
                universe.TileOffset(tile, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset);
                // The bottom centre includes the offset the universe reports for this tile,
                // widened to double precision.
                _bottomCenter = Configuration.TileCenterBottom(Location, Variant) + offset.ToVector3D();
                _tileSubvoxelOffset = offset;
            }
        }

        public float GetRotationInRadians() {
            return Configuration.GetRotationInRadians(Variant);
        }

        public uint GetRotation() {
            return Configuration.Rotation(Variant);
        }

        public override void Store() {
            base.Store();
            _blob.SetBool("done", _done);
            _blob.SetLong("interactRev", _interactRevision);
            _blob.SetLong("toggledEnt", _lastTogglingEntity.Id);
            _blob.SetString("tile", Configuration.Code);
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetTimestep("linger", _linger);
            _blob.SetLong("variant", Variant);
            // Deleting the key when unset makes Restore's Contains check give null again.
            if (_bottomCenter.HasValue) {
                _blob.FetchBlob("center").SetVector3D(_bottomCenter.Value);
            } else {
                _blob.Delete("center");
            }
            _blob.FetchBlob("offset").SetVector3F(_tileSubvoxelOffset);
        }

        public override void Restore() {
            base.Restore();
            _done = _blob.GetBool("done");
            _interactRevision = _blob.GetLong("interactRev", 0);
            // The toggler is kept as a raw long and rewrapped as an EntityId.
            _lastTogglingEntity = new EntityId(_blob.GetLong("toggledEnt"));
            Configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Location = _blob.FetchBlob("location").GetVector3I();
            _linger = _blob.GetTimestep("linger");
            Variant = (uint)_blob.GetLong("variant");
            if (_blob.Contains("center")) {
                _bottomCenter = _blob.GetBlob("center").GetVector3D();
            } else {
                _bottomCenter = null;
            }
            // Without an offset key the current sub-voxel offset is left unchanged.
            if (_blob.Contains("offset")) {
                _tileSubvoxelOffset = _blob.FetchBlob("offset").GetVector3F();
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            // Reads the same keys Spawn writes, so both creation paths set Configuration, Location
            // and Variant the same way.
            Configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Location = arguments.FetchBlob("location").GetVector3I();
            Variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            // Physics is made physicsless after the start position and velocity are set.
            Entity.Physics.MakePhysicsless();
        }

        public Vector3D GetBottomCenter() {
            if (_bottomCenter.HasValue) {
                return _bottomCenter.Value;
            } else {
                // Fallback before the first PostUpdate, with no tile offset applied.
                return Configuration.TileCenterBottom(Location, Variant);
            }
        }

        public bool BottomCenterValid() {
            return _bottomCenter.HasValue;
        }

        public override bool IsPersistent() {
            return true;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);

            // constructData copies the Spawn blob's layout, using current physics position and
            // velocity, so RestoreFromPersistedData can replay Entity.Construct.
            var constructData = data.FetchBlob("constructData");
            constructData.SetString("tile", Configuration.Code);
            constructData.FetchBlob("location").SetVector3I(Location);
            constructData.SetLong("variant", Variant);
            constructData.FetchBlob("position").SetVector3D(Entity.Physics.Position);
            constructData.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);

            data.SetBool("done", _done);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            // The entity is rebuilt from constructData before the base data and the done flag are
            // applied.
            Entity.Construct(data.GetBlob("constructData"), facade);

            base.RestoreFromPersistedData(data, facade);
            _done = data.GetBool("done");
        }

        public override void Bind() {
        }

        BoneDefinition IEntityAnimationFacade.BoneDefinition() {
            return GameContext.AnimationDatabase.GetBoneDefinition(GetTileConfig().Animation);
        }

        CharacterDesign IEntityAnimationFacade.CharacterDesign() {
            // Doors have no character design; any caller of this facade method gets an exception.
            throw new Exception("No character design for door tiles.");
        }
    }
}
