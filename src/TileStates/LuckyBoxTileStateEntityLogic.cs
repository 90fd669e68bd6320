/*
 * Runs a placed lucky box tile through a timed open-and-drop sequence. Each Update checks that the
 * live tile still has the stored configuration and variant. On the first tick it plays an opening
 * effect. After a delay it drops one lucky item, or the box itself when none is left, and it later
 * removes the tile. When a later read finds a mismatched tile, _done is set and PostUpdate removes
 * the entity. The same object is its own animation facade and drop handler. Store and Restore
 * carry its state through the entity blob, and both persistence paths throw.
 */
using Plukit.Base;
using Dornenor.Destruction;
using Dornenor.Effects;
using Dornenor.Draw;
using Dornenor.Entities;
using Dornenor.Gfx;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Tiles;
using Dornenor.Voxel;

namespace Dornenor.TileStates {
    public sealed class LuckyBoxTileStateEntityLogic : TileStateEntityLogic, IEntityAnimationFacade, IDropHandler {
        private TileConfiguration _configuration;

        /// <summary>
        /// Set when Update reads a different configuration or variant at Location; it makes
        /// IsLingering true and makes PostUpdate remove the entity.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Timestep of the first Update that reaches the opening branch, null until then; both
        /// delay thresholds are measured from it.
        /// </summary>
        private Timestep _firstTick;
        private uint _variant;
        /// <summary>
        /// True once the reward has dropped; it blocks a second drop and makes GetItemDrops yield
        /// nothing.
        /// </summary>
        private bool _spawned;
        /// <summary>
        /// Set after the tile is removed at the second threshold; while it is true, each Update
        /// only asks to remove the tile again.
        /// </summary>
        private bool _destroyed;
        /// <summary>
        /// Bottom centre of the tile raised by the vertical part of the tile offset, recomputed on
        /// each matching Update and returned by GetTileCenterBottom.
        /// </summary>
        private Vector3D _bottomCenter;

        /// <summary>
        /// Receives the drop; NotifyPlacedBy sets it, or the first entity to look at the box while
        /// it is still null.
        /// </summary>
        private EntityId _placedBy = EntityId.NullEntityId;

        public LuckyBoxTileStateEntityLogic(Entity entity) : base(entity) {
            // Makes this object answer the IEntityAnimationFacade members below.
            this.AnimationFacade = this;

            this.Entity.Physics.PriorityChunkRadius(0,
                ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        public Vector3F TileOffset() {
            return this._configuration.PositionAdjustment(this.Location, 0u);
        }

        public override bool Interactable() {
            return false;
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool IsLingering() {
            return this._done;
        }

        public override void KeepAlive() {
        }

        public override void BeingLookedAt(Entity entity) {
            if(this._placedBy == EntityId.NullEntityId) this._placedBy = entity.Id;
        }

        public override bool IsBeingLookedAt() {
            return false;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            // If the tile cannot be read this tick, nothing changes and the timers wait for a
            // later tick.
            if(!universe.ReadTile(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                EntityId.NullEntityId, out tile)) {
                return;
            }

            // A different configuration or a changed variant ends the box. If only the variant
            // changed, the configuration still matches and the tile is removed here. If the
            // configuration differs, the tile is left alone. Either way, _done makes PostUpdate
            // remove the entity.
            if(!ReferenceEquals(tile.Configuration, this._configuration) ||
                !(this._variant == tile.Variant())) {
                this._done = true;
                if(ReferenceEquals(tile.Configuration, this._configuration)) {
                    universe.RemoveTile(this.Entity, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                        EntityId.NullEntityId);
                }

                return;
            }

            this._bottomCenter = tile.Configuration.TileCenterBottom(this.Location, tile.Variant());
            Vector3D top = tile.Configuration.TileCenterTop(this.Location, tile);
            Vector3F offset;
            // Only the Y part of the offset is applied, so an offset of (0.2, -0.25, 0.1) lowers
            // both points by 0.25 and leaves X and Z as computed.
            if(universe.TileOffset(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out offset)) {
                this._bottomCenter += new Vector3D(0, offset.Y, 0);
                top += new Vector3D(0, offset.Y, 0);
            }
          
            if(this._destroyed) {
                universe.RemoveTile(this.Entity, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            } else {
                // Runs on the first tick that gets here: the effects play once and the start time
                // is recorded.
                if(this._firstTick.IsNull()) {
                    BaseEffects.EmitParticles(this.Entity, "dornenor.particle.farmAnimals.Spawn");
                    BaseEffects.Emote(this.Entity, GameContext.EmoteDatabase.Get("dornenor.emote.tile.SpawnCrate.open"));

                    this._firstTick = timestep;
                }

                // The drop happens on the first tick at least 600000 past _firstTick, and _spawned
                // limits it to one drop.
                if(!this._spawned && timestep - this._firstTick >= 600000L) {
                    this._spawned = true;

                    Entity playerEntity;
                    bool isPlayer = false;

                    // When the placer entity can't be found, the box entity itself is the dropper
                    // and the IsPlayer flag is left off.
                    if(universe.TryGetEntity(this._placedBy, out playerEntity)) {
                        isPlayer = true;
                    } else {
                        playerEntity = this.Entity;
                    }

                    var item = ServerContext.VillageDirector.Village.UnlockDatabase.GrabLuckyItem();

                    // With no lucky item available, the dropper is notified if it has player
                    // logic, and the box returns as a one-item tile placer stack instead.
                    if(item.Same(Item.NullItem)) {
                        if(playerEntity.PlayerEntityLogic != null) {
                            playerEntity.PlayerEntityLogic.ShowNotification(GameContext.NotificationDatabase
                                .CreateNotificationFromCode("dornenor.notifications.merchant.OutOfLuckyItems",
                                    timestep,
                                    NotificationParams.EmptyParams, false));
                        }
                        
                        // The stack appears 0.1 above the tile's top centre with the box's
                        // velocity and heading, and it skips the pickup timeout.
                        ItemEntityBuilder.SpawnDroppedItem(playerEntity, universe, new ItemStack(TilePlacerItemBuilder.FromMaterial(this._configuration), 1),
                            top + new Vector3D(0, 0.1, 0), this.Entity.Physics.Velocity,
                            Heading().ToVector(), SpawnDroppedFlags.SkipPickupTimeout | SpawnDroppedFlags.PlayerDrop | (isPlayer ? SpawnDroppedFlags.IsPlayer : SpawnDroppedFlags.None), -1, 0.0d);
                    } else {
                        ItemEntityBuilder.SpawnDroppedItem(playerEntity, universe, new ItemStack(item, 1),
                            top + new Vector3D(0, 0.1, 0), this.Entity.Physics.Velocity,
                            Heading().ToVector(), SpawnDroppedFlags.SkipPickupTimeout | SpawnDroppedFlags.PlayerDrop | (isPlayer ? SpawnDroppedFlags.IsPlayer : SpawnDroppedFlags.None), -1, 0.0d);
                    }
                }

                // At 1600000 past the first tick, which is only reached after the drop, the tile
                // is removed once; a later Update that reads a mismatched tile then sets _done.
                if(!this._destroyed && this._spawned && timestep - this._firstTick >= 1600000L) {
                    universe.RemoveTile(this.Entity, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                    this._destroyed = true;
                }
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            // Entity removal happens here, in the step after the Update that set _done.
            if(this._done) {
                universe.RemoveEntity(this.Entity.Id);
            }
        }

        public override void Store() {
            base.Store();
            this._blob.SetBool("done", this._done);
            this._blob.SetString("tile", this._configuration.Code);
            this._blob.FetchBlob("location").SetVector3I(this.Location);
            this._blob.SetLong("variant", this._variant);
            this._blob.SetBool("spawned", this._spawned);
            this._blob.FetchBlob("bottomCenter").SetVector3D(this._bottomCenter);
            this._blob.SetLong("placedBy", this._placedBy.Id);
        }

        public override void Restore() {
            base.Restore();
            this._done = this._blob.GetBool("done");
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(this._blob.GetString("tile"));
            this.Location = this._blob.GetBlob("location").GetVector3I();
            this._variant = (uint)this._blob.GetLong("variant");
            this._bottomCenter = this._blob.GetBlob("bottomCenter").GetVector3D();
            // A blob without a spawned entry restores as already spawned, and a missing placedBy
            // restores as the null id.
            this._spawned = this._blob.GetBool("spawned", true);
            this._placedBy = new EntityId(this._blob.GetLong("placedBy", EntityId.NullEntityId.Id));
        }

        /// <summary>
        /// Reads the spawner's tile code, location, variant, position and velocity, then makes the
        /// entity physicsless so it stays where it was placed.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            this._configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            this.Location = arguments.FetchBlob("location").GetVector3I();
            this._variant = (uint)arguments.GetLong("variant");
            this.Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(),
                arguments.FetchBlob("velocity").GetVector3D());
            this.Entity.Physics.MakePhysicsless();
        }

        /// <summary>
        /// Not persistent; both persistence methods below throw after running the base step.
        /// </summary>
        public override bool IsPersistent() {
            return false;
        }

        public override void StorePersistenceData(Blob data) {
            base.StorePersistenceData(data);

            throw new System.Exception("LuckyBox TSEs are not persistable!");
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            base.RestoreFromPersistedData(data, facade);
            
            throw new System.Exception("LuckyBox TSEs are not persistable!");
        }

        public override void Bind() {
        }

        public float GetRotationInRadians() {
            return this._configuration.GetRotationInRadians(this._variant);
        }

        public TileConfiguration GetTileConfig() {
            return this._configuration;
        }

        BoneDefinition IEntityAnimationFacade.BoneDefinition() {
            // Bones come from the animation that the tile configuration names.
            return GameContext.AnimationDatabase.GetBoneDefinition(this._configuration.Animation);
        }

        CharacterDesign IEntityAnimationFacade.CharacterDesign() {
            // Lucky box tiles have no character design, so this member throws unconditionally.
            throw new System.Exception("No character design for spawning crate tiles.");
        }

        public Vector3D GetTileCenterBottom() {
            return this._bottomCenter;
        }

        public override void NotifyPlacedBy(Entity entity) {
            this._placedBy = entity.Id;
        }

        public System.Collections.Generic.IEnumerable<ItemStack> GetItemDrops() {
            // Before the reward drops, breaking the box yields one box item back; after the drop
            // it yields nothing.
            if(this._spawned) {
                yield break;
            }

            yield return new ItemStack(TilePlacerItemBuilder.FromMaterial(this._configuration), 1);
        }
    }
}
