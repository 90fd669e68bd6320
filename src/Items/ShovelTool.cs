/*
 * Defines the shovel, a chargeable tool whose behaviour splits on creative mode, which either the
 * player logic or the universe can switch on. In normal play a main click only queues the shovel
 * entity action; Hit takes a charge, asks GenerateEffectRegion for the tiles to dig and enqueues
 * them on one spawned destruction entity, spaced ShovelDelayDuration apart. In creative mode the
 * charge lives in the "creativeCharge" action cookie, cycled by alt clicks, and a main click calls
 * HitCreative directly, which queues the whole region at the current step without loot and past
 * unbreakable tiles, though totem protection and totem breakability still apply.
 * PlacementTilePreview reads the same cookies to show the region before digging.
 */
using System;
using Plukit.Base;
using Dornenor.AutoTiling;
using Dornenor.Behaviour;
using Dornenor.Collections;
using Dornenor.Destruction;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.TileStates;
using Dornenor.Tiles;

namespace Dornenor.Items
{
    public sealed class ShovelTool : ChargeableTool
    {
        /// <summary>
        /// Gives every shovel built by this builder access to the one shared renderer.
        /// </summary>
        private readonly ShovelToolBuilder _builder;

        internal ShovelTool(ShovelToolBuilder builder) : base(builder.Kind())
        {
            _builder = builder;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            var playerLogic = entity.PlayerEntityLogic;
            if (CreativeMode(playerLogic, facade))
            {
                // -1 marks the cookie as unset; the first creative update sets the charge to 0.
                if (entity.Logic.ActionFacade.GetActionCookie("creativeCharge", -1L) == -1L)
                {
                    entity.Logic.ActionFacade.SetActionCookie("creativeCharge", 0L);
                }

                var reverse = false;

                EntityId lookedAtEntity;
                // An alt click not aimed at an entity starts out cycling the charge; the checks
                // below can cancel that for the tile under the cursor.
                if (alt.DownClick && playerLogic != null && !playerLogic.LookingAtEntity(out lookedAtEntity))
                {
                    reverse = true;

                    Vector3I tileLocation;
                    Vector3I adj;
                    if (playerLogic.LookingAtTile(out tileLocation, out adj))
                    {
                        Vector3I cursor;
                        Tile tile;
                        if (facade.FindReadCompoundTileCore(tileLocation, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out cursor, out tile))
                        {
                            // Only tiles that are neither catchable nor plants are checked
                            // further; for catchable tiles, plants, or a position with no readable
                            // tile, reverse stays true and the charge cycles.
                            if (!GameContext.GatheringDatabase.IsTileCatchable(tile) && !GameContext.PlantDatabase.IsPlant(tile))
                            {
                                TileStateEntityLogic tileStateEntityLogic;
                                if (facade.TryFetchTileStateEntityLogic(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateEntityLogic))
                                {
                                    // A tile with logic that is interactable in creative mode
                                    // cancels the cycle so the alt click can reach that logic.
                                    reverse = !tileStateEntityLogic.Interactable() || !tileStateEntityLogic.CreativeModeInteractable();
                                }

                                // A tile with an interact trigger, or a growable tile, also
                                // cancels the cycle.
                                reverse = reverse && string.IsNullOrEmpty(tile.Configuration.InteractActionTrigger) && !GameContext.PlantDatabase.IsGrowable(tile);
                            }
                        }
                    }
                }

                if (reverse)
                {
                    var cookie = entity.Logic.ActionFacade.GetActionCookie("creativeCharge", 0L);
                    // Adds one and wraps the result into the 0 to 3 range with Wrap, so repeated
                    // alt clicks step through the creative region sizes.
                    cookie = (cookie + 1L).Wrap(0L, 3L);
                    entity.Logic.ActionFacade.SetActionCookie("creativeCharge", cookie);
                }
            }
            else if (!main.Down)
            {
                // Outside creative mode, releasing main resets the normal charge to -1, which
                // PlacementTilePreview reads as no preview.
                entity.Logic.ActionFacade.SetActionCookie("charge", -1L);
            }

            if (main.DownClick)
            {
                if (!CreativeMode(playerLogic, facade))
                {
                    // Normal mode does no digging here; it only queues the shovel entity action.
                    entity.Logic.ActionFacade.NextAction(EntityActions.ShovelEntityAction.KindCode());
                }
                else
                {
                    // The cookie is stored as a long and narrowed to int for the charge.
                    var charge = (int)entity.Logic.ActionFacade.GetActionCookie("creativeCharge", 0L);
                    this.HitCreative(entity, facade, charge);
                }
            }
        }

        private void HitCreative(Entity entity, EntityUniverseFacade facade, int charge)
        {

            Vector3I cursor;
            Vector3I adjacent;
            // A stored hit location and adjacent pair from the action cookies takes precedence; if
            // either is missing, the currently looked-at tile is used, and with neither the method
            // does nothing.
            if (!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out cursor) ||
                !entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out adjacent))
            {
                if (!entity.Logic.ItemFacade.LookingAtTile(out cursor, out adjacent))
                {
                    return;
                }
            }

            // A fresh map here, whereas Hit borrows one from the allocator and releases it.
            var dict = new Vector3IMap<Tile>();
            this.GenerateEffectRegion(entity, cursor, adjacent, cursor.ToTileCenterVector3D(), entity.Physics.Position, facade, charge, dict);
            DestructionEntityLogic deferredDestruction = null;
            foreach (var current in dict)
            {
                var location = current.Key;
                // OverrideUnbreakable lets creative removal pass unbreakable tiles, while totem
                // protection is still checked and reported to the player.
                if (facade.CanRemoveTile(entity, location, TileAccessFlags.OverrideUnbreakable | TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    // Tiles with a totem component get an extra breakability check; if it fails,
                    // the player sees the notification whose code it returned and that tile is
                    // skipped.
                    if (facade.ResolveTileComponent<TotemComponent>(current.Value) != null)
                    {
                        TileStateEntityLogic tileStateLogic;
                        if (facade.TryFetchTileStateEntityLogic(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileStateLogic))
                        {
                            var totemTileStateEntityLogic = tileStateLogic as TileStates.Totems.TotemTileStateEntityLogic;
                            if (totemTileStateEntityLogic != null)
                            {
                                string text;
                                if (!totemTileStateEntityLogic.IsBreakable(out text))
                                {
                                    var notification = GameContext.NotificationDatabase.CreateNotificationFromCode(text, entity.Step, NotificationParams.EmptyParams, false);
                                    entity.PlayerEntityLogic.ShowNotification(notification);
                                    continue;
                                }
                            }
                        }
                    }

                    // A location taken by the net catch is not destroyed.
                    if (Gathering.Net.NetTool.TryCatch(entity, facade, location))
                    {
                        continue;
                    }

                    // One destruction entity is spawned at the first removable location and reused
                    // for the rest; in creative mode it drops no loot and ignores unbreakable.
                    if (deferredDestruction == null)
                    {
                        deferredDestruction = Destruction.DestructionEntityBuilder.Spawn(entity, location, facade, Configuration.HitSound);
                        deferredDestruction.SetIgnoreLoot();
                        deferredDestruction.SetIgnoreUnbreakable();
                    }
                    // Every tile is queued at the same entity.Step, unlike the staggered schedule
                    // in Hit.
                    deferredDestruction.EnqueueDeferredDestructionQueue(entity.Step, location, current.Value);
                }
            }
        }

        public override void Hit(Entity entity, EntityUniverseFacade facade, int charge)
        {
            Vector3I cursor;
            Vector3I adjacent;
            if (!entity.Logic.ActionFacade.GetActionCookieVec3I("hitLocation", out cursor) || !entity.Logic.ActionFacade.GetActionCookieVec3I("hitAdjacent", out adjacent))
            {
                if (!entity.Logic.ItemFacade.LookingAtTile(out cursor, out adjacent))
                {
                    return;
                }
            }

            var dict = Allocator.TileVector3IMap.Allocate();
            this.GenerateEffectRegion(entity, cursor, adjacent, cursor.ToTileCenterVector3D(), entity.Physics.Position, facade, charge, dict);
            var deferredStep = 0L;
            DestructionEntityLogic deferredDestruction = null;
            foreach (var current in dict)
            {
                var location = current.Key;
                // Without OverrideUnbreakable, unlike the creative path, so the usual removal
                // rules apply.
                if (!facade.CanRemoveTile(entity, location, TileAccessFlags.CheckTotemProtection | TileAccessFlags.NotifyPlayerOnTotemProtection, ChunkFetchKind.PlayerAction, EntityId.NullEntityId))
                {
                    continue;
                }

                if (Gathering.Net.NetTool.TryCatch(entity, facade, location))
                {
                    continue;
                }

                if (deferredDestruction == null)
                {
                    deferredDestruction = Destruction.DestructionEntityBuilder.Spawn(entity, location, facade, Configuration.HitSound);
                    // The destruction entity's shovel mode takes this tool's Strength.
                    deferredDestruction.SetShovelMode(this.Strength());
                }

                // Tiles are staggered in the map's iteration order: with three tiles they are
                // queued at entity.Step, entity.Step + ShovelDelayDuration and entity.Step + 2 ×
                // ShovelDelayDuration.
                deferredDestruction.EnqueueDeferredDestructionQueue(entity.Step + deferredStep, location, current.Value);
                deferredStep += Core.Constants.ShovelDelayDuration;
            }

            dict.Clear();
            Allocator.TileVector3IMap.Release(ref dict);
        }

        public override bool Same(Item item)
        {
            return item is ShovelTool && base.Same(item);
        }

        public override bool PlacementTilePreview(Client.AvatarController avatar, Entity entity, Universe universe, Vector3IMap<Tile> previews)
        {
            // The preview reads the same cookie that Control maintains for the current mode.
            var cookieKey = "charge";
            if (CreativeMode(entity.PlayerEntityLogic, universe))
            {
                cookieKey = "creativeCharge";
            }

            var charge = (int)entity.Logic.ActionFacade.GetActionCookie(cookieKey, -1L);
            // A charge of -1 means no charge is active, so nothing is previewed; the creative
            // charge is set to 0 or higher in Control, so it always previews.
            return charge >= 0 && this.PlacementTilePreview(avatar, entity, universe, charge, previews);
        }

        public override void GenerateEffectRegion(
            Entity entity, Vector3I cursor, Vector3I adjacent, Vector3D hitPoint, Vector3D position,
            EntityUniverseFacade universe, int charge, Vector3IMap<Tile> result)
        {
            var playerLogic = entity.PlayerEntityLogic;
            var tmp = Allocator.Vector3ILystAllocator.Allocate();
            // Creative mode asks for a 3D radius region sized directly by charge; normal mode uses
            // the line-mode shovel region with the charge clamped to 0 to 3.
            if (CreativeMode(playerLogic, universe))
            {
                TileProcessLogic.TileEffectRegionRelativeRadius3D(
                    hitPoint, position,
                    cursor,
                    adjacent - cursor,
                    charge,
                    tmp);
            }
            else
            {
                TileProcessLogic.TileEffectRegionLineModeShovel(
                    hitPoint, position,
                    cursor,
                    adjacent - cursor,
                    charge.Clamp(0, 3),
                    tmp);
            }

            for (var i = 0; i < tmp.Count; i++)
            {
                Tile t;
                Vector3I cursorSpin;
                // Each candidate resolves to its compound tile core, which becomes the key in
                // result, so candidates sharing a core collapse into one entry; unreadable
                // positions are skipped.
                if (!universe.FindReadCompoundTileCore(tmp[i], TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out cursorSpin, out t))
                {
                    continue;
                }

                // Open tiles are never part of the region.
                if (t.Configuration.Open)
                {
                    continue;
                }

                if (!CreativeMode(playerLogic, universe))
                {
                    var shovelable = universe.ResolveTileComponent<ShovelableComponent>(t);
                    // In normal mode a tile needs a ShovelableComponent whose StrengthRequired
                    // does not exceed this tool's Strength.
                    if (shovelable == null || shovelable.StrengthRequired() > this.Strength())
                    {
                        continue;
                    }

                    Tile tileAbove;
                    // Apart from the first candidate (i == 0), a tile whose upper neighbour can be
                    // read is only added when that neighbour is not a plant or is a compound
                    // component; the first candidate, and tiles whose upper neighbour cannot be
                    // read, are always added.
                    if (i != 0 && universe.ReadTile(cursorSpin + Vector3I.Up, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileAbove))
                    {
                        if (!GameContext.PlantDatabase.IsPlant(tileAbove) || tileAbove.Configuration.CompoundComponent)
                        {
                            result[cursorSpin] = t;
                        }
                    }
                    else
                    {
                        result[cursorSpin] = t;
                    }
                }
                else
                {
                    // In creative mode every readable, non-open tile is added without strength or
                    // plant checks.
                    result[cursorSpin] = t;
                }
            }

            // The temporary list is cleared before going back to the allocator.
            tmp.Clear();
            Allocator.Vector3ILystAllocator.Release(ref tmp);
        }

        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer;
        }

        public override bool HasAssociatedToolComponent(Components components)
        {
            // A tile configuration counts as this tool's target when its components include a
            // ShovelableComponent.
            return components.Contains<ShovelableComponent>();
        }

        public override bool TryResolveAltInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            if (base.TryResolveAltInteractVerb(entity, facade, location, lookedAtTile, out verb))
            {
                return true;
            }
            if (!CreativeMode(entity.PlayerEntityLogic, facade))
            {
                return false;
            }
            // In creative mode the alt hint falls back to Resize, matching the charge cycling that
            // alt clicks do in Control.
            verb = "controlHint.verb.Resize";
            return true;
        }

        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location, TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            // Outside creative mode an unbreakable tile gets no main-action hint at all.
            if (!CreativeMode(entity.PlayerEntityLogic, facade) && lookedAtTile.CanonicalConfiguration.Unbreakable)
            {
                return false;
            }
            if (base.TryResolveMainInteractVerb(entity, facade, location, lookedAtTile, out verb))
            {
                return true;
            }
            if (!CreativeMode(entity.PlayerEntityLogic, facade))
            {
                return false;
            }
            // Creative mode shows Break when the base class offers no verb.
            verb = "controlHint.verb.Break";
            return true;
        }

        public static bool IgnoreAltFailNotification(Entity entity, EntityUniverseFacade facade)
        {
            // True only in creative mode while the shovel is the active item; HandsItem uses it to
            // skip its wrong-tool notification on alt clicks.
            return CreativeMode(entity.PlayerEntityLogic, facade) && entity.Inventory != null && entity.Inventory.ActiveItem().Item.Kind == ShovelToolBuilder.KindCode;
        }

        private static bool CreativeMode(Player.PlayerEntityLogic logic, EntityUniverseFacade facade)
        {
            // && binds tighter than ||, so this reads as (logic present and creative enabled) or
            // universe creative; a null logic still yields true when the universe has creative
            // mode on.
            return logic != null && logic.CreativeModeEnabled() || facade.IsCreativeModeEnabled();
        }
    }

    internal sealed class ShovelToolBuilder : IItemBuilder, IDisposable
    {
        public void Dispose()
        {
        }

        public void Load()
        {
            this.Renderer = new ItemRenderer();
        }

        public Item Build(Blob blob, ItemConfiguration config, Item spare)
        {
            if (spare is ShovelTool)
            {
                ((ShovelTool)spare).Restore(config, blob);
                return spare;
            }
            // A new shovel is restored after construction because its constructor takes only the
            // builder, not the blob or configuration.
            var itemBuilder = new ShovelTool(this);
            itemBuilder.Restore(config, blob);
            return itemBuilder;
        }

        public string Kind()
        {
            return KindCode;
        }

        public static string KindCode
        {
            get { return "dornenor.item.Shovel"; }
        }

        public ItemRenderer Renderer { get; private set; }
    }
}
