/*
 * Counts how often a tile has been swept and keeps the entity in step with the tile it stands for.
 * Sweep only queues a hit, and Update turns it into one Health increment. PostUpdate rereads the
 * tile each tick to follow changes in configuration, variant and offset, or removes the entity
 * when the tile became another kind. Each change sets _needsStore, and Store writes the blob only
 * then, bumping a revision that Restore compares to skip unchanged blobs. Persisted data holds the
 * construct arguments plus health and done.
 */
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates {
    public class MultiSweepableTileStateEntityLogic : TileStateEntityLogic, IFrameAnimatedLogic {
        private TileConfiguration _configuration;

        private bool _done;
        /// <summary>
        /// _lookedAt is what IsBeingLookedAt reports; _lookedAtLinger lets it survive one
        /// PreUpdate.
        /// </summary>
        private bool _lookedAt;
        private bool _lookedAtLinger;
        /// <summary>
        /// Kept equal to the live tile's variant by PostUpdate; it also selects the rotation.
        /// </summary>
        protected uint Variant;
        /// <summary>
        /// Null until a PostUpdate reads the tile, or after restoring a blob with no centre;
        /// GetBottomCenter then falls back to the configuration's value without the offset.
        /// </summary>
        private Vector3D? _bottomCenter;
        private Vector3F _tileSubvoxelOffset;
        /// <summary>
        /// Number of sweeps applied; Sweep stops queueing hits once it reaches AltsCount - 1.
        /// </summary>
        public int Health { get; private set; }
        /// <summary>
        /// Starts true so the first Store writes the full blob.
        /// </summary>
        private bool _needsStore = true;
        private long _revision;
        /// <summary>
        /// Set by Sweep and cleared by the next Update, so several Sweep calls before one Update
        /// add only 1 to Health.
        /// </summary>
        private bool _awaitingSweep;

        public MultiSweepableTileStateEntityLogic(Entity entity)
            : base(entity) {
            this.Entity.Physics.PriorityChunkRadius(0,
                ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public void Sweep(out bool final) {
            // Reports final instead of queueing when one more hit would pass the last alt index.
            // With AltsCount 4 and Health 2, the test is 3 > 3, which is false, so a hit is
            // queued. With Health 3 it is 4 > 3, so final is true and Health stays at 3.
            if(this.Health + 1 > this._configuration.AltsCount - 1) {
                final = true;
                return;
            }

            this._awaitingSweep = true;
            final = false;
        }

        public float GetRotationInRadians() {
            return this._configuration.GetRotationInRadians(this.Variant);
        }

        public Vector3F TileOffset() {
            return this._configuration.PositionAdjustment(this.Location, 0u);
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool Interactable() {
            return false;
        }

        public Vector3I GetLocation() {
            return this.Location;
        }

        public uint GetVariant() {
            return this.Variant;
        }

        public TileConfiguration GetTileConfig() {
            return this._configuration;
        }

        public Vector3F GetTileSubvoxelOffset() {
            return this._tileSubvoxelOffset;
        }

        public override bool IsLingering() {
            return this._done;
        }

        public override void KeepAlive() {
            // Only a lingering entity is revived, and reviving marks the state for the next Store.
            if(!this._done) {
                return;
            }
            this._done = false;

            this.NeedsStore();
        }

        public override void BeingLookedAt(Entity entity) {
            // A look revives the entity and keeps the look flag alive through the next PreUpdate.
            this.KeepAlive();
            this._lookedAt = true;
            this._lookedAtLinger = true;
        }

        public override bool IsBeingLookedAt() {
            return this._lookedAt;
        }
        protected override void ActiveEmoteChanged() {
            this.NeedsStore();
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
            // A look at tick N sets both flags. PreUpdate at N+1 keeps _lookedAt and clears the
            // linger. If no look comes before the PreUpdate at N+2, _lookedAt becomes false there.
            if(!this._lookedAtLinger) {
                this._lookedAt = false;
            }
            this._lookedAtLinger = false;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
            if(this._awaitingSweep) {
                this.Health++;
                this.NeedsStore();
                this._awaitingSweep = false;
            }
        }
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            if(universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                // A new configuration with the same canonical configuration is adopted; any other
                // tile kind removes the entity and ends this update.
                if(!ReferenceEquals(tile.Configuration, _configuration)) {
                    if(ReferenceEquals(tile.Configuration.CanonicalConfiguration,
                        this._configuration.CanonicalConfiguration)) {
                        this._configuration = tile.Configuration;

                        // The adopted configuration must still be live; a disposed one throws here
                        // before it can be stored.
                        if(this._configuration.Disposed) {
                            throw new System.ObjectDisposedException("TileConfiguration");
                        }
                        this._needsStore = true;                        
                    } else {
                        universe.RemoveEntity(this.Entity.Id);
                        return;
                    }
                }

                var v = tile.Variant();
                if(this.Variant != v) {
                    this.Variant = tile.Variant();
                    this.NeedsStore();
                }

                Vector3F offset;

                // The offset is folded into the bottom centre and is also kept on its own; each
                // triggers a store only when it differs from the current value.
                universe.TileOffset(tile, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset, 0);

                Vector3D tileCenterBottom = this._configuration.TileCenterBottom(this.Location, this.Variant) + offset.ToVector3D();

                if(!this._bottomCenter.HasValue || this._bottomCenter.Value != tileCenterBottom) {
                    this._bottomCenter = tileCenterBottom;
                    this.NeedsStore();
                }


                if(this._tileSubvoxelOffset != offset) {
                    this._tileSubvoxelOffset = offset;
                    this.NeedsStore();
                }

            }

        }

        public override void Store() {
            // Does nothing unless something changed since the last write. Otherwise it bumps and
            // writes the revision, then the base state and every field.
            if(this._needsStore) {
                this._needsStore = false;
                this._revision++;
                this._blob.SetLong("revision", this._revision);

                base.Store();
                this._blob.SetBool("done", this._done);
                this._blob.SetString("tile", this._configuration.Code);
                this._blob.FetchBlob("location").SetVector3I(this.Location);
                this._blob.SetLong("variant", this.Variant);
                if(this._bottomCenter.HasValue) {
                    this._blob.FetchBlob("center").SetVector3D(this._bottomCenter.Value);
                } else {
                    // Deleting the entry lets Restore set _bottomCenter back to null rather than
                    // keep an earlier centre.
                    this._blob.Delete("center");
                }
                this._blob.FetchBlob("offset").SetVector3F(this._tileSubvoxelOffset);
                this._blob.SetLong("health", this.Health);
            }
        }

        public override void Restore() {
            // A missing revision reads as -1; when the blob's revision equals the one already
            // applied, nothing is reread.
            int c_revision = (int)this._blob.GetLong("revision", -1);

            if(c_revision == this._revision) {
                return;
            }

            this._revision = c_revision;

            base.Restore();
            this._done = this._blob.GetBool("done");
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(this._blob.GetString("tile"));
            this.Location = this._blob.FetchBlob("location").GetVector3I();
            this.Variant = (uint)this._blob.GetLong("variant");
            if(this._blob.Contains("center")) {
                this._bottomCenter = this._blob.GetBlob("center").GetVector3D();
            }
            else {
                _bottomCenter = null;
            }
            
            // Offset and health are read only when present; otherwise the current values stay.
            if(this._blob.Contains("offset")) {
                this._tileSubvoxelOffset = this._blob.FetchBlob("offset").GetVector3F();
            }

            if(this._blob.Contains("health")) {
                this.Health = (int)this._blob.GetLong("health", 0);
            }
        }

        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            this.Location = arguments.FetchBlob("location").GetVector3I();
            this.Variant = (uint)arguments.GetLong("variant");
            this.Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(),
                arguments.FetchBlob("velocity").GetVector3D());
            this.Entity.Physics.MakePhysicsless();
            // Health is optional and defaults to 0, so Spawn arguments start a fresh count while
            // persisted construct data restores the saved one.
            this.Health = (int)arguments.GetLong("health", 0);
        }

        public Vector3D GetBottomCenter() {
            // Prefers the value PostUpdate computed, which includes the tile offset.
            if(this._bottomCenter.HasValue) {
                return this._bottomCenter.Value;
            }

            return this._configuration.TileCenterBottom(this.Location, this.Variant);
        }

        public bool BottomCenterValid() {
            return this._bottomCenter.HasValue;
        }

        public override bool IsPersistent() {
            return true;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);

            // constructData mirrors Spawn's arguments so RestoreFromPersistedData can rebuild the
            // entity through Construct; done is kept outside it.
            var constructData = data.FetchBlob("constructData");

            constructData.SetString("tile", this._configuration.Code);
            constructData.FetchBlob("location").SetVector3I(this.Location);
            constructData.SetLong("variant", this.Variant);
            constructData.FetchBlob("position").SetVector3D(this.Entity.Physics.Position);
            constructData.FetchBlob("velocity").SetVector3D(this.Entity.Physics.Velocity);
            // Health is written into the construct data so Construct can read it back.
            constructData.SetLong("health", this.Health);
            data.SetBool("done",this._done);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            // Construct runs first from the saved arguments, then the base step and done;
            // NeedsStore makes the next Store write the rebuilt state.
            this.Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            this._done = data.GetBool("done");
            this.NeedsStore();
        }

        public override void Bind() {
        }

        protected void NeedsStore() {
            this._needsStore = true;
        }
    }
}
