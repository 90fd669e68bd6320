/*
 * Defines the empty-hands item, which turns main and alt input into interactions with whatever the
 * player looks at. Control first looks for tile-state logic at the cursor and then at the tile
 * anchor; when found, main input may try a throw, nearby dock sites are checked, and otherwise the
 * tile is dispensed from or interacted with. Without tile-state logic it interacts with a
 * looked-at entity and, on main input, tries to throw the active item. A throw drops one copy of
 * the active item, notifies nearby farm animals, consumes it from the inventory and starts a
 * cooldown kept in _throwTimeout. The item stores only its kind and an empty code.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Collections;
using Dornenor.Effects;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.TileStates;
using Dornenor.TileStates.Docks;
using Dornenor.Tiles;
using Dornenor.Gatherables;

namespace Dornenor.Items
{
    public sealed class HandsItem : Item
    {
        /// <summary>
        /// Last step at which a further throw is still refused; starts at Timestep.Null and is held
        /// per item instance.
        /// </summary>
        private Timestep _throwTimeout = Timestep.Null;

        internal HandsItem(string kind, Blob blob) : base(kind)
        {
            Restore(blob);
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            // Holding and clicking main are treated alike, while alt keeps them apart below:
            // dispensing needs alt held and the fail notification needs an alt click.
            var mainDown = main.Down || main.DownClick;

            // Nothing happens unless some button is active.
            if (!alt.Down && !alt.DownClick && !mainDown)
            {
                return;
            }

            if (entity.Logic.ItemFacade.LookingAtTile(out var cursor, out var adjacent))
            {
                var tileStateLogic = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                if (tileStateLogic == null)
                {
                    // With no tile-state logic at the cursor, the lookup is retried at the
                    // position LookingAtTileAnchor returns, which also replaces cursor for the
                    // notification.
                    if (entity.Logic.ItemFacade.LookingAtTileAnchor(facade, out cursor))
                    {
                        tileStateLogic = facade.FetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId);
                        // An alt click that finds no logic at either position may show the
                        // wrong-tool notification, unless ShovelTool.IgnoreAltFailNotification
                        // says to stay silent, in which case Control returns at once.
                        if (tileStateLogic == null && alt.DownClick)
                        {
                            if (ShovelTool.IgnoreAltFailNotification(entity, facade))
                            {
                                return; // prevent notification
                            }
                            if (entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.ShowWrongToolNotifs)
                                TryShowFailNotification(entity, facade, cursor);
                        }
                    }
                }
                if (tileStateLogic != null)
                {
                    if (mainDown)
                    {
                        // Over a dock, main input stops here without throwing when a free site is
                        // near and either the active item can dock there (CanDock above zero) or
                        // the player may not interact with that site's tile.
                        var dockLogic = tileStateLogic as DockTileStateEntityLogic;
                        if (dockLogic != null && entity.PlayerEntityLogic != null)
                        {
                            DockSite dockSite;
                            if (!entity.PlayerEntityLogic.TryGetNearestFreeSite(facade, out dockSite))
                            {
                                dockSite = null;
                            }
                            if ((dockSite != null && dockSite.CanDock(entity.Inventory.ActiveItem()) > 0) || (dockSite != null && !facade.CanInteractWithTile(entity, dockSite.Location, ChunkFetchKind.PlayerAction, EntityId.NullEntityId)))
                            {
                                return;
                            }
                        }
                        // TryThrow returns true both for a throw and for a throw still on
                        // cooldown; either ends handling.
                        if (TryThrow(entity, facade))
                        {
                            return;
                        }
                    }
                    DockSite nearbySite;
                    // A free dock site is looked up first and, failing that, a site already
                    // holding a docked item; finding either skips the dispense and interact step
                    // entirely.
                    if (!entity.PlayerEntityLogic.TryGetNearestFreeSite(facade, out nearbySite))
                    {
                        nearbySite = null;
                    }
                    if (nearbySite == null && !entity.PlayerEntityLogic.TryGetDockedItemSite(facade, out nearbySite))
                    {
                        nearbySite = null;
                    }
                    if (nearbySite == null)
                    {
                        bool didDispenser = false;
                        // The dispense result is only used to hold back the fail notification on
                        // the same alt click.
                        if (alt.Down)
                            didDispenser=TryDispense(tileStateLogic, entity, facade);
                        if (tileStateLogic.Interactable())
                        {
                            tileStateLogic.Interact(entity, facade, main, alt);
                        }
                        else if (alt.DownClick && !didDispenser)
                        {
                            if (!ShovelTool.IgnoreAltFailNotification(entity, facade))
                                if (entity.PlayerEntityLogic != null && entity.PlayerEntityLogic.ShowWrongToolNotifs)
                                    TryShowFailNotification(entity, facade, cursor);
                        }
                    }
                    // Once tile-state logic was found, control never goes on to entity interaction
                    // or the throw at the end.
                    return;
                }
            }
            // Reached when no tile is looked at or no tile-state logic was found; the target
            // entity's Interact runs only if CanInteractWithEntity allows it.
            if (entity.Logic.ItemFacade.LookingAtEntity(out var entityId))
            {
                Entity targetEntity;
                if (facade.TryGetEntity(entityId, out targetEntity))
                {
                    if (facade.CanInteractWithEntity(entity, targetEntity))
                    {
                        targetEntity.Logic.Interact(entity, facade, main, alt);
                    }
                }
            }
            // Main input still tries a throw, even after an entity interaction above.
            if (mainDown)
            {
                TryThrow(entity, facade);
            }
        }

        private static void TryShowFailNotification(Entity entity, EntityUniverseFacade facade, Vector3I location)
        {
            var logic = entity.PlayerEntityLogic;
            if (logic == null)
            {
                return;
            }
            // Passes an empty string as the last argument.
            entity.PlayerEntityLogic.ShowFailNotification(facade, location, "");
        }

        private bool TryDispense(TileStateEntityLogic tse, Entity entity, EntityUniverseFacade facade)
        {
            // Dispensing needs the active item to carry a DispenserHelperComponent whose
            // DispenserType equals the tile's DispenserComponent type; it then queues the
            // dispenser's InteractAction as the player's next action rather than acting directly.
            Item item = entity.Inventory.ActiveItem().Item;
            if (item.GetComponents().Contains<DispenserHelperComponent>())
            {
                DispenserComponent dispenser;
                if (tse.HasDispenserComponent(facade, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out dispenser))
                {
                    DispenserHelperComponent dispenserHelper = item.GetComponents().GetOrDefault<DispenserHelperComponent>();
                    if (dispenserHelper.DispenserType == dispenser.DispenserType)
                    {
                        string nextAction = dispenser.InteractAction;
                        entity.PlayerEntityLogic.ActionFacade.NextAction(nextAction);
                        return true;
                    }
                }
            }
            return false;
        }

        private bool TryThrow(Entity entity, EntityUniverseFacade facade)
        {
            var playerLogic = entity.PlayerEntityLogic;
            if (playerLogic == null)
            {
                return false;
            }
            if (entity.Inventory.ActiveItem().IsNull())
            {
                return false;
            }
            // No throw while looking at an NPC, so the caller can fall back to other handling.
            if (playerLogic.LookingAtNpc(facade))
            {
                return false;
            }
            var throwableComponent = entity.Inventory.ActiveItem().Item.Configuration.Components.GetOrDefault<ThrowableComponent>();
            if (throwableComponent == null)
            {
                return false;
            }
            var step = facade.Step;
            // Within the cooldown the throw is refused but reported as handled. For example, a
            // throw at step 100 sets the timeout to 100 plus ItemThrowDelay, and every step up to
            // and including that value returns true here without throwing.
            if (step <= _throwTimeout)
            {
                return true;
            }
            // Only one unit leaves: a copy of the active item in a stack of one is dropped, and
            // that same stack is then consumed from the inventory.
            var stack = new ItemStack(entity.Inventory.ActiveItem().Item.Copy(), 1);
            playerLogic.DropItemOnGround(stack, facade);
            // Every entity within ThrowSearchDistance of the thrower is visited, and those with
            // farm animal logic are told about the thrown item.
            facade.ForAllEntitiesInRange(entity.Physics.Position, Core.Constants.ThrowSearchDistance, delegate (Entity p)
            {
                var farmAnimalEntityLogic = p.FarmAnimalEntityLogic;
                if (farmAnimalEntityLogic != null)
                {
                    farmAnimalEntityLogic.NotifyBallThrown(entity, stack.Item);
                }
            });
            playerLogic.Inventory().ConsumeItem(stack, "");
            playerLogic.Inventory().FlagItemRemovedTimestep(step);
            _throwTimeout = step + Core.Constants.ItemThrowDelay;
            return true;
        }

        public override bool Same(Item item)
        {
            // Any hands item counts as the same as any other.
            return item is HandsItem;
        }

        protected override void AssignFrom(Item item)
        {
        }

        public override void Store(Blob blob)
        {
            // Only the kind and an empty code are written; base.Store is not called.
            blob.SetString("kind", Kind);
            blob.SetString("code", "");
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade facade)
        {
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            return false;
        }

        public void Restore(Blob blob)
        {
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            return false;
        }
    }

    internal sealed class HandsItemBuilder : IItemBuilder, IDisposable
    {
        public void Load()
        {
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            // Restore(blob) does nothing, so reuse simply hands back the spare.
            if (spare is HandsItem)
            {
                ((HandsItem)spare).Restore(blob);
                return spare;
            }
            return new HandsItem(Kind(), blob);
        }

        public string Kind()
        {
            return "dornenor.item.Hands";
        }

        public void Dispose()
        {
        }
    }
}
