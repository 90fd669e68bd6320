/*
 * Plays the wardrobe open, idle and close animations on a player, and triggers the wardrobe
 * display effect unless the player is Transformed. Start leads into Begin, which hands over to an
 * Idle state that replays itself. IdleLoop is registered alongside Idle and watches the
 * "wardrobeDone" action cookie and the Transformed status; when either is set, it plays the close
 * animation into End. EndUpdate is registered alongside End; an Alt click on a tile whose interact
 * trigger is this action restarts the action and resets the cookie. End and cancellation stop the
 * action chain and delete the cookie.
 */
using Dornenor.Collections;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;
using Plukit.Base;

namespace Dornenor.EntityActions
{
    internal sealed class OpenWardrobeEntityAction : EntityActionDriver
    {
        public OpenWardrobeEntityAction()
        {
            this.RegisterState("Begin", this.Begin, false, null, true);
            this.RegisterState("Idle", this.Idle, false, this.IdleLoop, true);
            this.RegisterState("End", this.End, true, this.EndUpdate, true);
        }

        public static string KindCode()
        {
            return "dornenor.entityAction.OpenWardrobe";
        }

        public override string Kind()
        {
            return KindCode();
        }

        public override void Start(Entity entity, EntityUniverseFacade facade)
        {
            // A Transformed player still gets the open animation but no effect, and IdleLoop then
            // starts closing on its next check.
            if (!entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Transformed))
            {
                entity.Effects.Trigger(ShowWardrobeEffectBuilder.BuildTrigger());
            }

            this.RunAnimation(entity, "dornenor.emote.Wardrobe.open", "Begin");
        }

        public void Begin(Entity entity, EntityUniverseFacade facade)
        {
            this.RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
        }

        public void Idle(Entity entity, EntityUniverseFacade facade)
        {
            this.RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
        }

        private void EndUpdate(Entity entity, EntityUniverseFacade facade)
        {
            if (entity.Controller.ControlState(ControlAxis.Alt).DownClick)
            {
                Tile tile;
                Vector3I endPosition;
                Vector3I endAdjacent;
                var player = entity.PlayerEntityLogic;
                // Nothing happens unless the player is looking at a tile.
                if (player.LookingAtTile(out endPosition, out endAdjacent))
                {
                    // FindCompoundTileCore overwrites endPosition with the compound tile's core
                    // position, so ReadTile reads the core tile and not the block that was
                    // clicked.
                    if (facade.FindCompoundTileCore(endPosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out endPosition)
                        && facade.ReadTile(endPosition, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile))
                    {
                        // Only a tile whose configured interact trigger is this action's kind code
                        // reopens the wardrobe.
                        if (tile.Configuration.InteractActionTrigger == KindCode())
                        {
                            this.Start(entity, facade);
                            // The cookie is reset to false after restarting so that IdleLoop does
                            // not close the wardrobe again straight away.
                            player.SetActionCookie("wardrobeDone", false);
                        }
                    }
                }
            }
        }

        private void IdleLoop(Entity entity, EntityUniverseFacade facade)
        {
            var player = entity.PlayerEntityLogic;
            // A missing cookie counts as false, so the wardrobe stays idle until something sets
            // it.
            if (player.GetActionCookie("wardrobeDone", false)
                || player.StatusManager.HasEffect(PlayerStatusEffects.Transformed))
            {
                this.RunAnimation(entity, "dornenor.emote.Wardrobe.close", "End");
            }
        }

        protected override void OnCancel(Entity entity)
        {
            base.OnCancel(entity);
            entity.Logic.ActionFacade.NoNextAction();

            var player = entity.PlayerEntityLogic;
            // The cookie is deleted rather than set to false, so the next opening starts with no
            // cookie.
            player.DeleteActionCookie("wardrobeDone");
        }

        public void End(Entity entity, EntityUniverseFacade facade)
        {
            // End shares the cancel path: no next action and the cookie removed.
            this.OnCancel(entity);
        }

    }
}
