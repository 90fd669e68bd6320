/*
 * The net item catches creatures, or removes catchable tiles, at the spot the holder looks at.
 * Control queues a NetEntityAction while the main button is held. Hit resolves the target to its
 * compound core and stores it in _lookingAt, and Swing and Catch then work from that stored spot.
 * HasAssociatedToolComponent decides whether a tile's CatchableComponent accepts this net, and the
 * same test gates Hit, Catch, the placement preview and the interact verb.
 */
using System;
using Plukit.Base;
using Dornenor.Client;
using Dornenor.Destruction;
using Dornenor.EntityActions;
using Dornenor.Gatherables;
using Dornenor.Items.ItemComponents;
using Dornenor.Logic;
using Dornenor.Notifications;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.Items.Gathering.Net
{
    internal sealed class NetTool : Item
    {
        private readonly NetToolBuilder _builder;
        /// <summary>
        /// Set by Hit and reused by Swing and Catch, so those only aim
        /// correctly after Hit has run for the current swing.
        /// </summary>
        private Vector3I _lookingAt;

        public NetTool(NetToolBuilder builder) : base(builder.Kind())
        {
            _builder = builder;
        }

        public override void Update(Entity entity, Timestep step, EntityUniverseFacade entityUniverseFacade)
        {}

        /// <summary>
        /// Only Configuration is copied, so the target in _lookingAt is not carried across. The
        /// cast throws if the item is not a NetTool.
        /// </summary>
        protected override void AssignFrom(Item item)
        {
            var r = (NetTool) item;
            Configuration = r.Configuration;
        }

        public override void Control(Entity entity, EntityUniverseFacade facade, ControlState main, ControlState alt)
        {
            if (main.Down) entity.Logic.ActionFacade.NextAction(NetEntityAction.KindCode());
        }

        /// <summary>
        /// Returns true only when the target can be caught. A blocked catchable tile with nothing
        /// in it fails with no message. A catchable tile whose CatchableComponent does not accept
        /// this net shows the wrong-tool notification. Looking at no tile at all shows the need-bug
        /// notification.
        /// </summary>
        public bool Hit(Entity entity, EntityUniverseFacade facade)
        {
            // Stays false unless a catchable tile with an occupant rejects this net, which picks
            // the wrong-tool message over the need-bug one.
            var active = false;
            if (entity.Logic.ItemFacade.LookingAtTile(out _lookingAt, out var unused))
            {
                // The out parameter overwrites _lookingAt with the compound core, so later calls
                // address the core rather than the block face that was hit.
                if (!facade.FindReadCompoundTileCore(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId, out _lookingAt, out var tile)) return false;
                if (GameContext.GatheringDatabase.IsTileCatchable(tile))
                {
                    if (!GatheringDatabase.LocationHasCatchable(facade, _lookingAt, ChunkFetchKind.PlayerAction,
                        EntityId.NullEntityId))
                        return false;
                    active = !HasAssociatedToolComponent(tile.Configuration.Components);
                    if (!active) return true;
                }
                else
                {
                    // For tiles the database does not count as catchable, the result is only
                    // whether their CatchableComponent accepts this net, and no notification is
                    // shown.
                    return HasAssociatedToolComponent(tile.Configuration.Components);
                }
            }

            var playerEntityLogic = entity.PlayerEntityLogic;
            // Entities without player logic cannot receive a notification, so they just get false.
            if (playerEntityLogic == null) return false;
            Notification notification;
            if (active)
                notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                    "dornenor.notifications.wrongBugTool", entity.Step,
                    NotificationParams.CreateFromTranslation(Configuration.Code + ".name"), false);
            else
                notification = GameContext.NotificationDatabase.CreateNotificationFromCode(
                    "dornenor.notifications.needBug", entity.Step, NotificationParams.EmptyParams, false);
            playerEntityLogic.ShowNotification(notification);
            return false;
        }

        /// <summary>
        /// Reads the stored target directly, with no compound lookup, and calls it Floor when the
        /// gathering database finds it grounded and Wall otherwise. It returns None if the tile
        /// cannot be read.
        /// </summary>
        public SwingResult Swing(Entity entity, EntityUniverseFacade facade)
        {
            if (!facade.ReadTile(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId,
                out var tile)) return SwingResult.None;
            return GameContext.GatheringDatabase.IsTileGrounded(facade, tile, _lookingAt, TileAccessFlags.None,
                ChunkFetchKind.PlayerAction, EntityId.NullEntityId)
                ? SwingResult.Floor
                : SwingResult.Wall;
        }

        /// <summary>
        /// A creature catch at the stored spot is tried first. Only if that fails is the tile
        /// itself removed, and only when its CatchableComponent accepts this net.
        /// </summary>
        public void Catch(Entity entity, EntityUniverseFacade facade)
        {
            if (CatchCatchable(entity, facade, _lookingAt)) return;

            if (!facade.FindReadCompoundTileCore(_lookingAt, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out _lookingAt, out var tile)) return;
            if (!HasAssociatedToolComponent(tile.Configuration.Components)) return;
            var logic = DestructionEntityBuilder.Spawn(entity, _lookingAt, facade, "");
            // Pickup is attempted before the tile is queued for deferred destruction on the
            // current step.
            logic.AttemptPickup();
            logic.EnqueueDeferredDestructionQueue(entity.Step, _lookingAt, tile);
        }

        private static bool CatchCatchable(Entity entity, EntityUniverseFacade facade, Vector3I cursor)
        {
            return GameContext.GatheringDatabase.EntityCatch(entity, facade, cursor, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId);
        }

        /// <summary>
        /// A static form of the catch for callers without a net instance. It returns true once the
        /// tile is catchable and occupied, whatever the entity catch reports.
        /// </summary>
        public static bool TryCatch(Entity entity, EntityUniverseFacade facade, Vector3I cursor)
        {
            if (!facade.FindReadCompoundTileCore(cursor, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out cursor, out var tile)) return false;

            if (!GameContext.GatheringDatabase.IsTileCatchable(tile)) return false;
            if (!GatheringDatabase.LocationHasCatchable(facade, cursor, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId))
                return false;
            CatchCatchable(entity, facade, cursor);
            return true;
        }


        public override ItemRenderer FetchRenderer()
        {
            return _builder.Renderer.ReadyRenderer(this);
        }

        public override bool PlacementTilePreview(AvatarController avatar, Entity entity, Universe universe,
            Collections.Vector3IMap<Tile> previews)
        {
            // The preview appears only while the main button is down.
            if (!avatar.Controller.ControlState(ControlAxis.Main).Down) return false;
            if (!avatar.LookingAtTile(out var current, out var unused)) return false;
            // The compound lookup starts from the tile currently looked at, and current is
            // overwritten with the resolved core.
            if (!universe.FindReadCompoundTileCore(current, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out current, out var tile)) return false;
            if (GameContext.GatheringDatabase.IsTileCatchable(tile))
            {
                if (!GatheringDatabase.LocationHasCatchable(universe, current, ChunkFetchKind.PlayerAction,
                    EntityId.NullEntityId))
                    return false;
            }

            // The core tile is added to previews only if this net is accepted. For example, a
            // catchable tile with no occupant is rejected before this check.
            if (!HasAssociatedToolComponent(tile.Configuration.Components)) return false;
            previews.Add(current, tile);
            return true;
        }

        public override bool Same(Item item)
        {
            // Equal when the item is also a net with the same item code.
            return item is NetTool && item.GetItemCode() == GetItemCode();
        }

        /// <summary>
        /// A tile qualifies only with a CatchableComponent. An empty tool code accepts any net, and
        /// otherwise the code must equal this net's Configuration.Code.
        /// </summary>
        public override bool HasAssociatedToolComponent(Components components)
        {
            var catchable = components.GetOrDefault<CatchableComponent>();
            if (catchable == null) return false;
            if (string.IsNullOrEmpty(catchable.ToolCode())) return true;
            return catchable.ToolCode() == Configuration.Code;
        }

        /// <summary>
        /// Uses the same checks as PlacementTilePreview, except the main button. verb stays null on
        /// every false path.
        /// </summary>
        public override bool TryResolveMainInteractVerb(Entity entity, EntityUniverseFacade facade, Vector3I location,
            TileConfiguration lookedAtTile, out string verb)
        {
            verb = null;
            if (!facade.FindReadCompoundTileCore(location, TileAccessFlags.None, ChunkFetchKind.PlayerAction,
                EntityId.NullEntityId, out location, out var tile)) return false;
            try
            {
                if (GameContext.GatheringDatabase.IsTileCatchable(tile))
                {
                    if (!GatheringDatabase.LocationHasCatchable(facade, location, ChunkFetchKind.PlayerAction,
                        EntityId.NullEntityId))
                        return false;
                }

                if (!HasAssociatedToolComponent(tile.Configuration.Components)) return false;
            }
            catch (Exception ex)
            {
                // Any exception during the checks is logged and treated as "no verb", so it does
                // not reach the caller.
                Logger.LogException(ex);
                return false;
            }

            verb = Configuration.InteractVerb;
            return true;
        }

        public enum SwingResult
        {
            None,
            Wall,
            Floor
        }
    }
}
