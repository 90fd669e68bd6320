/*
 * Keeps a physicsless entity in step with one dispenser tile and forwards alt interaction to the
 * action named by the tile's DispenserComponent. Construct, Restore or RestoreFromPersistedData
 * set the configuration, variant and location. Each Update checks that the tile at Location still
 * matches them, and otherwise flags the entity done so PostUpdate removes it. The effect position
 * is the component's offset rotated by the variant, added to the tile center that Update keeps
 * current. An effect request queue is created lazily and is fed the latest timestep in PreUpdate
 * and Bind.
 */
using Plukit.Base;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Effects;

namespace Dornenor.TileStates
{
    public class DispenserTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback
    {
        /// <summary>
        /// Assigned from the tile configuration in Construct and Restore; Interact and
        /// SetEffectLocation read it, so it must be set before either runs.
        /// </summary>
        internal DispenserComponent Component { get; private set; }

        public DispenserTileStateEntityLogic(Entity entity): base(entity)
        {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }
        public override bool IsLingering()
        {
            // Lingering follows the done flag: once Update sees the tile changed, the entity
            // reports lingering until PostUpdate removes it.
            return _done;
        }

        public override void KeepAlive()
        {
        }

        public override void BeingLookedAt(Entity entity)
        {
        }

        public override bool IsBeingLookedAt()
        {
            return false;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            // Remembers the timestep so that a queue created later by the EffectQueue getter
            // starts with it.
            _step = timestep;
            if (_effectQueue != null)
                _effectQueue.UpdateTimestep(timestep);
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
        	if (!alt.Down) return;
			user.PlayerEntityLogic.NextAction(Component.InteractAction);
		}

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            Tile tile;
            // When the tile cannot be read, all state is left as is and the check repeats on the
            // next Update.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile))
            {
                return;
            }
            DispenserComponent dispenserComponent = tile.Configuration.Components.GetOrDefault<DispenserComponent>();
            // Three cases end the entity: a different configuration, a different variant, or a
            // configuration that no longer carries a DispenserComponent.
            if (tile.Configuration != _configuration || _variant != tile.Variant() || dispenserComponent == null)
            {
                _done = true;
                // The tile itself is removed only while its configuration still matches, that is,
                // when only the variant changed or the component is missing; a tile replaced by
                // another configuration is left in place.
                if (tile.Configuration == _configuration)
                {
                    universe.RemoveTile(Entity, Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                }
                return;
            }
            this._tileCenter = tile.Configuration.TileCenter(Location, tile.Variant());
            Vector3F tileOffset;
            if (universe.TileOffset(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tileOffset))
            {
                // Only the Y part of the offset is applied; for example, a center at Y 4.5 with
                // offset Y 0.25 ends at 4.75, while X and Z stay unchanged.
                this._tileCenter.Y += tileOffset.Y;
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                universe.RemoveEntity(Entity.Id);
            }
        }

        /// <summary>
        /// _configuration must be set before this runs because its code is written unconditionally.
        /// That is why Construct assigns it before SetEffectLocation calls Store.
        /// </summary>
        public override void Store()
        {
            base.Store();
            // The queue is written only if it already exists, so storing never creates one.
            if (_effectQueue != null)
                _effectQueue.Store(_blob.FetchBlob("effectQueue"));
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetLong("variant", _variant);
            _blob.SetBool("done", _done);
            _blob.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
            _blob.SetString("tile", this._configuration.Code);
            _blob.FetchBlob("effectLocation").SetVector3D(this._effectLocation);
        }

        public override void Restore()
        {
            base.Restore();
            Location = _blob.FetchBlob("location").GetVector3I();
            _variant = (uint)_blob.GetLong("variant");
            _done = _blob.GetBool("done");
            _tileCenter = _blob.GetBlob("tileCenter").GetVector3D();
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Component = _configuration.Components.Get<DispenserComponent>();
            if (_blob.Contains("effectQueue"))
            {
                // Going through the EffectQueue property creates the queue first when none exists.
                EffectQueue.Restore(_blob.GetBlob("effectQueue"));
            }
            Blob value;
            // When the blob has no effectLocation entry, the offset is recomputed from the variant
            // and the component offset.
            if (_blob.TryGetBlob("effectLocation", out value))
            {
                _effectLocation = value.GetVector3D();
            }
            else
            {
                SetEffectLocation();
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            // The order matters here: SetEffectLocation at the end needs Component and _variant,
            // and its Store call needs _configuration.
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Component = _configuration.Components.Get<DispenserComponent>();
            Location = arguments.FetchBlob("location").GetVector3I();
            _variant = (uint)arguments.GetLong("variant");
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
            _effectQueue = new EffectRequestQueue();
            _effectQueue.UpdateTimestep(_step);
            SetEffectLocation();
        }

        /// <summary>
        /// Rotates the component offset by the variant's rotation to get a position relative to the
        /// tile center, then calls Store so the blob holds the new value.
        /// </summary>
        public void SetEffectLocation()
        {
            uint rotation = GetTileConfig().Rotation(_variant);
            this._effectLocation = GetTileConfig().RotatePosition(rotation, Component.Offset);
            Store();
        }

        public Vector3D EffectLocation()
        {
            // For example, a rotated offset of (0, 0.5, -0.25) and a center of (10.5, 4.75, 3.5)
            // give (10.5, 5.25, 3.25). Only Update and the restore paths write _tileCenter, so
            // right after Construct it still holds its default value.
            Vector3D result = this._effectLocation + this._tileCenter;
            return result;
        }

        public override void Bind()
        {
            // Bind only refreshes an existing queue; it never creates one.
            if (HasEffectQueue())
            {
                _effectQueue.UpdateTimestep(this._step);
            }
        }

        public float GetRotationInRadians()
        {
            return _configuration.GetRotationInRadians(_variant);
        }

        public TileConfiguration GetTileConfig()
        {
            return _configuration;
        }

        public Vector3D GetTileCenter()
        {
            return this._tileCenter;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            // A queue is saved when one exists or when data already holds an effectQueue entry; in
            // the second case, the EffectQueue getter creates an empty queue to write.
            if (_effectQueue != null || data.Contains("effectQueue"))
                EffectQueue.StorePersistenceData(data.FetchBlob("effectQueue"));
            // constructData mirrors the blob built by Spawn, so RestoreFromPersistedData can pass
            // it straight to Entity.Construct. Position and velocity are taken from the live
            // physics.
            Blob blob = data.FetchBlob("constructData");
            blob.SetString("tile", this._configuration.Code);
            blob.FetchBlob("location").SetVector3I(this.Location);
            blob.SetLong("variant", _variant);
            blob.FetchBlob("position").SetVector3D(Entity.Physics.Position);
            blob.FetchBlob("velocity").SetVector3D(Entity.Physics.Velocity);
            data.SetBool("done", _done);
            data.FetchBlob("tileCenter").SetVector3D(this._tileCenter);
            data.FetchBlob("effectLocation").SetVector3D(this._effectLocation);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // The entity is rebuilt from constructData before the base class restores its part and
            // before done and tileCenter are read.
            Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            _done = data.GetBool("done");
            _tileCenter = data.GetBlob("tileCenter").GetVector3D();
            if (data.Contains("effectQueue"))
                EffectQueue.RestoreFromPersistedData(data.GetBlob("effectQueue"));
            Blob value;
            // The lookup reads _blob, not data; when the entry is absent, SetEffectLocation
            // recomputes and stores the offset.
            if (_blob.TryGetBlob("effectLocation", out value))
            {
                this._effectLocation = value.GetVector3D();
            }
            else
            {
                SetEffectLocation();
            }
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
        }

        public override bool Interactable()
        {
            return true;
        }

        public bool HasEffectQueue()
        {
            return this._effectQueue != null;
        }

        public EffectRequestQueue EffectQueue
        {
            // Creates the queue on first access and seeds it with the last timestep seen in
            // PreUpdate.
            get
            {
                if (this._effectQueue == null)
                {
                    this._effectQueue = new EffectRequestQueue();
                    this._effectQueue.UpdateTimestep(this._step);
                }
                return this._effectQueue;
            }
        }

        private bool _done;
        private TileConfiguration _configuration;
        /// <summary>
        /// The tile variant captured on construction; it is compared with the live tile on every
        /// Update and drives the rotation.
        /// </summary>
        private uint _variant;
        private Vector3D _tileCenter;
        private EffectRequestQueue _effectQueue;
        private Timestep _step;
        /// <summary>
        /// The effect offset relative to the tile center, already rotated for the variant.
        /// </summary>
        private Vector3D _effectLocation;
    }
}
