/*
 * Holds the server-side state of a tile that can be looted, or stolen from, a limited number of
 * times. Construct, Restore or RestoreFromPersistedData binds it to a tile location and
 * configuration through UpdateConfig, which reads the lootable component. A configuration without
 * that component marks the entity done, and PostUpdate then removes it. Each Update checks that
 * the tile still has the same configuration, refreshes the name tag anchor, rechecks the owning
 * totem when one is required, and resets the use counter once the reset day arrives. UseItem leads
 * into TakeFrom, which pays petals, spawns treasure and swaps or clears the tile, while totem code
 * claims and toggles the tile through TryClaimForTotem, Activate and Deactivate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Plukit.Base;
using Dornenor.Core;
using Dornenor.Draw;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.EntityActions;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Sky;
using Dornenor.Tiles;

namespace Dornenor.TileStates
{
    /// <summary>
    /// Implements IUseItemEntityCallback for the use-item path and ITotemRegistration so a totem
    /// can claim and activate this tile.
    /// </summary>
    internal sealed class LootableTileStateEntityLogic : TileStateEntityLogic, IUseItemEntityCallback, Behavior.ITotemRegistration
    {
        /// <summary>
        /// Lootable component of the current tile configuration, set only by UpdateConfig; it is
        /// null when the configuration has none, which most methods check before using it.
        /// </summary>
        internal LootableComponentBuilder.LootableComponent Component { get; private set; }

        /// <summary>
        /// Starts true and is recomputed from _useCount against DailyUseLimit when a take happens
        /// and when the daily reset runs.
        /// </summary>
        private bool _hasLoot = true;
        private TileConfiguration _configuration;
        private uint _variant;
        /// <summary>
        /// Once true, Update does nothing, IsLingering reports true and PostUpdate removes the
        /// entity.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Day number on or after which Update resets the use count; for example, built on day 10
        /// with DaysBeforeReset 2 gives 12.
        /// </summary>
        private int _resetDay;
        private int _useCount;
        /// <summary>
        /// Name tag anchor: the tile's bottom centre plus its tile offset; null until Update has
        /// read an offset.
        /// </summary>
        private Vector3D? _bottomCenter;
        /// <summary>
        /// PreUpdate clears it at the start of every tick and BeingLookedAt sets it, so it stays
        /// true only for ticks in which someone looks.
        /// </summary>
        private bool _lookedAt;
        /// <summary>
        /// Set by the first take; with SingleUse it blocks further takes and stops the daily reset.
        /// </summary>
        private bool _used;
        private bool _isActivated;
        /// <summary>
        /// Id of the totem that claimed this tile, or NullEntityId when the tile is unclaimed.
        /// </summary>
        private EntityId _totemOwner = EntityId.NullEntityId;
        private PhaseGate _checkOwnershipGate;

        public LootableTileStateEntityLogic(Entity entity) : base(entity)
        {
            Entity.Physics.PriorityChunkRadius(0, ChunkFetchKind.NonPlayerEntityChunkRadiusHint, EntityId.NullEntityId);
            // The gate is built with -1 as its day; Update detects this through PreviousDay == -1
            // and replaces it with a gate built from the live sky.
            _checkOwnershipGate = new PhaseGate(-1, Constants.TransitionPhase);
        }

        public override bool IsLingering()
        {
            return this._done;
        }

        public override void BeingLookedAt(Entity entity)
        {
            this._lookedAt = true;
        }

        public override bool IsBeingLookedAt()
        {
            return this._lookedAt;
        }

        public override void KeepAlive()
        {
        }

        public override void Interact(Entity user, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Only the alt button's down click acts; the tile's own InteractActionTrigger is used
            // when set, and UseItemEntityAction is the fallback.
            if (alt.DownClick) user.Logic.ActionFacade.NextAction(
                _configuration.InteractActionTrigger.IsNullOrEmpty() ?
                UseItemEntityAction.KindCode() : _configuration.InteractActionTrigger);
        }

        public override bool CanChangeActiveItem()
        {
            return true;
        }

        public override void PreUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            this._lookedAt = false;
        }

        public override void Update(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                return;
            }

            Tile tile;
            // If the tile cannot be read this tick, nothing changes and the next Update tries
            // again.
            if (!universe.ReadTile(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                    EntityId.NullEntityId, out tile))
            {
                return;
            }

            // A different configuration at the location, or no lootable component, finishes the
            // entity. After TakeFrom swaps to UsedTile, UpdateConfig has already moved
            // _configuration to the new tile, so that swap does not end the entity here.
            if (this._configuration != tile.Configuration || Component == null)
            {
                this._done = true;
                return;
            }

            // The variant is refreshed every tick so later MakeTile calls keep the tile's current
            // variant.
            this._variant = tile.Variant();
            Vector3F tileOffset;
            // The anchor updates only when the offset can be read; otherwise the last value, or
            // the fallback in GetBottomCenter, stays in use.
            if (universe.TileOffset(tile, this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                    EntityId.NullEntityId, out tileOffset))
            {
                this._bottomCenter = this._configuration.TileCenterBottom(this.Location, tile.Variant()) +
                                     tileOffset.ToVector3D();
            }

            var sky = universe.DayNightCycle();
            int day = sky.Day;
            // Totem-bound loot skips the daily reset entirely while it is not activated.
            if (Component.RequiresTotem)
            {
                if (_checkOwnershipGate.PreviousDay == -1)
                {
                    _checkOwnershipGate = new PhaseGate(sky, Constants.TransitionPhase);
                }

                // Ownership is rechecked only when the gate passes. A claiming totem that the
                // village no longer finds drops both the claim and the activation.
                if (_checkOwnershipGate.CheckAndUpdate(sky))
                {
                    if (_totemOwner != EntityId.NullEntityId)
                    {
                        Behavior.Totem totem;
                        if (!ServerContext.VillageDirector.Village.TryGetTotem(_totemOwner, out totem))
                        {
                            _isActivated = false;
                            _totemOwner = EntityId.NullEntityId;
                        }
                    }
                }

                if (!_isActivated)
                {
                    return;
                }
            }

            // There is no reset work for a spent single-use tile, or for loot without a daily
            // limit.
            if ((this._used && this.Component.SingleUse) || !this.Component.LimitDailyUse)
            {
                return;
            }

            // Example: with _resetDay 12, day 11 returns here and day 12 or later runs the reset.
            if (day < this._resetDay)
            {
                return;
            }

            // The count goes back to zero, so _hasLoot becomes true whenever DailyUseLimit is
            // above zero, and the next reset lands DaysBeforeReset days after today.
            this._useCount = 0;
            this._hasLoot = this._useCount < this.Component.DailyUseLimit;
            this._resetDay = day + Component.DaysBeforeReset;
            // When a used tile is configured, the tile at Location is replaced by it in the same
            // variant and this entity switches to its configuration. If the replace is refused,
            // the counters stay reset and the configuration is left unchanged.
            if (!this.Component.UsedTile.IsNullOrEmpty())
            {
                var used =
                    GameContext.TileDatabase.GetTileConfiguration(this.Component.UsedTile).MakeTile(this._variant);
                if (!universe.CanReplaceTile(null, this.Location, used, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                        EntityId.NullEntityId))
                {
                    return;
                }

                universe.ReplaceTile(null, this.Location, used, null, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                    EntityId.NullEntityId);
                UpdateConfig(used.Configuration);
            }
        }

        public override void PostUpdate(Timestep timestep, EntityUniverseFacade universe)
        {
            if (_done)
            {
                // Running after Update lets a done flag set during this tick remove the entity in
                // the same tick.
                universe.RemoveEntity(this.Entity.Id);
            }
        }

        /// <summary>
        /// Saves the runtime state, including the look flag; the totem owner is not part of this
        /// blob.
        /// </summary>
        public override void Store()
        {
            base.Store();
            this._blob.FetchBlob("location").SetVector3I(this.Location);
            this._blob.SetString("tile", this._configuration.Code);
            this._blob.SetLong("variant", this._variant);
            this._blob.SetBool("done", this._done);
            this._blob.SetLong("resetDay", this._resetDay);
            this._blob.SetBool("hasLoot", this._hasLoot);
            this._blob.SetLong("useCount", this._useCount);
            this._blob.SetBool("used", this._used);
            this._blob.SetBool("lookedAt", this._lookedAt);
            if (this._bottomCenter.HasValue)
                this._blob.FetchBlob("center").SetVector3D(this._bottomCenter.Value);
            this._blob.SetBool("isActivated", _isActivated);
        }

        public override void Restore()
        {
            base.Restore();
            this.Location = this._blob.FetchBlob("location").GetVector3I();
            // UpdateConfig runs before the done flag is read back, so the stored value overrides
            // any done flag that UpdateConfig sets.
            UpdateConfig(GameContext.TileDatabase.GetTileConfiguration(this._blob.GetString("tile")));
            this._variant = (uint)this._blob.GetLong("variant");
            this._done = this._blob.GetBool("done");
            this._lookedAt = this._blob.GetBool("lookedAt", false);
            // Blobs without these keys fall back to reset day 1, loot available, no uses, not used
            // and activated.
            this._resetDay = (int)this._blob.GetLong("resetDay", 1);
            this._hasLoot = this._blob.GetBool("hasLoot", true);
            this._useCount = (int)this._blob.GetLong("useCount", 0);
            this._used = this._blob.GetBool("used", false);
            this._bottomCenter = this._blob.Contains("center") ? (Vector3D?)this._blob.GetBlob("center").GetVector3D() : (Vector3D?)null;
            this._isActivated = this._blob.GetBool("isActivated", true);
        }

        /// <summary>
        /// Places a physicsless body at the tile centre and schedules the first reset. It starts
        /// activated only when a component exists and needs no totem.
        /// </summary>
        public override void Construct(Blob arguments, EntityUniverseFacade entityUniverseFacade)
        {
            this.Location = arguments.FetchBlob("location").GetVector3I();
            UpdateConfig(GameContext.TileDatabase.GetTileConfiguration(arguments.GetString("tile")));
            this._variant = (uint)arguments.GetLong("variant");
            this.Entity.Physics.Construct(this.Location.ToTileCenterVector3D(), Vector3D.Zero);
            this.Entity.Physics.MakePhysicsless();
            // Example: on day 5 with DaysBeforeReset 3, _resetDay is 8; without a component the
            // offset is 0.
            this._resetDay = entityUniverseFacade.DayNightCycle().Day +(Component == null? 0 : Component.DaysBeforeReset);
            this._isActivated = Component != null && !Component.RequiresTotem;
        }

        public override void Bind()
        {
        }

        public float GetRotationInRadians()
        {
            return this._configuration.GetRotationInRadians(this._variant);
        }

        public TileConfiguration GetTileConfig()
        {
            return this._configuration;
        }

        public override bool IsPersistent()
        {
            return true;
        }

        public override bool Interactable()
        {
            // The tile is interactable when it defines its own interaction trigger or still has
            // loot to take.
            return
                !_configuration.InteractActionTrigger.IsNullOrEmpty() ||
                HasLoot();
        }

        public bool HasLoot()
        {
            // Returns false whenever there is no component, whatever _hasLoot holds.
            return this._hasLoot && Component != null;
        }

        public override void StorePersistenceData(Blob data)
        {
            base.StorePersistenceData(data);
            // The construction arguments go into a nested blob so RestoreFromPersistedData can
            // rebuild the entity through Entity.Construct before it applies the saved state.
            var constructData = data.FetchBlob("constructData");
            constructData.FetchBlob("location").SetVector3I(this.Location);
            constructData.SetString("tile", this._configuration.Code);
            constructData.SetLong("variant", this._variant);
            constructData.SetBool("checkRequiresTotem", false);
            data.SetBool("done", this._done);
            data.SetLong("resetDay", this._resetDay);
            data.SetBool("hasLoot", this._hasLoot);
            if (this._bottomCenter.HasValue)
                data.FetchBlob("center").SetVector3D(this._bottomCenter.Value);
            data.SetBool("isActivated", _isActivated);
            // Stored as the raw id; restore falls back to NullEntityId when this key is absent.
            data.SetLong("totemOwner", _totemOwner.Id);
        }

        public override void RestoreFromPersistedData(Blob data, EntityUniverseFacade facade)
        {
            // Construct runs first and sets location, configuration, variant, reset day and
            // activation from constructData; the saved reset day and activation below then
            // overwrite its values.
            this.Entity.Construct(data.GetBlob("constructData"), facade);
            base.RestoreFromPersistedData(data, facade);
            this._done = data.GetBool("done");
            this._resetDay = (int)data.GetLong("resetDay", 1);
            this._hasLoot = data.GetBool("hasLoot", true);
            this._bottomCenter = data.Contains("center") ? (Vector3D?)data.GetBlob("center").GetVector3D() : (Vector3D?)null;
            this._isActivated = data.GetBool("isActivated", true);
            this._totemOwner = data.Contains("totemOwner") ? (EntityId)data.GetLong("totemOwner") : EntityId.NullEntityId;
        }

        public Vector3D GetBottomCenter()
        {
            // Until Update has computed an offset, this falls back to the configuration's bottom
            // centre without the tile offset.
            return this._bottomCenter ?? this._configuration.TileCenterBottom(this.Location, _variant);
        }

        public bool BottomCenterValid()
        {
            return this._bottomCenter.HasValue;
        }

        private void UpdateConfig(TileConfiguration config)
        {
            // Keeps _configuration and Component in step; a configuration without a lootable
            // component marks the entity done.
            this._configuration = config;
            Component = this._configuration.Components.GetOrDefault<LootableComponentBuilder.LootableComponent>();
            if (Component == null) this._done = true;
        }

        public void UseItem(Entity entity, EntityUniverseFacade facade, Vector3I position)
        {
            if (Component == null) return;
            // Theft tiles that have loot and are activated queue a steal action instead of taking
            // directly; every other case goes straight to TakeFrom.
            if (Component.IsTheft && _hasLoot && IsActivated())
                entity.Logic.ActionFacade.NextAction(StealEntityAction.KindCode());
            else
                TakeFrom(entity, facade);
        }

        public void TakeFrom(Entity entity, EntityUniverseFacade facade)
        {
            var logic = entity.PlayerEntityLogic;
            // Only player entities can take loot.
            if (logic == null) return;

            // Nothing happens without a component, on a spent single-use tile, or on inactive
            // totem-bound loot.
            if (Component == null || (Component.SingleUse && _used) ||
                (Component.RequiresTotem && !_isActivated))
            {
                return;
            }

            // This is set before the daily limit check, so a refused attempt on an exhausted tile
            // still counts as a use.
            _used = true;

            Notification notification;

            if (Component.LimitDailyUse)
            {
                if (!this._hasLoot)
                {
                    notification =
                        GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.thiefLimit",
                            entity.Step, NotificationParams.EmptyParams, false);
                    logic.ShowNotification(notification);
                    return;
                }

                // Example with DailyUseLimit 3: takes raise the count to 1, 2 and 3, and the third
                // take sets _hasLoot to false; Math.Min keeps the count from passing the limit.
                this._useCount = Math.Min(this._useCount + 1, this.Component.DailyUseLimit);
                this._hasLoot = this._useCount < this.Component.DailyUseLimit;
            }

            if (!this.Component.LootEffect.IsNullOrEmpty())
            {
                var data = BlobAllocator.Blob(true);
                data.FetchBlob("position").SetVector3D(this.Location.ToTileCenterVector3D());
                entity.Effects.Trigger(new EffectTrigger(this.Component.LootEffect, data));
            }

            // The amount is drawn from the component's PetalRange; a negative result skips the
            // payment and its notification.
            int petals = GameContext.RandomSource.Next(this.Component.PetalRange.X, this.Component.PetalRange.Y);
            if (petals >= 0)
            {
                // Theft moves the petals through StealPetals and tells the player whether they now
                // count as a thief; normal loot adds the petals to the inventory.
                if (this.Component.IsTheft)
                {
                    logic.StealPetals(facade, petals);
                    var notificationParams = new NotificationParams(2);
                    notificationParams.SetInt(0, petals);
                    notificationParams.SetTranslation(1,
                         logic.IsThief() ? "hintText.thiefThief" : "hintText.thiefWarning");
                    notification =
                        GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.thiefSteal",
                             entity.Step, notificationParams, false);
                }
                else
                {
                    logic.Inventory().AdjustMoney(petals, false);
                    var notificationParams = NotificationParams.CreateFromInt(petals);
                    notification =
                        GameContext.NotificationDatabase.CreateNotificationFromCode(
                            "dornenor.notifications.receiveMoney", entity.Step, notificationParams, false);
                }
                
                logic.ShowNotification(notification);
            }

            if (!this.Component.Treasure.IsNullOrEmpty())
            {
                Vector3F offset;
                // Treasure spawns one tile above the loot, shifted by the tile offset, with jitter
                // and a pickup attempt by the looter.
                facade.TileOffset(this.Location, TileAccessFlags.None, ChunkFetchKind.LivingWorld,
                    EntityId.NullEntityId, out offset);
                var items = new List<ItemStack>(GameContext.TreasureDatabase.Spawn(this.Component.Treasure));
                foreach (var item in items)
                {
                    ItemEntityBuilder.SpawnDroppedItem(entity, facade, item,
                        (this.Location + Vector3I.Up).ToTileCenterVector3D() + offset.ToVector3D(), Vector3D.Zero, Vector3D.UnitY,
                        SpawnDroppedFlags.AchievementValid | SpawnDroppedFlags.SpawnJitter | SpawnDroppedFlags.AttemptPickup);
                }

                // The achievement counts only for tiles in both the forest and chest categories.
                if (this._configuration.Categories.Contains("forest") && this._configuration.Categories.Contains("chest"))
                    logic.Achievements().RegisterMiscAchievement("lootTreasure");
            }

            if (this.Component.UsedTile.IsNullOrEmpty())
            {
                // Without a used tile, a single-use tile is replaced by the sky tile and a
                // multi-use tile stays as it is.
                if (this.Component.SingleUse)
                    facade.ReplaceTile(null, this.Location,
                                       GameContext.TileDatabase.GetTileConfiguration(Constants.SkyCode).MakeTile(),
                                       null, TileAccessFlags.None, ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
                return;
            }

            var used = GameContext.TileDatabase.GetTileConfiguration(this.Component.UsedTile).MakeTile(this._variant);
            // The swap overrides unbreakable. UpdateConfig then moves this entity to the new
            // configuration, and the entity ends if that configuration has no lootable component
            // or its component is single-use.
            facade.ReplaceTile(entity, this.Location, used, null, TileAccessFlags.OverrideUnbreakable,
                ChunkFetchKind.LivingWorld, EntityId.NullEntityId);
            this.UpdateConfig(used.Configuration);
            if (this.Component != null && this.Component.SingleUse) this._done = true;
        }

        public override bool SuppressInteractVerb(Entity interacter)
        {
            // Hides the interact verb while totem-bound loot is inactive.
            return Component != null && Component.RequiresTotem && !IsActivated();
        }

        public override string AltInteractVerb()
        {
            // Without a component, the tile's own verb is used. With one, an empty
            // NametagTranslation gives the generic loot verb; otherwise theft components use the
            // steal verb, and the rest use their own translation.
            return Component == null
                ? _configuration.InteractVerb
                : string.IsNullOrEmpty(Component.NametagTranslation)
                    ? "looting.loot"
                    : Component.IsTheft
                        ? "looting.stealFrom"
                        : Component.NametagTranslation;
        }

        public override Vector3F InteractCursorColour()
        {
            // Finished or inactive loot shows the plain cursor colour, and a tile with its own
            // interaction trigger uses the undock colour.
            if(this._done || !this._isActivated) return  Constants.CursorColor;
            if(_configuration.InteractActionTrigger.IsNullOrEmpty()) return base.InteractCursorColour();
            return Constants.UnDockCursorColor;
        }

        public bool TryClaimForTotem(Behavior.Totem totem)
        {
            // A claim succeeds when the tile is unclaimed or already held by the same totem; any
            // other totem is refused.
            if(_totemOwner != EntityId.NullEntityId && _totemOwner != totem.ID) return false;
            _totemOwner = totem.ID;
            return true;
        }

        public bool IsActivated()
        {
            return _isActivated;
        }

        public bool UsesLoot()
        {
            // Returns false; Activate(string) ignores its loot argument and simply activates.
            return false;
        }

        public void Activate(string loot)
        {
            Activate();
        }

        public void Activate()
        {
            _isActivated = true;
        }

        public void Deactivate()
        {
            _isActivated = false;
        }
    }
}
