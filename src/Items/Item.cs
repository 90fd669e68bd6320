/*
 * Abstract base for every item. An item carries a Kind and, once restored, a required
 * ItemConfiguration. Items persist through Store and Restore using "code", "kind" and
 * "configRevision" in a blob. The default Clone round-trips through such a blob and the item
 * database. Equals delegates to Same, which is reference identity unless overridden. Docking works
 * in two steps: TryRequestPlayerDockItemAction checks the looked-at dock and queues a
 * DockItemAction, and DockStack later re-checks the dock, moves the items and credits any sale.
 * The shared NullItem sentinel is rejected by the Configuration getter and by giving and docking.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Core;
using Dornenor.Collections;
using Dornenor.EntityActions;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;
using Dornenor.Tiles.TileComponents;
using Dornenor.Translation;

namespace Dornenor.Items
{
    public abstract class Item : IDockableActionItem
    {
        /// <summary>
        /// A shared sentinel instance; the checks below compare against it by reference.
        /// </summary>
        public static readonly Item NullItem = new NullItem();

        /// <summary>
        /// Written by Store and read back by Restore; InvalidateConfig increments it.
        /// </summary>
        public int _configRevision = 0;
        public int _prevConfigRevision = 0;

        private ItemConfiguration _configuration;

        public bool ShowTilePlacementPreview;

        protected Item(string kind)
        {
            this.Kind = kind;

            ShowTilePlacementPreview = false;
        }

        public ItemConfiguration Configuration
        {
            get
            {
                // Throws for the sentinel, and for any item whose configuration has not been set
                // yet by Restore or a subclass.
                if (this == NullItem) { throw new Exception("Cannot take the Configuration of the NullItem"); }
                if (_configuration == null) { throw new Exception("Configuration null. Kind:" + this.Kind); }
                return _configuration;
            }
            protected set
            {
                // A configuration can never be cleared, only replaced.
                if (value == null)
                {
                    throw new Exception();
                }
                _configuration = value;
            }
        }

        public string Kind { get; protected set; }

        public virtual Components GetComponents()
        {
            return this.Configuration.Components;
        }

        public virtual string GetItemCode()
        {
            return this.Configuration.Code;
        }

        public virtual string GetItemTranslation(LanguageDatabase lang) 
        {
            return this._configuration.GetTranslatedName(lang);
        }

        public virtual string GetItemDescription(LanguageDatabase lang)
        {
            return this._configuration.GetTranslatedDescription(lang);
        }

        public virtual Item Copy()
        {
            return this.Clone(null);
        }

        public virtual float UseableRange()
        {
            // Reads the field directly so that an item without a configuration falls back to the
            // constant instead of throwing.
            if (this._configuration != null)
            {
                return this._configuration.UsableRange;
            }
            return Constants.DummyEyeRayLimit;
        }

        public virtual HashSet<string> GetCategories()
        {
            return this.Configuration.Categories;
        }

        public virtual void Store(Blob blob)
        {
            // A null code is written as an empty string; MatchesSpecification treats an empty or
            // missing code as matching a null code.
            blob.SetString("code", this.Configuration.Code ?? "");
            blob.SetString("kind", Kind);
            blob.SetLong("configRevision", (long) _configRevision);
        }

        public virtual void StorePersistenceData(Blob blob)
        {
            this.Store(blob);
        }

        public virtual void Restore(ItemConfiguration configuration, Blob blob)
        {
            // Only the configuration and revision are restored here; subclasses read their own
            // fields after calling this.
            if (configuration == null) throw new ArgumentNullException("configuration");

            this.Configuration = configuration;
            _configRevision = (int) blob.GetLong("configRevision", 0);
        }

        public virtual bool MatchesSpecification(Blob blob)
        {
            // Only master blobs are accepted. A "kind" entry is checked only when present.
            // Example: {code:"x"} matches any Kind whose configuration code is "x".
            if (!blob.IsMaster())
            {
                throw new Exception();
            }
            if (blob.Contains("kind") && blob.GetString("kind") != this.Kind)
            {
                return false;
            }
            if (this.Configuration.Code != null)
            {
                if (blob.GetString("code") != this.Configuration.Code) return false;
            }
            else
            {
                if (blob.GetString("code", "") != "") return false;
            }
            return true;
        }

        public void RequestGiveItemAction(Entity entity, EntityUniverseFacade facade)
        {
            if (this == NullItem) { throw new Exception("Cannot give a NullItem");}
            if (this.CanBeGifted())
                entity.Logic.ActionFacade.NextAction(GiveItemAction.KindCode());
        }

        public bool TryRequestPlayerDockItemAction(Entity entity, EntityUniverseFacade facade)
        {
            if (this == NullItem) { throw new Exception("Cannot dock a NullItem"); }
            var player = entity.PlayerEntityLogic;
            Vector3I v;
            Vector3I a;
            if (player.ItemFacade.LookingAtTile(out v, out a))
            {
                // Fails early when the player may not interact with the looked-at tile.
                if (!facade.CanInteractWithTile(entity, v.ToVector3F(), ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                    return false;

                var tile = facade.FetchTileStateEntityLogic(v, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
                var shippingDock = tile as ShippingDockTileStateEntityLogic;
                if (shippingDock != null)
                {
                    // A shipping dock accepts items only from its owner, and only items with a
                    // PricingComponent marked Sellable; other items trigger the "not sellable"
                    // notification.
                    if (!shippingDock.Owner.Equals(player.Uid()))
                        return false;

                    var component = GetComponents().GetOrDefault<ItemComponents.PricingComponent>();
                    if (component == null || !component.Sellable)
                    {
                        var notsellableNotification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.notSellable", entity.Step, NotificationParams.EmptyParams);
                        player.ShowNotification(notsellableNotification);
                        return false;
                    }

                    DockSite nearestSiteToPlayer;
                    if (!player.TryGetNearestSite(facade, out nearestSiteToPlayer)) nearestSiteToPlayer = null;
                    // When the nearest site is an empty sell slot, a free site must be found, or
                    // the player is told to open delivery first.
                    if (nearestSiteToPlayer != null && nearestSiteToPlayer.Config.IsSellSlot && nearestSiteToPlayer.DockedItem.Stack.IsNull())
                    {
                        DockSite freeToSite;
                        if (!player.TryGetNearestFreeSite(facade, out freeToSite))
                        {
                            var notification = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.dock.openDeliveryBeforeSell", entity.Step, NotificationParams.EmptyParams);
                            player.ShowNotification(notification);
                            return false;
                        }
                    }
                }

                DockSite site;
                // The action is queued only for a dock tile with a free site; the items move
                // later, when the action runs DockStack.
                if (tile != null && player.TryGetNearestFreeSite(facade, out site))
                {
                    entity.Logic.ActionFacade.NextAction(DockItemAction.KindCode());
                    return true;
                }
            }
            return false;
        }

        public void Dock(Entity entity, EntityUniverseFacade facade, bool modifier, ItemStack stack, uint rotation)
        {
            DockStack(entity, facade, modifier, stack, rotation);
        }

        /// <summary>
        /// Re-checks the tile, its interactability, the dock and the free site, because the world
        /// may have changed since the request; each failure returns without side effects.
        /// </summary>
        public static void DockStack(Entity entity, EntityUniverseFacade facade, bool modifier, ItemStack stack,
            uint rotation)
        {
            if (stack.Item == NullItem) { throw new Exception("Cannot dock a NullItem");}

            var player = entity.PlayerEntityLogic;
            if (player == null)
                throw new Exception("Non players can't dock items (yet)");
            Vector3I v, a;

            if (!entity.Logic.ItemFacade.LookingAtTile(out v, out a)) return;
            if (!facade.CanInteractWithTile(
                    entity, v.ToVector3F(), ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                return;
            var tile = facade.FetchTileStateEntityLogic(v, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId) as DockTileStateEntityLogic;
            if (tile == null) return;

            DockSite site;
            if (!player.TryGetNearestFreeSite(facade, out site)) return;

            var inventory = player.Inventory();
            // Example: a stack of 10 where the site can take 4 and the inventory holds 6 docks 4;
            // with the modifier held, it docks 1, provided at least 1 fits.
            var countToDock = modifier ? 1 : stack.Count;
            var canDock = site.CanDock(stack);
            var dockCount = Plukit.Base.Extensions.Clamp(countToDock, 0, Math.Min(canDock, inventory.CountItems(stack.Item)));
            if (dockCount <= 0) return;

            // The docked stack holds a copy, so it does not share the inventory's item instance.
            stack = new ItemStack(stack.Item.Copy(), dockCount);
            // If the site rejects the stack, it goes to the ground; in both cases the docked count
            // is then consumed from the inventory.
            if (!site.TryDock(entity, facade, stack, rotation))
            {
                player.DropItemOnGround(stack, facade);
            }
            inventory.ConsumeItem(stack, "");
            inventory.FlagItemRemovedTimestep(facade.Step);

            // Only sell slots on a shipping dock pay out: the player's sell price times the docked
            // count is added to the dock's value.
            var sellableDockTile = tile as ShippingDockTileStateEntityLogic;
            if (sellableDockTile == null) return;
            if (!site.Config.IsSellSlot) return;

            var price = facade.GetItemSellPrice(player, stack.Item);
            sellableDockTile.AdjustValue(price * dockCount);
        }

        public virtual bool CanBeGifted()
        {
            return this.Configuration.CanBeGifted;
        }

        public virtual bool HasAltAction()
        {
            return false;
        }

        /// <summary>
        /// Reference identity by default; subclasses override it with value comparison.
        /// </summary>
        public virtual bool Same(Item item)
        {
            return object.ReferenceEquals(this, item);
        }

        public virtual Item Clone(Item spare)
        {
            // A spare of the same Kind is overwritten in place through AssignFrom to avoid
            // allocating.
            if (spare != null && spare.Kind == this.Kind)
            {
                spare.AssignFrom(this);
                return spare;
            }

            // Otherwise the item is serialised into a temporary master blob and spawned again from
            // it; the blob is released before the null check.
            var blob = BlobAllocator.Blob(true);
            this.Store(blob);
            var item = GameContext.ItemDatabase.SpawnItem(blob, null);
            Blob.Deallocate(ref blob);
            if (item == null) throw new Exception("Item clone should not return null");
            return item;
        }

        /// <summary>
        /// Any non-Item, or null, is unequal; otherwise equality is whatever Same decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = obj as Item;
            if (item == null) return false;

            return this.Same(item);
        }

        public override int GetHashCode()
        {
            // Items cannot be used as hash keys unless a subclass overrides this, as CraftItem
            // does.
            throw new NotSupportedException();
        }

        public virtual ItemRenderer FetchRenderer()
        {
            return null;
        }

        public virtual bool TilePlacementProblem()
        {
            return false;
        }

        public float InteractionMultiplier(TileConfiguration tile)
        {
            return 1f;
        }

        public abstract void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade);

        public abstract void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt);

        protected abstract void AssignFrom(Item item);

        public virtual bool OnInteract(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            return true;
        }

        public virtual string InteractVerb()
        {
            // A configured verb takes precedence over the generic "Use" hint.
            if (Configuration != null && !string.IsNullOrEmpty(Configuration.InteractVerb))
                return Configuration.InteractVerb;
            return Constants.ControlHintVerbUse;
        }

        public virtual bool TryResolveAltInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, [CanBeNull] TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            return false;
        }

        public virtual bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location,
            [CanBeNull] TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            // If the tile itself has no matching tool component, only plants get a second chance:
            // the tool is checked against the growth stage of the plant at the location.
            if (!HasAssociatedToolComponent(lookedAtTile.Components))
            {
                //If the tile in question is a plant, then we also need to test the components of the growth stage
                //(which defers to the final tile) in case it has the component
                if (!lookedAtTile.Components.Contains<PlantComponent>())
                    return false;
                var plant = GameContext.PlantDatabase.GetByTile(lookedAtTile);
                Dornenor.Tiles.Tile playeredAtActual;
                if (!facade.ReadTile(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out playeredAtActual))
                    return false;
                // Filler parts of a compound tile are resolved to the core tile before the growth
                // stage is read.
                if (playeredAtActual.Configuration.CompoundFiller)
                {
                    Vector3I targetLocation;
                    if (!facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                        EntityId.NullEntityId, out targetLocation, out playeredAtActual))
                        return false;
                }
                if (!HasAssociatedToolComponent(plant.GetGrowthStage(playeredAtActual).Components))
                    return false;
            }
            
            verb = InteractVerb();
            return true;
        }

        public virtual bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Entity lookedAtEntity,
            out string verb)
        {
            verb = null;
            return false;
        }

        public virtual bool AlwaysUseMainInteractVerb()
        {
            return false;
        }

        public void InvalidateConfig()
        {
            // Bumps the revision that Store writes out.
            _configRevision+=1;
        }

        public abstract bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews);

        public virtual bool AvailableInSeason(Season s)
        {
            return true;
        }

        public abstract bool HasAssociatedToolComponent(Components components);

        /// <summary>
        /// Example: with buyableOnly set, an item needs a PricingComponent that appears in the
        /// catalogue and is buyable; with luckyBox also set, it must be obtainable from lucky boxes
        /// as well.
        /// </summary>
        public bool IncludeInFilter(bool buyableOnly, bool luckyBox)
        {
            if (!buyableOnly)
                return true;
            if (!GetComponents().Contains<ItemComponents.PricingComponent>())
                return false;
            var pricingComponent = GetComponents().Get<ItemComponents.PricingComponent>();
            if (!pricingComponent.AppearsInCatalogue || !pricingComponent.Buyable)
                return false;
            if (luckyBox && !pricingComponent.CanBeEarntFromLuckyBox)
                return false;
            return true;
        }
    }
}
