/*
 * Manages a single docking slot on a dock tile-state entity. The slot can hold one item stack,
 * which may grow when stacking is allowed, and separately tracks one docked player. The
 * constructor turns the site's configured offset, rotation and collider into the parent tile's
 * facing, using the variant's quarter-turn count. Items arrive through CanDock, then TryDock, then
 * AddToDock, and leave through TryUndock, CraftBasedUndock, Explode or EmptyWithoutExploding.
 * Every state change sets _needsStore; Store then bumps Revision, and Restore re-reads item state
 * only when the stored revision differs. The effect queue is created lazily and follows the
 * timestep passed to PreUpdate or Bind.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Collections;
using Dornenor.Core;
using Dornenor.Docks;
using Dornenor.Effects;
using Dornenor.Entities;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;
using ItemStack = Dornenor.Logic.ItemStack;
using Matrix = Microsoft.Xna.Framework.Matrix;

namespace Dornenor.TileStates.Docks {
    public class DockSite {

        /// <summary>
        /// The parent dock entity; position, reactions, action cookies and effects are all read
        /// through it.
        /// </summary>
        protected Entity _entity;
        /// <summary>
        /// Starts true so the first Store after construction always writes a full snapshot.
        /// </summary>
        protected bool _needsStore = true;
        /// <summary>
        /// Set while a player is interacting with the site; makes IsBusy true and is cleared in
        /// Update once the parent is no longer looked at.
        /// </summary>
        private bool _beingUsed;
        /// <summary>
        /// Created only on first access to EffectQueue; code that must not allocate it checks this
        /// field or HasEffectQueue instead.
        /// </summary>
        private EffectRequestQueue _effectQueue;
        
        /// <summary>
        /// Last timestep seen, kept so a queue created later starts on the current step.
        /// </summary>
        private Timestep _step;
        private bool _disposed;
        /// <summary>
        /// Holds the docked stack plus its offset, rotation, running effect and undock rules; the
        /// site counts as empty when Stack is null, and it is cleared by assigning default. It is
        /// updated by copying, modifying and assigning back.
        /// </summary>
        public DockedItemEntry DockedItem;
        public DockSiteConfiguration Config { get; private set; }

        public DockSite(Entity entity, DockSiteId id, DockSiteConfiguration dockSiteConfig) {
            _entity = entity;
            Config = dockSiteConfig;

            DockSiteId = id;

            var tileConfig = _entity.DockTileStateEntityLogic.GetTileConfig();
            // The rotation is a count of quarter turns for the tile's variant; it is multiplied by
            // π/2 below.
            var rotation = tileConfig.Rotation(_entity.DockTileStateEntityLogic.Variant);

            Location = tileConfig.RotatePosition(rotation, Config.Location.ToVector3F());
            Rotation = Config.Rotation.ToVector3F();
            // Adds the tile's facing to the X component, which later serves as yaw. For example,
            // rotation 1 adds about 1.5708 rad to the configured yaw.
            Rotation = new Vector3F(Rotation.X + (float)(rotation * (Math.PI * 0.5)), Rotation.Y, Rotation.Z);

            // Default collision size, scaled by DimensionOverride when one is configured.
            var dimensions = Constants.SiteCollisionDefaultSize;
            if (Config.DimensionOverride != Vector3D.Zero) {
                dimensions *= Config.DimensionOverride;
            }
            // Rotating by quarter turns can leave negative components, so Abs turns them back into
            // positive box extents.
            dimensions = tileConfig.RotatePosition(rotation, dimensions).Abs();

            // Centering at half the height puts the box's bottom at the site origin. For example,
            // height 1 is centered at 0.5 and spans 0 to 1.
            Collider = Shape.MakeCenteredBox(new Vector3D(0.0, dimensions.Y * 0.5, 0.0), dimensions);

            // The offset gets the same quarter-turn rotation so it stays fixed relative to the
            // tile's facing.
            if (Config.ColliderOffset != Vector3D.Zero) {
                var colliderOffset = Config.ColliderOffset;
                colliderOffset = tileConfig.RotatePosition(rotation, colliderOffset);
                Collider = Collider.Translate(colliderOffset);
            }

            DockedPlayer = EntityId.NullEntityId;
        }

        public DockSiteId DockSiteId { get; private set; }
        public EntityId DockedPlayer { get; protected set; }

        /// <summary>
        /// Reading this property allocates the queue if it does not exist yet, seeded with the last
        /// known timestep.
        /// </summary>
        public EffectRequestQueue EffectQueue {
            get {
                if (_effectQueue == null) {
                    _effectQueue = new EffectRequestQueue();
                    _effectQueue.UpdateTimestep(_step);
                }
                return _effectQueue;
            }
        }

        public Vector3F Location { get; protected set; }
        public Shape Collider { get; protected set; }
        public Vector3F Rotation { get; protected set; }
        public long Revision { get; protected set; }

        public bool IsEmpty()
        {
            return DockedItem.Stack.IsNull();
        }

        /// <summary>
        /// When the config requires an action cookie, the site is selectable only if the parent's
        /// cookie equals the configured value; a missing cookie reads as an empty string.
        /// </summary>
        public bool IsSelectable() {
            var valid = true;

            if (Config.SelectableRequiresActionCookie) {
                var cookieName = Config.SelectableStateName;
                var cookieValue = Config.SelectableStateValue;

                valid = _entity.Logic.ActionFacade.GetActionCookie(cookieName, "") == cookieValue;
            }

            return valid;
        }

        /// <summary>
        /// Returns how many items of the stack the site would accept, with 0 meaning refusal.
        /// Checks run in this order: null stack, manual docking disabled, quest items not accepted,
        /// busy, config entry and cookie, then occupancy.
        /// </summary>
        public virtual int CanDock(ItemStack stack) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            if (Config == null)
                throw new InvalidOperationException();
            if (_entity == null)
                throw new InvalidOperationException();

            if (stack.IsNull()) {
                return 0;
            }

            if (Config.DisallowManualDocking) {
                return 0;
            }

            if (stack.Item.GetComponents().Contains<QuestItemComponent>() && !this.Config.AcceptQuestItems) {
                return 0;
            }

            if (this.IsBusy()) {
                return 0;
            }

            if (!this.CanDockConfigCheck(stack.Item)) {
                return 0;
            }

            // An occupied site accepts only more of the same item, and only when stacking is
            // allowed. For example, with a limit of 10, 7 docked and 5 offered, it accepts 3.
            if (!this.IsEmpty()) {
                if (!this.Config.AllowStacks) {
                    return 0;
                }

                if (this.DockedItem.Stack.Item.Same(stack.Item)) {
                    return Math.Min(stack.Count, this.DockedItem.Stack.Item.Configuration.StackSizeLimit - this.DockedItem.Stack.Count);
                }

                return 0;
            }

            // On an empty site, a non-stacking site takes one item; otherwise the whole offered
            // count is accepted.
            if (!this.Config.AllowStacks) {
                return 1;
            }

            return stack.Count;
        }

        /// <summary>
        /// True only when no player is docked, the site is not busy and the config allows player
        /// docking.
        /// </summary>
        public bool CanDockPlayer() {
            if (DockedPlayer.IsNull() && !IsBusy()) {
                return Config.CanDockPlayer;
            }
            return false;
        }

        /// <summary>
        /// Clears the item without dropping it and marks the site for storage; unlike Explode it
        /// neither stops effects nor clears the docked player.
        /// </summary>
        public virtual void EmptyWithoutExploding(EntityUniverseFacade facade) {
            this.DockedItem = default(DockedItemEntry);
            this._needsStore = true;
        }

        /// <summary>
        /// Same as CanDockPlayer, but it also requires a "player" entry among the config's valid
        /// dockables and returns that entry's action code.
        /// </summary>
        public bool CanDockPlayer(out string actionCode) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            actionCode = null;
            if (DockedPlayer.IsNull() && !IsBusy()) {
                if (!Config.CanDockPlayer)
                    return false;

                ValidDockable dockable;
                if (Config.TryGetValidDockable("player", out dockable)) {
                    actionCode = dockable.Action;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Undocking needs a non-busy, non-empty site whose item is not marked undockable-blocked,
        /// and, if the entry stored a cookie requirement, a matching cookie value.
        /// </summary>
        public bool CanUndock() {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            if (IsBusy())
                return false;
            if (IsEmpty())
                return false;
            if (DockedItem.NotUndockable)
                return false;

            // An empty key means no cookie requirement; AddToDock and InnerRestore store an empty
            // pair in that case.
            if (!DockedItem.RequiresActionCookie.Key.IsNullOrEmpty()) {
                if (_entity.Logic.ActionFacade.GetActionCookie(DockedItem.RequiresActionCookie.Key, "") != DockedItem.RequiresActionCookie.Value) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Releases the effect queue and clears the item; afterwards most operations throw
        /// ObjectDisposedException.
        /// </summary>
        public virtual void Dispose() {
            if (_effectQueue != null) {
                _effectQueue.Dispose();
                _effectQueue = null;
            }
            DockedItem = default(DockedItemEntry);
            _disposed = true;
        }

        /// <summary>
        /// Docks as many items as CanDock allows, plays the entry's place sound, fires its one-shot
        /// effect, then adds the stack and lets the parent run reactions and, when CanCountToTotems
        /// allows, village totems. The rotation argument adds quarter turns to the docked item's
        /// yaw.
        /// </summary>
        public virtual bool TryDock(Entity entity, EntityUniverseFacade facade, ItemStack stack,uint rotation) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            var amount = CanDock(stack);
            if (amount <= 0) {
                return false;
            }
            // Only the accepted amount is docked. For example, if 5 are offered and CanDock
            // returns 3, the stack becomes 3.
            stack = new ItemStack(stack.Item, amount);

            var entry = FindEntry(stack.Item);

            if (entry == null) {
                return false;
            }

            if (!entry.PlaceSoundGroup.IsNullOrEmpty()) {
                BaseEffects.PlaySound(_entity, entry.PlaceSoundGroup, -1);
            }

            if (!entry.EffectTrigger.IsNullOrEmpty()) {
                EffectQueue.Trigger(new EffectTrigger(entry.EffectTrigger));
            }

            AddToDock(entity, stack, entry,rotation);
            _entity.DockTileStateEntityLogic.TriggerReactions(entity, stack.Item, false, null);

            if (this.CanCountToTotems()) _entity.DockTileStateEntityLogic.TriggerVillageTotems(entity, facade);

            return true;
        }

        /// <summary>
        /// Re-docking the same player returns early, so no needless store is triggered.
        /// </summary>
        public void DockPlayer(Entity player)
        {
            if (DockedPlayer == player.Id) return;

            DockedPlayer = player.Id;
            _needsStore = true;
        }

        /// <summary>
        /// Stops all effects, drops the docked stack at the site with the parent's velocity plus 10
        /// upward and a spawn jitter (unless the entry is marked NotUndockable), then clears both
        /// the item and the player.
        /// </summary>
        public virtual void Explode(Entity parent, EntityUniverseFacade facade) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            if (_effectQueue != null)
                _effectQueue.StopAll();

            if (!IsEmpty()) {
                if (!DockedItem.NotUndockable) {
                    ItemEntityBuilder.SpawnDroppedItem(parent, facade, DockedItem.Stack,
                        GetWorldPosition(), _entity.Physics.Velocity + new Vector3D(0.0, 10.0, 0.0), default(Vector3D),
                        SpawnDroppedFlags.SpawnJitter);
                }
            }

            DockedPlayer = EntityId.NullEntityId;
            DockedItem = default(DockedItemEntry);
            _needsStore = true;
        }

        public ValidDockable FindEntry(Items.Item item) {
            return Config.FindValidDockableEntry(item);
        }

        public Entity GetEntity() {
            return _entity;
        }

        public string GetParentTileCode() {
            return _entity.DockTileStateEntityLogic.GetTileConfig().Code;
        }

        /// <summary>
        /// Parent's bottom center plus the rotated site offset computed in the constructor.
        /// </summary>
        public Vector3D GetWorldPosition() {
            return _entity.DockTileStateEntityLogic.GetBottomCenter() + Location.ToVector3D();
        }

        /// <summary>
        /// Stores the step for later queue creation and forwards it to an existing queue without
        /// creating one.
        /// </summary>
        public void PreUpdate(Timestep timestep) {
            _step = timestep;
            if (_effectQueue != null)
                _effectQueue.UpdateTimestep(timestep);
        }

        /// <summary>
        /// Reads player, busy flag and item. A dockedItemsLength of 0 means empty and -1 means the
        /// single "dockedItem" blob that InnerStore writes. Any other value reads only entry "0" of
        /// a nested "dockedItems" list.
        /// </summary>
        private void InnerRestore(Blob blob) {
            DockedPlayer = new EntityId(blob.GetLong("dockedPlayer", EntityId.NullEntityId.Id));
            // InnerStore writes this key only when true or already present, so a missing key means
            // false.
            _beingUsed = blob.GetBool("beingUsed", false);
            var dockedItemsLength = blob.GetLong("dockedItemsLength", 0);
            if (dockedItemsLength == 0) {
                DockedItem = default(DockedItemEntry);
                return;
            }

            Blob dockedBlob;
            if (dockedItemsLength == -1) {
                dockedBlob = blob.GetBlob("dockedItem");
            }
            else {
                var dockedItems = blob.FetchBlob("dockedItems");
                var dockedItem = dockedItems.GetBlob("0");
                dockedBlob = dockedItem.GetBlob("dockedItems");
            }

            var entry = default(DockedItemEntry);
            // The count comes from "dockCount". The current docked item is passed as the fallback
            // argument when spawning from the stored item blob.
            entry.Stack = new ItemStack(GameContext.ItemDatabase.SpawnItemOrReturnPlaceHolder(dockedBlob.GetBlob("item"), DockedItem.Stack.Item), (int)dockedBlob.GetLong("dockCount", 0));
            if (!entry.Stack.IsNull()) {
                entry.DockCurrentEffect = dockedBlob.GetString("effect");
                // Offset, undock flag and cookie come from the current config entry, while the
                // rotation comes from the stored blob and its matrix is rebuilt here. If the
                // config has no entry for the item, the stack is dropped from the site without
                // spawning anything.
                var foundEntry = FindEntry(entry.Stack.Item);
                if (foundEntry != null) {
                    entry.DockOffset += foundEntry.Offset;
                    entry.DockRotation = dockedBlob.GetBlob("rotation").GetVector3D();
                    entry.DockRotationMatrix = Matrix.CreateFromYawPitchRoll((float)entry.DockRotation.X, (float)entry.DockRotation.Y, (float)entry.DockRotation.Z).ToMatrix4F();
                    entry.NotUndockable = foundEntry.NotUndockable;
                    if (!foundEntry.RequiredActionCookie.IsNullOrEmpty()) {
                        entry.RequiresActionCookie = new KeyValuePair<string, string>(foundEntry.RequiredActionCookie, foundEntry.RequiredActionCookieValue);
                    }
                    else {
                        entry.RequiresActionCookie = new KeyValuePair<string, string>("", "");
                    }
                }
                else {
                    entry.Stack = default(ItemStack);
                }
            }
            DockedItem = entry;
        }

        /// <summary>
        /// The effect queue is restored on every call, but item and player state is re-read only
        /// when the blob's revision differs from the current one. Revision is cast to int.
        /// </summary>
        public virtual void Restore(Blob blob) {
            if (blob.Contains("effectQueue"))
                EffectQueue.Restore(blob.GetBlob("effectQueue"));
            var revision = (int)blob.GetLong("revision", -1);
            if (revision != Revision) {
                Revision = revision;
                InnerRestore(blob);
            }
        }

        /// <summary>
        /// Always re-reads item state regardless of revision, then marks the site dirty so the next
        /// Store writes a fresh revision.
        /// </summary>
        public virtual void RestoreFromPersistedData(Blob blob) {
            if (blob.Contains("effectQueue"))
                EffectQueue.RestoreFromPersistedData(blob.GetBlob("effectQueue"));
            InnerRestore(blob);
            _needsStore = true;
        }

        /// <summary>
        /// Dirty site state, or an existing effect queue that reports it needs storage; a queue
        /// that was never created never forces a store.
        /// </summary>
        public virtual bool NeedsStorage() {
            if (_needsStore)
                return true;

            if (_effectQueue == null)
                return false;
            
            return _effectQueue.NeedsStorage();
        }

        /// <summary>
        /// Writes the revision, the player and, only when needed, the busy flag. The item is then
        /// written either as persistence data or as normal state.
        /// </summary>
        private void InnerStore(Blob blob,bool persistent) {
            blob.SetLong("revision", Revision);
            blob.SetLong("dockedPlayer", DockedPlayer.Id);
            // Once "beingUsed" has been written, it keeps being written so a later false replaces
            // a stale true.
            if (_beingUsed || blob.Contains("beingUsed"))
                blob.SetBool("beingUsed", _beingUsed);

            if (IsEmpty()) {
                // The empty marker; any old "dockedItem" blob left in place is ignored because
                // InnerRestore checks this length first.
                blob.SetLong("dockedItemsLength", 0);
                return;
            }

            blob.SetLong("dockedItemsLength", -1);
            var dockedItem = blob.FetchBlob("dockedItem");
            if (persistent)
                DockedItem.Stack.Item.StorePersistenceData(dockedItem.FetchBlob("item"));
            else
                DockedItem.Stack.Item.Store(dockedItem.FetchBlob("item"));
            dockedItem.SetLong("dockCount", DockedItem.Stack.Count);
            dockedItem.SetString("effect", DockedItem.DockCurrentEffect);
            dockedItem.FetchBlob("rotation").SetVector3D(DockedItem.DockRotation);
        }
        
        /// <summary>
        /// The effect queue is written every call if it exists, or if the blob already has one,
        /// which creates the queue. Site state is written only when dirty, and Revision is
        /// incremented first so Restore on the receiving side sees a change.
        /// </summary>
        public virtual void Store(Blob blob) {
            if (_effectQueue != null || blob.Contains("effectQueue"))
                EffectQueue.Store(blob.FetchBlob("effectQueue"));

            if (_needsStore) {
                _needsStore = false;
                Revision++;
                InnerStore(blob,false);
            }
        }

        /// <summary>
        /// Always writes a full snapshot for persistence; it neither clears _needsStore nor changes
        /// Revision.
        /// </summary>
        public virtual void StorePersistenceData(Blob blob) {
            if (_effectQueue != null || blob.Contains("effectQueue"))
                EffectQueue.StorePersistenceData(blob.FetchBlob("effectQueue"));

            InnerStore(blob,true);
        }

        /// <summary>
        /// Busy while the parent runs a reaction or a player is using the site; docking, undocking
        /// and player docking are all refused then.
        /// </summary>
        public bool IsBusy() {
            return _entity.DockTileStateEntityLogic.ActiveReaction.HasValue || _beingUsed;
        }

        public void SetBeingUsed(bool value) {
            if (_beingUsed == value)
                return;
            _beingUsed = value;
            _needsStore = true;
        }
        
        /// <summary>
        /// Undocks the whole stack, or up to the stack size limit, through TryUndock.
        /// </summary>
        public void Undock(PlayerEntityLogic player, EntityUniverseFacade facade) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            TryUndock(player, facade, -1, 1);
        }

        /// <summary>
        /// Gives the docked item back to a player who has a docked-item site. It returns false,
        /// leaving the site unchanged, when the site is empty, the player has no such site,
        /// inventory space is short, or none of the stack would fit.
        /// </summary>
        public virtual bool TryUndock(PlayerEntityLogic player, EntityUniverseFacade facade, int quantity, int mult) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            if (IsEmpty())
                return false;

            DockSite site;
            if (!player.TryGetDockedItemSite(facade, out site))
                return false;

            var entry = FindEntry(DockedItem.Stack.Item);

            Items.Item item;

            var craft = DockedItem.Stack.Item as Items.CraftItem;

            // A craft item marked for decomposition needs one slot per contained item plus one for
            // itself. For example, 3 contained items need 4 free slots. Its contents are dropped
            // one by one for pickup, and a copy without contents is handed over.
            if (craft != null && craft.DecomposeOnPickup) {
                var spaceNeeded = craft.ContainsCount() + 1;
                if (spaceNeeded > player.InventorySpace()) {
                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventorySpaceNeeded", player.PlayerEntity.Step, NotificationParams.CreateFromInt(spaceNeeded), false);
                    player.ShowNotification(notification);
                    return false;
                }

                if (craft.HasContains()) {
                    foreach (var containedItem in craft.Contains) {
                        ItemEntityBuilder.SpawnDroppedItem(player.PlayerEntity, facade, new ItemStack(containedItem, 1),
                            GetWorldPosition(), _entity.Physics.Velocity, default(Vector3D), SpawnDroppedFlags.AttemptPickup);
                    }

                    craft.Contains.Clear();
                }

                var itemAddition = craft.CopyWithoutAnyContainingItems();
                itemAddition.DecomposeOnPickup = false;
                item = itemAddition;
            }
            else if (entry != null && entry.UndockItem != null) {
                var overrideItem = entry.UndockItem;
                item = GameContext.ItemDatabase.SpawnItem(overrideItem, null);
            }
            else {
                item = DockedItem.Stack.Item.Copy();
            }

            // A quantity of -1 means the whole stack, and the result is clamped to the docked
            // count and the stack limit. For example, with 12 docked, a limit of 10 and a request
            // of -1, the quantity becomes 10.
            if (quantity == -1)
                quantity = DockedItem.Stack.Count;

            quantity = quantity.Clamp(0, Math.Min(DockedItem.Stack.Count, DockedItem.Stack.Item.Configuration.StackSizeLimit));

            var stack = new ItemStack(item, quantity);

            if (!player.CanFitSomeOfStackInInventory(stack)) {
                var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", player.PlayerEntity.Step, NotificationParams.EmptyParams, false);
                player.ShowNotification(notification);
                return false;
            }

            // The docked count drops before the item is spawned; if the drop lowers it to zero,
            // the entry is cleared below.
            var d = DockedItem;
            d.Stack = new ItemStack(DockedItem.Stack.Item, DockedItem.Stack.Count - quantity);
            DockedItem = d;
            _needsStore = true;

            // The running effect is stopped while DockCurrentEffect is still known, and only then
            // is the entry reset.
            if (IsEmpty()) {
                if (!DockedItem.DockCurrentEffect.IsNullOrEmpty()) {
                    EffectQueue.Stop(DockedItem.DockCurrentEffect);
                }
                DockedItem = default(DockedItemEntry);
            }

            item = item.Copy();
            ItemEntityBuilder.SpawnDroppedItem(player.PlayerEntity, facade, stack, GetWorldPosition(),
                _entity.Physics.Velocity, default(Vector3D), SpawnDroppedFlags.AttemptPickup);

            // For a sell slot on a shipping dock, the shipping value drops by price × quantity.
            // For example, a price of 5 and a quantity of 3 lower it by 15.
            var shipping = this._entity.Logic as ShippingDockTileStateEntityLogic;
            if (shipping != null && this.Config.IsSellSlot) {
                var price = facade.GetItemSellPrice(player, item);
                shipping.AdjustValue(-1 * price * quantity);
            }

            if (this.CanCountToTotems()) _entity.DockTileStateEntityLogic.TriggerVillageTotems(player.PlayerEntity, facade);

            return true;
        }

        /// <summary>
        /// Removes up to item.Count of the matching docked item for crafting, without dropping
        /// anything. Remainder is the part that could not be taken. For example, requesting 5 with
        /// 3 docked takes 3 and leaves a remainder of 2. If nothing matches or nothing is taken, it
        /// returns false with a remainder of 0.
        /// </summary>
        public bool CraftBasedUndock(ItemStack item, out int remainder) {
            if (_disposed)
                throw new ObjectDisposedException("DockSite");
            if (!HasDockedItem(item.Item)) {
                remainder = 0;
                return false;
            }

            var cnt = item.Count;
            var origCnt = cnt;
            cnt = cnt.Clamp(0, DockedItem.Stack.Count);
            remainder = origCnt - cnt;

            if (cnt == 0) {
                remainder = 0;
                return false;
            }
            var d = DockedItem;
            d.Stack = new ItemStack(DockedItem.Stack.Item, DockedItem.Stack.Count - cnt);
            DockedItem = d;

            _needsStore = true;

            if (IsEmpty()) {
                if (!DockedItem.DockCurrentEffect.IsNullOrEmpty())
                    EffectQueue.Stop(DockedItem.DockCurrentEffect);
                DockedItem = default(DockedItemEntry);
            }
            if (!string.IsNullOrEmpty(Config.UndockEffect)) _entity.Effects.Trigger(new EffectTrigger(Config.UndockEffect));

            return true;
        }

        /// <summary>
        /// Clears a docked player and, unless suppressed, fires the config's undock effect; it does
        /// nothing when no player is docked.
        /// </summary>
        public void UnDockPlayer(bool supressEffect) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            if (this.DockedPlayer != EntityId.NullEntityId) {
                this.DockedPlayer = EntityId.NullEntityId;
                this._needsStore = true;

                if (!supressEffect) if (!string.IsNullOrEmpty(this.Config.UndockEffect)) this._entity.Effects.Trigger(new EffectTrigger(this.Config.UndockEffect));
            }
        }

        /// <summary>
        /// Drops the busy flag once the parent is no longer looked at, and releases a docked player
        /// whose entity can no longer be found in the universe.
        /// </summary>
        public virtual void Update(Timestep timestep, EntityUniverseFacade universe) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            var logic = this._entity.DockTileStateEntityLogic;
            if (this._beingUsed && !logic.IsBeingLookedAt()) {
                this._beingUsed = false;
                this._needsStore = true;
            }

            Entity dockedE;
            if (!this.DockedPlayer.IsNull() && !universe.TryGetEntity(this.DockedPlayer, out dockedE)) {
                this.DockedPlayer = EntityId.NullEntityId;
                this._needsStore = true;
            }
        }

        /// <summary>
        /// Looks up the config entry for the item, then logs and ignores the request if there is
        /// none.
        /// </summary>
        public void AddToDock(Entity user, ItemStack stack) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            if (stack.IsNull()) {
                return;
            }

            var dockable = this.FindEntry(stack.Item);
            if (dockable == null) {
                Logger.WriteLine("No valid dockable entry found, ignoring dock attempt.");
                return;
            }

            this.AddToDock(user, stack, dockable);
        }

        /// <summary>
        /// Merges into an existing stack of the same item by adding to the count, keeping that
        /// entry's offset and rotation. Otherwise it builds a new entry from the dockable config.
        /// Each extra quarter turn adds π/2 to yaw on top of the entry and site rotation; for
        /// example, additionalRotation 2 adds π.
        /// </summary>
        public void AddToDock(Entity user, ItemStack stack, ValidDockable dockable, uint additionalRotation = 0) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            if (stack.IsNull()) {
                return;
            }

            if (this.HasDockedItem(stack.Item)) {
                var d = DockedItem;
                d.Stack = new ItemStack(d.Stack.Item, d.Stack.Count + stack.Count);
                DockedItem = d;
            }
            else {
                var entry = new DockedItemEntry {
                    DockingEntity = user == null ? EntityId.NullEntityId : user.Id,
                    Stack = stack.Clone(ItemStack.Null),
                };
                entry.DockOffset += dockable.Offset;
                var rotationOffset = new Vector3D(Math.PI * 0.5 * additionalRotation, 0, 0);
                entry.DockRotation = dockable.Rotation + Rotation.ToVector3D()+rotationOffset;
                entry.DockRotationMatrix = Matrix.CreateFromYawPitchRoll((float)entry.DockRotation.X, (float)entry.DockRotation.Y, (float)entry.DockRotation.Z).ToMatrix4F();
                entry.DockCurrentEffect = "";
                entry.NotUndockable = dockable.NotUndockable;
                if (!dockable.RequiredActionCookie.IsNullOrEmpty()) {
                    entry.RequiresActionCookie = new KeyValuePair<string,string>(dockable.RequiredActionCookie, dockable.RequiredActionCookieValue);
                } else {
                    entry.RequiresActionCookie = new KeyValuePair<string,string>("", "");
                }
                DockedItem = entry;
            }

            // The config's continuous effect is started and recorded on the entry, so undocking
            // can stop it later; this runs for both merged and new stacks.
            if (!dockable.Effect.IsNullOrEmpty()) {
                var effect = dockable.Effect;
                var d = DockedItem;
                d.DockCurrentEffect = effect;
                DockedItem = d;
                EffectQueue.Start(new EffectTrigger(effect));
            }
            _needsStore = true;
        }

        /// <summary>
        /// Requires a config entry for the item, and, if that entry names a cookie, a matching
        /// cookie value on the parent.
        /// </summary>
        protected bool CanDockConfigCheck(Items.Item item) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }

            var dockable = FindEntry(item);
            if (dockable == null) {
                return false;
            }
            if (!dockable.RequiredActionCookie.IsNullOrEmpty()) {
                if (_entity.Logic.ActionFacade.GetActionCookie(dockable.RequiredActionCookie, "") != dockable.RequiredActionCookieValue) {
                    return false;
                }
            }
            return true;
        }

        public bool HasDockedItem(Items.Item item) {
            return DockedItem.Stack.Item.Same(item);
        }

        /// <summary>
        /// Returns false for an empty site; otherwise checks the docked item's categories.
        /// </summary>
        public bool HasDockedCategory(string category) {
            if (IsEmpty())
                return false;
            return DockedItem.Stack.Item.GetCategories().Contains(category) ? true : false;
        }

        /// <summary>
        /// Sums, component by component, the entry's dock offset, the site offset and the given
        /// parent bottom center.
        /// </summary>
        public Vector3D GetItemDockedWorldPosition(Vector3D parentBottomCenter) {
            var pos = DockedItem.DockOffset;
            pos.X += Location.X;
            pos.Y += Location.Y;
            pos.Z += Location.Z;
            pos.X += parentBottomCenter.X;
            pos.Y += parentBottomCenter.Y;
            pos.Z += parentBottomCenter.Z;
            return pos;
        }

        public Vector3D GetDockedWorldPosition() {
            var pos = Location.ToVector3D() + ((DockTileStateEntityLogic)GetEntity().Logic).GetBottomCenter();
            return pos;
        }

        public static Vector3D GetDockedWorldPosition(Items.Item item, DockSite site, Vector3D dockOffset) {
            var pos = dockOffset + site.Location.ToVector3D() + ((DockTileStateEntityLogic)site.GetEntity().Logic).GetBottomCenter();
            return pos;
        }

        public bool HasEffectQueue() {
            return _effectQueue != null;
        }

        public void Bind(Timestep step) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            this._step = step;
            if (this.HasEffectQueue()) this.EffectQueue.UpdateTimestep(step);
        }

        public void InvalidateDockedItemConfig() {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            var dirty = false;
            
            if (!this.IsEmpty()) {
                this.DockedItem.Stack.Item.InvalidateConfig();
                dirty = true;
            }

            if (dirty) this._needsStore = true;
        }

        /// <summary>
        /// Adds this site's stack to a tally keyed by item code. The first entry seen for a code is
        /// kept and counts are summed; for example, 4 already recorded plus 2 here gives 6.
        /// </summary>
        public void GetAllDockedItems(Dictionary<string, Pair<DockedItemEntry, int>> items) {
            if (this._disposed) {
                throw new ObjectDisposedException("DockSite");
            }

            if (!IsEmpty()) {
                var code = DockedItem.Stack.Item.GetItemCode();
                Pair<DockedItemEntry, int> value;
                if (items.TryGetValue(code, out value)) {
                    items[code] = new Pair<DockedItemEntry, int>(value.A, value.B + DockedItem.Stack.Count);
                } else {
                    items.Add(code, new Pair<DockedItemEntry, int>(DockedItem, DockedItem.Stack.Count));
                }
            }
        }

        /// <summary>
        /// Default for a plain site; subclasses can override it.
        /// </summary>
        public virtual bool IsBuySite() {
            return false;
        }

        public virtual string UndockVerb() {
            return "";
        }

        public virtual string DockVerb() {
            return "";
        }

        /// <summary>
        /// Crafting, craft-effect and compact sites are excluded from village totem counting.
        /// </summary>
        public virtual bool CanCountToTotems() {
            return !this.Config.IsCraftEffectSite && !this.Config.IsCraftSite && !this.Config.Compact;
        }
    }
}
