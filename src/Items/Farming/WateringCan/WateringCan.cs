/*
 * Implements a watering can whose water level is stored with the item and drawn down as it waters
 * dirt. Control chooses between two actions. It refills when the player looks at a swimmable tile
 * or a water faucet dispenser; otherwise it waters, using the standard action or a configured
 * override. StartWatering resets per-session state. Each later Water call waters the dirt tiles in
 * a region around the looked-at anchor, spends at most one unit per new anchor and updates
 * achievements, statistics and notifications. A negative capacity makes the can unlimited: no
 * water is spent, Refill returns false and the remaining percentage is one. The renderer fills in
 * the rendering state (particle source, empty model and ready flag), which is kept on the item.
 */
using System;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Farming;
using Dornenor.Gatherables;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Particles;
using Dornenor.Player;
using Dornenor.Rendering;
using Dornenor.Server;
using Dornenor.TileStates;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;

namespace Dornenor.Items.Farming.WateringCan {
    internal sealed class WateringCan : Item {
        internal readonly WateringCanBuilder Builder;

        /// <summary>
        /// Units of water left; Restore loads it from the blob, and both Store and
        /// StorePersistenceData write it back.
        /// </summary>
        public long CurrentWaterAmount;

        public ParticleSource ParticleSource;
        public Draw.Drawable Empty;
        /// <summary>
        /// False until the renderer has built this can's particle source and empty model;
        /// AssignFrom clears it so they are rebuilt.
        /// </summary>
        public bool ItemDrawingReady;
        
        /// <summary>
        /// The anchor location at which water was last spent. It is null after StartWatering, so
        /// the next Water call can drain on its first waterable tile.
        /// </summary>
        private Vector3I? _lastPosition;
        /// <summary>
        /// Limits the out-of-water notification to one per watering session.
        /// </summary>
        private bool _shownOutOfWaterNotification;

        public WateringCan(WateringCanBuilder builder) : base(builder.Kind()) {
            Builder = builder;
        }
        public override void Store(Blob blob) {
            base.Store(blob);
            blob.SetLong("currentWaterAmount", CurrentWaterAmount);
        }
        public override void Restore(ItemConfiguration configuration, Blob blob) {
            base.Restore(configuration, blob);

            var component = Configuration.Components.GetOrDefault<WateringCanComponent>();
            if (component == null) {
                throw new Exception("The watering can: " + Configuration.Code + ", does not have a \"wateringCan\" component.");
            }

            // The second argument is the fallback, so a can with no stored amount starts at full
            // capacity.
            CurrentWaterAmount = blob.GetLong("currentWaterAmount", component.Capacity);
        }
        public override void StorePersistenceData(Blob blob) {
            base.StorePersistenceData(blob);
            blob.SetLong("currentWaterAmount", CurrentWaterAmount);
        }
        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt) {

            if (!main.Down && !main.UpClick) {
                return;
            }

            WateringCanComponent component = this.Configuration.Components.GetOrDefault<WateringCanComponent>();

            if (component == null) {
                return;
            }

            // Refilling takes priority over watering whenever the looked-at tile is a water
            // source.
            if (this.CanRefillWateringCan(entity, facade)) {
                entity.Logic.ActionFacade.NextAction(WateringCanFillEntityAction.KindCode());
            } else {

                // A component can name its own entity action; a null or empty name falls back to
                // the standard watering action.
                string tempCode = component.EntityActionOverride;
                if (string.IsNullOrEmpty(tempCode)) {
                    tempCode = WateringCanEntityAction.KindCode();
                }

                entity.Logic.ActionFacade.NextAction(tempCode);
            }
        }

        public override ItemRenderer FetchRenderer() {
            return Builder.Renderer.ReadyRenderer(this);
        }
        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade) {
        }
        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews) {
            return false;
        }
        /// <summary>
        /// Copies the water level as well as the configuration, and clears ItemDrawingReady so the
        /// renderer rebuilds the particle source and empty model for this can.
        /// </summary>
        protected override void AssignFrom(Item item) {
            var bucket = (WateringCan)item;
            Configuration = bucket.Configuration;
            CurrentWaterAmount = bucket.CurrentWaterAmount;
            ItemDrawingReady = false;
        }
        /// <summary>
        /// True when the weather is not already watering crops. When it is, the out code names the
        /// notification to show.
        /// </summary>
        public bool NeedsWatering(EntityUniverseFacade facade, out string watersCropsNotificationCode) {
            return !facade.WeatherWateringCrops(out watersCropsNotificationCode);
        }
        public void StartWatering(Entity entity) {
            _lastPosition = null;
            _shownOutOfWaterNotification = false;
        }
        public void Water(Entity entity, EntityUniverseFacade facade) {

            var component = this.Configuration.Components.GetOrDefault<WateringCanComponent>();

            if (component == null) {
                return;
            }

            // A limited can with no water only shows the notification, once per session, and
            // waters nothing.
            if (component.Capacity >= 0 && this.CurrentWaterAmount <= 0) {
                if(!_shownOutOfWaterNotification) {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.outOfWater", entity.Step, NotificationParams.EmptyParams, false);
                    entity.PlayerEntityLogic.ShowNotification(notification);
                    _shownOutOfWaterNotification = true;
                }
                
            } else {
                Vector3I location;
                if (!entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out location)) {
                    return;
                }

                string notificationCode;
                if (NeedsWatering(facade, out notificationCode) == false)
                {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(notificationCode, entity.Step, NotificationParams.EmptyParams, false);
                    entity.PlayerEntityLogic.ShowNotification(notification);
                    return;
                }

                // The region around the anchor. Each dirt tile in it is watered, but a return
                // inside this loop ends the whole call and skips the remaining tiles.
                var lyst = TileProcessLogic.TileEffectRegionRadius3D(location.ToTileCenterVector3D(), entity.Physics.Position, location, 0);

                foreach (Vector3I tileLocation in lyst) {

                    IDirtLogic logic = facade.FetchTileStateEntityLogic(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as IDirtLogic;


                    if (logic != null) {

                        Tile lookedAtTile;
                        if (!facade.ReadTile(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAtTile)) {
                            return;
                        }

                        bool drainCapacity = false;
                        // Water is spent only when the anchor differs from the last one, so one
                        // Water call drains at most one unit however many tiles the region holds.
                        // For example, 10 units and a three-tile region whose first dirt tile is
                        // waterable leave 9. The anchor is recorded even when that first tile was
                        // not waterable, so later tiles in the same call do not drain.
                        if (_lastPosition == null || _lastPosition != location) {
                            if (entity.PlayerEntityLogic != null && GameContext.FarmingDatabase.IsMaterialWaterable(lookedAtTile.Configuration)) {
                                if (entity.PlayerEntityLogic.CreativeModeEnabled() == false && component.Capacity >= 0) {
                                    CurrentWaterAmount--;
                                    entity.Inventory.ItemStoreNeedsStorage();
                                }
                                // Set in creative mode and for an unlimited can too, so
                                // achievement progress is counted there as well.
                                drainCapacity = true;
                            }
                            _lastPosition = location;
                        }

                        // The dirt is watered whether or not water was spent.
                        logic.WaterDirt(entity, facade, 0);

                        // Without achievements the call ends here, before the plant checks, the
                        // statistic and the notification below.
                        if (entity.Achievements == null) {
                            return;
                        }

                        if (drainCapacity) {
                            entity.Achievements.RegisterWaterCropProgress(false);
                        }

                        // Progress with true is registered for any plant above the dirt.
                        // Already-watered material and plants that need no watering end the call
                        // before the statistic is counted.
                        Vector3I aboveWater = tileLocation + Vector3I.Up;
                        if (facade.ReadTile(aboveWater, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out lookedAtTile)) {
                            PlantConfiguration plantForTile;
                            if (GameContext.PlantDatabase.TryGetByTile(lookedAtTile, out plantForTile)) {
                                entity.Achievements.RegisterWaterCropProgress(true);
                                if (GameContext.FarmingDatabase.IsWateredMaterial(lookedAtTile.Configuration)) {
                                    return;
                                }

                                if (!plantForTile.RequiresWatering) {
                                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.plantDoesNotNeedWatering", entity.Step, NotificationParams.EmptyParams, false);
                                    entity.PlayerEntityLogic.ShowNotification(notification);
                                    return;
                                }

                                ServerContext.Statistics.UpdateStatistic(Statistic.PlantsWatered, 1);

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only limited cans refill. It returns true whenever the source is valid, even when the
        /// can is already full, and marks the inventory for storage only when the level changes.
        /// </summary>
        public bool Refill(Entity entity, EntityUniverseFacade facade) {

            WateringCanComponent component = this.Configuration.Components.GetOrDefault<WateringCanComponent>();

            if (component == null) {
                return false;
            }

            if (component.Capacity >= 0 && this.CanRefillWateringCan(entity, facade)) {
                if (this.CurrentWaterAmount < component.Capacity) {
                    CurrentWaterAmount = component.Capacity;
                    entity.Inventory.ItemStoreNeedsStorage();
                }
                
                return true;
            }
            

            return false;
        }


        /// <summary>
        /// Needs a player. The looked-at tile counts as a source when its configuration is
        /// swimmable or its tile state has a dispenser whose type is WaterFaucet.
        /// </summary>
        public bool CanRefillWateringCan(Entity entity, EntityUniverseFacade facade) {
            PlayerEntityLogic logic = entity.PlayerEntityLogic;
            if (logic == null) {
                return false;
            }

            Vector3I location, sideLocation;
            if (!logic.ItemFacade.LookingAtTile(out location, out sideLocation)) {
                return false;
            }

            Tile tile;
            if (!facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) {
                return false;
            }

            SwimmableComponent swimmableComponent = tile.Configuration.Components.GetOrDefault<SwimmableComponent>();
            if (swimmableComponent != null) {
                return true;
            }

            TileStateEntityLogic tileStateEntityLogic;
            if (facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic)) {
                DispenserComponent dispenserComponent;

                if (tileStateEntityLogic.HasDispenserComponent(facade, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dispenserComponent) && dispenserComponent.DispenserType == "WaterFaucet") {
                    return true;
                }
            }

            return false;
        }

        public override bool Same(Item item) {
            var bucket = item as WateringCan;
            return bucket != null && item.GetItemCode() == this.GetItemCode();
        }

        public override bool HasAssociatedToolComponent(Components components) {
            return false;
        }

        /// <summary>
        /// Uses the tile configuration alone: swimmable tiles and water faucet dispensers offer the
        /// refill verb ahead of the watering verb.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb) {
            verb = null;

            if (lookedAtTile.Components.Contains<SwimmableComponent>()) {
                verb = "controlHint.verb.Refill";
                return true;
            }

            DispenserComponent dispenserComponent = lookedAtTile.Components.GetOrDefault<DispenserComponent>();
            if (dispenserComponent != null && dispenserComponent.DispenserType == "WaterFaucet") {
                verb = "controlHint.verb.Refill";
                return true;
            }

            if (GameContext.FarmingDatabase.IsMaterialWaterable(lookedAtTile) == false && GameContext.PlantDatabase.IsGrowable(lookedAtTile) == false) {
                return false;
            }

            verb = this.InteractVerb();
            return true;
        }

        /// <summary>
        /// For example, 3 of 12 units gives 0.25; the renderer uses this fraction to size the
        /// particles and the sound. A missing component throws here.
        /// </summary>
        public float GetRemainingWateringPercentage() {
            WateringCanComponent component = this.Configuration.Components.GetOrDefault<WateringCanComponent>();

            if (component == null) {
                throw new Exception("The watering can: " + Configuration.Code + ", does not have a \"wateringCan\" component.");
            }

            if (component.Capacity < 0) {
                return 1.0f;
            }

            return this.CurrentWaterAmount / (float)component.Capacity;
        }

        /// <summary>
        /// A can with no component is empty at zero or below; a capacity of zero or less is never
        /// reported empty.
        /// </summary>
        public bool IsWateringCanEmpty() {
            WateringCanComponent component = this.Configuration.Components.GetOrDefault<WateringCanComponent>();
            if (component == null) {
                return this.CurrentWaterAmount <= 0;
            }

            if (component.Capacity <= 0) {
                return false;
            }

            return this.CurrentWaterAmount <= 0;
        }
    }
}
