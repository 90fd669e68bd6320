/*
 * Queues farming work on one dirt tile (hoeing, watering, seeding, breaking a plant and instant
 * growth) as step deadlines, runs each one on the server tick once its deadline is reached, and
 * removes the entity once it is idle. The public tool methods each turn a delay count into a
 * deadline and keep only the earliest one. Update reads the tile, checks it is still dirt, and
 * hands each due action to the farming database. PreUpdate, KeepAlive and PostUpdate share the
 * look-at and done flags that decide when removal starts. Store and Restore round-trip the same
 * state through the entity blob.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Destruction;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.Tiles;

namespace Dornenor.TileStates {
    public sealed class DirtTileStateEntityLogic : TileStateEntityLogic, IDirtLogic {
        private TileConfiguration _configuration;
        /// <summary>
        /// Set once nothing is left to do. While it is true the entity lingers, and PostUpdate
        /// removes it when the step distance from _linger reaches Constants.TileStateCleanupLinger.
        /// </summary>
        private bool _done;
        private bool _emitting;
        private Timestep _linger;
        /// <summary>
        /// Each pending Timestep is a deadline step, and a null Timestep means nothing is queued.
        /// Update clears each deadline after running it, whether the action succeeded or not.
        /// </summary>
        private Timestep _pendingHoeAction;
        private Timestep _pendingWaterAction;
        /// <summary>
        /// Seed placement also carries the plant and its rolled variant, so it is kept in a struct
        /// rather than a bare step.
        /// </summary>
        private PendingPlacePlantAction _pendingPlacePlantAction;
        private Timestep _pendingBreakPlantAction;
        private Timestep _pendingInstantGrowAction;
        /// <summary>
        /// _lookedAt is what IsBeingLookedAt reports. _lookedAtLinger lets a look registered during
        /// one tick survive the next PreUpdate.
        /// </summary>
        private bool _lookedAt;
        private bool _lookedAtLinger;

        public DirtTileStateEntityLogic(Entity entity) : base(entity) {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
        }

        /// <summary>
        /// The deadline is the caller's step plus delay times TileHoeDelayDuration, so a delay of 2
        /// gives entity.Step + 2 * TileHoeDelayDuration. An earlier request replaces a later
        /// pending one, and a later request never pushes an earlier deadline back.
        /// </summary>
        public void HoeDirt(Entity entity, EntityUniverseFacade facade, int delay) {
            var newTime = entity.Step + delay * Constants.TileHoeDelayDuration;
            if (_pendingHoeAction.IsNull() || _pendingHoeAction > newTime) {
                _pendingHoeAction = newTime;
            }
        }

        /// <summary>
        /// Uses the same earliest-deadline rule and the same delay constant as HoeDirt.
        /// </summary>
        public void WaterDirt(Entity entity, EntityUniverseFacade facade, int delay) {
            var newTime = entity.Step + delay * Constants.TileHoeDelayDuration;
            if (_pendingWaterAction.IsNull() || _pendingWaterAction > newTime) {
                _pendingWaterAction = newTime;
            }
        }

        /// <summary>
        /// Unlike the other queueing methods, this returns false when a placement is already
        /// pending at or before the new deadline. A rejected request therefore consumes no seed and
        /// runs no plantability check.
        /// </summary>
        public bool PlacePlantSeed(Entity entity, EntityUniverseFacade facade, int delay, PlantConfiguration plant, Item tool, bool notificationSuppression) {
            var newTime = entity.Step + delay * Constants.TileHoeDelayDuration;

            if (!_pendingPlacePlantAction.IsNull() && _pendingPlacePlantAction.step <= newTime) {
                return false;
            }

            // A seed tile is rolled now so it can be checked and its variant stored. Update later
            // rebuilds the same tile from that variant with RemakePlantedSeed.
            var tile = plant.MakePlantedSeed(GameContext.RandomSource);
            string failReason;
            NotificationParams failParams;
            // Plantability is checked at this dirt entity's own location, with this entity passed
            // in rather than the caller.
            if (plant.CheckPlantability(Entity, Location, tile, facade, out failReason, out failParams)) {

                // Replaces any pending placement whose deadline was later than the new one.
                _pendingPlacePlantAction.step = newTime;
                _pendingPlacePlantAction.plant = plant;
                _pendingPlacePlantAction.variant = tile.Variant();
                entity.Achievements.RegisterItemPlantProgress(tool);
                ServerContext.Statistics.UpdateStatistic(tool, Statistic.SeedsPlanted, 1);
                var playerEntityLogic = entity.PlayerEntityLogic;
                // The seed is consumed unless the caller is a player with creative mode enabled.
                // Non-player callers always pay.
                if (playerEntityLogic == null || !playerEntityLogic.CreativeModeEnabled()) {
                    entity.Inventory.ConsumeItem(new ItemStack(tool, 1), "");
                }
                return true;
            } else {
                var player = entity.PlayerEntityLogic;
                // A failure notification is shown only to a player, only when the check gave a
                // reason code, and only when the caller has not suppressed it. False is returned
                // in every failure case.
                if (player != null && !failReason.IsNullOrEmpty()) {
                    if (!notificationSuppression) {
                        var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(failReason, entity.Step, failParams, false);
                        player.ShowNotification(notification);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Uses the same earliest-deadline rule as HoeDirt. The break itself happens in Update.
        /// </summary>
        public void BreakPlant(Entity entity, EntityUniverseFacade facade, int delay) {
            var newTime = entity.Step + delay * Constants.TileHoeDelayDuration;
            if (_pendingBreakPlantAction.IsNull() || _pendingBreakPlantAction > newTime) {
                _pendingBreakPlantAction = newTime;
            }
        }

        /// <summary>
        /// Runs at once rather than being queued like the other actions. Particles fire only when
        /// the farming database reports a harvest.
        /// </summary>
        public bool HarvestPlant(Entity entity, EntityUniverseFacade facade, int delay, List<ItemStack> items, ChunkFetchKind kind)
        {
            if (GameContext.FarmingDatabase.EntityHarvestPlant(entity, facade, Location, items, kind))
            {
                Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.Particles"));
                return true;
            }

            return false;
        }

        public Color InteractParticleColor() {
            // Index 2 of the tile's face colours is the one used for interaction particles.
            return _configuration.FaceColor[2];
        }

        /// <summary>
        /// While a seed placement is pending, particles take the colour of that plant's tile
        /// instead of the dirt's.
        /// </summary>
        public Color PlantInteractParticleColor() {
            return !_pendingPlacePlantAction.IsNull()
                ? GameContext.TileDatabase.GetTileConfiguration(_pendingPlacePlantAction.plant.TileCode).FaceColor[2]
                : InteractParticleColor();
        }

        public Vector3F TileOffset() {
            return _configuration.PositionAdjustment(Location, 0U);
        }

        /// <summary>
        /// Holding alt over an existing plant hands the interaction to the farming database and
        /// stops there. Otherwise, an alt click from a player with wrong-tool notifications enabled
        /// shows a fail notification, unless ShovelTool says to ignore it.
        /// </summary>
        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt) {
            PlantConfiguration plant;
            Tile tile;

            if (alt.Down && GameContext.FarmingDatabase.TryGetPlant(Location, facade, ChunkFetchKind.PlayerAction, user.Id, out plant, out tile)) {
                GameContext.FarmingDatabase.EntityInteract(user, Location, facade, ChunkFetchKind.PlayerAction);
                return;
            }

            if (user.PlayerEntityLogic != null && alt.DownClick && user.PlayerEntityLogic.ShowWrongToolNotifs) {
                if (!ShovelTool.IgnoreAltFailNotification(user, facade)) {
                    user.PlayerEntityLogic.ShowFailNotification(facade, Location, string.Empty);
                }
            }
        }

        public override bool CanChangeActiveItem() {
            return true;
        }

        public override bool Interactable() {
            return true;
        }

        public override bool CreativeModeInteractable() {
            return false;
        }

        public override Vector3F InteractCursorColour() {
            return Constants.CursorColor;
        }

        /// <summary>
        /// Lingering means done and waiting for PostUpdate to remove the entity.
        /// </summary>
        public override bool IsLingering() {
            return _done;
        }

        /// <summary>
        /// Cancels a pending removal and marks the tile as looked at for this tick and the next
        /// PreUpdate.
        /// </summary>
        public override void KeepAlive() {
            _lookedAt = true;
            _done = false;
            _lookedAtLinger = true;
        }

        public override void BeingLookedAt(Entity entity) {
            KeepAlive();
        }

        public override bool IsBeingLookedAt() {
            return _lookedAt;
        }

        /// <summary>
        /// Two-flag handshake: a look sets both flags, the first PreUpdate clears only the linger
        /// flag, and the second clears _lookedAt. For example, a look between ticks N and N+1 keeps
        /// _lookedAt true through PostUpdate of tick N+1, and it drops in PreUpdate of N+2 if no
        /// new look arrives.
        /// </summary>
        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe) {
            if (!_lookedAtLinger) {
                _lookedAt = false;
            }

            _lookedAtLinger = false;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe) {
            Tile tile;
            // If the tile's chunk cannot be read, the whole tick is skipped and pending actions
            // keep waiting.
            if (!universe.ReadTile(Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out tile)) {
                return;
            }
            // Refreshing the configuration every tick keeps Store and the particle colours in step
            // with the tile now at Location.
            _configuration = tile.Configuration;
            // Once the tile is no longer dirt, the entity is marked done and the linger stamp is
            // reset. It returns before running any pending action.
            if (_configuration.TileStateKind != DirtTileStateBuilder.KindCode()) {
                _done = true;
                _linger = default(Timestep);
                return;
            }
            Tile notUsed;
            Vector3I up = Location + Vector3I.Up;
            // The cell above must also be readable. Its tile is handed to the destruction queue
            // when hoeing removes what stood there.
            if (!universe.ReadTile(up, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId, out notUsed)) {
                return;
            }
            // Actions run in a fixed order each tick (hoe, water, seed, break, instant grow), so
            // several due in the same tick see each other's results in that order.
            if (!_pendingHoeAction.IsNull() && _pendingHoeAction <= timestep) {
                bool removed;
                if (GameContext.FarmingDatabase.HoeAction(Entity, Location, universe, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out removed)) {
                    Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.Particles"));
                    // When hoeing removed what stood above, a destruction entity is spawned at
                    // that cell and given the tile read earlier to destroy.
                    if (removed) {
                        var destructionTSE = DestructionEntityBuilder.Spawn(Entity, up, universe, "");
                        destructionTSE.SetScytheMode(0);
                        destructionTSE.EnqueueDeferredDestructionQueue(timestep, up, notUsed);
                    }
                    ServerContext.Statistics.UpdateStatistic(Statistic.TilesHoed, 1);
                }
                _pendingHoeAction = default(Timestep);
            }
            if (!_pendingWaterAction.IsNull() && _pendingWaterAction <= timestep) {
                if (GameContext.FarmingDatabase.EntityWaterCanAction(Entity, Location, universe, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, true)) {
                    Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.Watered"));
                }
                _pendingWaterAction = default(Timestep);
            }
            if (!_pendingPlacePlantAction.IsNull() && _pendingPlacePlantAction.step <= timestep) {
                // Rebuilding from the stored variant makes the placed tile match the one checked
                // in PlacePlantSeed.
                if (GameContext.FarmingDatabase.PlaceSeed(Entity, Location, _pendingPlacePlantAction.plant,
                    _pendingPlacePlantAction.plant.RemakePlantedSeed(_pendingPlacePlantAction.variant), universe, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)) {
                    Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.SeedPlacement"));
                }
                _pendingPlacePlantAction.Nullify();
            }
            if (!_pendingBreakPlantAction.IsNull() && _pendingBreakPlantAction <= timestep) {
                if (GameContext.FarmingDatabase.EntityBreakPlant(Entity, universe, Location, ChunkFetchKind.PlayerAction, true)) {
                    Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.Particles"));
                }
                _pendingBreakPlantAction = default(Timestep);
            }
            // Only instant growth logs its failures. The other actions fail silently.
            if (!_pendingInstantGrowAction.IsNull() && _pendingInstantGrowAction <= timestep) {
                if (GameContext.FarmingDatabase.EntityInstantGrowAction(Entity, Location, universe, ChunkFetchKind.PlayerAction)) {
                    Entity.Effects.Trigger(new EffectTrigger("dornenor.effect.dirt.InstantGrow"));
                } else Logger.WriteLine("Failed to instant grow at: " + Location);

                _pendingInstantGrowAction = default(Timestep);
            }
        }

        /// <summary>
        /// The entity becomes done only when no action is pending, nothing is emitting, nobody
        /// looked this tick, and it is not already done. That step starts the linger clock. For
        /// example, with a cleanup linger of L and done set at step 100, the entity is removed at
        /// the first PostUpdate at step 100 + L or later, unless KeepAlive clears _done first.
        /// </summary>
        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe) {
            if (_pendingHoeAction.IsNull() &&
            _pendingWaterAction.IsNull() &&
            _pendingPlacePlantAction.IsNull() &&
            _pendingBreakPlantAction.IsNull() &&
            _pendingInstantGrowAction.IsNull() &&
            !_emitting &&
            !_lookedAt &&
            !_done) {
                _done = true;
                _linger = timestep;
            }

            if (_done && timestep - _linger >= Constants.TileStateCleanupLinger) {
                universe.RemoveEntity(Entity.Id);
            }
        }

        /// <summary>
        /// Keys written here must match those read in Restore. Note that the break deadline is
        /// written under the key pendingBreakWitheredPlantAction.
        /// </summary>
        public override void Store() {
            _blob.SetBool("done", _done);
            _blob.SetTimestep("linger", _linger);
            _blob.SetBool("emitting", _emitting);
            _blob.SetString("tile", _configuration.Code);
            _blob.FetchBlob("location").SetVector3I(Location);
            _blob.SetTimestep("pendingHoeAction", _pendingHoeAction);
            _blob.SetTimestep("pendingWaterAction", _pendingWaterAction);
            _blob.SetTimestep("pendingInstantGrowAction", _pendingInstantGrowAction);
            _blob.SetTimestep("pendingBreakWitheredPlantAction", _pendingBreakPlantAction);

            // The pending placement is stored in its own sub-blob.
            _pendingPlacePlantAction.Store(_blob.FetchBlob("pendingPlace"));
        }

        /// <summary>
        /// The configuration is looked up again by tile code. Update replaces it on the next
        /// readable tick anyway.
        /// </summary>
        public override void Restore() {
            _done = _blob.GetBool("done");
            _linger = _blob.GetTimestep("linger");
            _emitting = _blob.GetBool("emitting");
            _configuration = GameContext.TileDatabase.GetTileConfiguration(_blob.GetString("tile"));
            Location = _blob.FetchBlob("location").GetVector3I();
            _pendingHoeAction = _blob.GetTimestep("pendingHoeAction");
            _pendingWaterAction = _blob.GetTimestep("pendingWaterAction");
            _pendingInstantGrowAction = _blob.GetTimestep("pendingInstantGrowAction");
            _pendingBreakPlantAction = _blob.GetTimestep("pendingBreakWitheredPlantAction");

            _pendingPlacePlantAction.Restore(_blob.FetchBlob("pendingPlace"));
        }

        /// <summary>
        /// Reads the tile code, location, position and velocity from the spawn arguments, then
        /// makes the entity physicsless.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade) {
            _configuration = GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile"));
            Location = arguments.FetchBlob("location").GetVector3I();
            Entity.Physics.Construct(arguments.FetchBlob("position").GetVector3D(), arguments.FetchBlob("velocity").GetVector3D());
            Entity.Physics.MakePhysicsless();
        }

        /// <summary>
        /// Not persistent, and both persistence methods below throw if they are called.
        /// </summary>
        public override bool IsPersistent() {
            return false;
        }

        public override void StorePersistenceData(Blob data) {
            throw new System.Exception("Dirt TSEs are not persistable!");
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade) {
            throw new System.Exception("Dirt TSEs are not persistable!");
        }

        public override void Bind() {
        }

        /// <summary>
        /// Breaks the plant at once, bypassing the queued break deadline and its particle effect.
        /// </summary>
        public void BreakImmediately(Timestep timestep, EntityUniverseFacade facade, ChunkFetchKind kind) {
            GameContext.FarmingDatabase.EntityBreakPlant(Entity, facade, Location, kind, true);
        }

        /// <summary>
        /// Rejects the request when an instant grow is already pending at or before the new
        /// deadline, when the cell above cannot be read, when it holds no known plant, or when that
        /// plant can already be picked. Only after all these checks is the tool consumed (outside
        /// creative mode) and the deadline set, replacing any later one.
        /// </summary>
        public bool InstantlyGrowPlant(Entity entity, EntityUniverseFacade facade, int delay, Item tool, ChunkFetchKind kind) {
            var newTime = entity.Step + delay * Constants.TileHoeDelayDuration;
            if (!_pendingInstantGrowAction.IsNull() && _pendingInstantGrowAction <= newTime) {
                return false;
            }

            var aboveLocation = Location + Vector3I.Up;
            Tile candidate;
            if (!facade.ReadTile(aboveLocation, TileAccessFlags.None, kind, entity.Id, out candidate)) {
                return false;
            }
            PlantConfiguration plant;
            if (!GameContext.PlantDatabase.TryGetByTile(candidate, out plant)) {
                return false;
            }
            if (plant.CanBePicked(candidate)) {
                return false;
            }
            var playerEntityLogic = entity.PlayerEntityLogic;
            if (!playerEntityLogic.CreativeModeEnabled()) {
                entity.Inventory.ConsumeItem(new ItemStack(tool, 1), "");
            }
            _pendingInstantGrowAction = newTime;
            return true;
        }

        public override bool SuppressInteractVerb(Entity interacter) {
            return true;
        }

        /// <summary>
        /// Value-type record of a queued seed: the deadline, the plant and its rolled variant.
        /// Because _pendingPlacePlantAction is a struct field, its members are changed in place.
        /// </summary>
        private struct PendingPlacePlantAction {
            public Timestep step;
            public PlantConfiguration plant;
            public uint variant;

            public bool IsNull() {
                // Counts as empty when either the step is null or there is no plant.
                return step.IsNull() || plant == null;
            }

            public void Nullify() {
                step = Timestep.Null;
                plant = null;
                variant = 0;
            }

            /// <summary>
            /// A missing plant is written as an empty code, which Restore turns back into null.
            /// </summary>
            public void Store(Blob blob) {
                blob.SetTimestep("timestep", step);
                if (plant != null) {
                    blob.SetString("plant", plant.Code);
                } else {
                    blob.SetString("plant", "");
                }
                blob.SetLong("variant", variant);
            }

            public void Restore(Blob blob) {
                // The defaults let a blob without these keys restore as an empty action.
                step = blob.GetTimestep("timestep", Timestep.Null);
                var plantCode = blob.GetString("plant", "");
                if (!string.IsNullOrEmpty(plantCode)) {
                    plant = GameContext.PlantDatabase.Get(plantCode);
                }
                else {
                    plant = null;
                }
                // The variant is stored as a long and narrowed back to uint here.
                variant = (uint)blob.GetLong("variant", 0);
            }
        }
    }
}
