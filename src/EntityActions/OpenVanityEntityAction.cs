/*
 * Opens a wardrobe. Start shows the character creator (unless the player is Transformed) and plays
 * the open animation, then idles. IdleLoop waits for the player's "vanityDone" cookie or the
 * Transformed effect before playing the close animation. End cancels the action, which clears the
 * next action and deletes the cookie. During the close animation, EndUpdate lets an Alt click on a
 * tile with this same interact trigger reopen the wardrobe.
 */
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Player;
using Dornenor.Tiles;

namespace Dornenor.EntityActions
{
	internal sealed class OpenVanityEntityAction : EntityActionDriver
	{
		public OpenVanityEntityAction()
		{
			RegisterState("Begin", Begin, false, null, true);
			RegisterState("Idle", Idle, false, IdleLoop, true);
			RegisterState("End", End, true, EndUpdate, true);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.OpenVanity";
		}

		public override string Kind()
		{
			return KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			// Transformed players get the open animation without the character creator.
			if (!entity.PlayerEntityLogic.StatusManager.HasEffect(PlayerStatusEffects.Transformed)) entity.Effects.Trigger(ShowCharacterCreatorEffectBuilder.BuildTrigger());
			RunAnimation(entity, "dornenor.emote.Wardrobe.open", "Begin");
		}

		public void Begin(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
		}

		public void Idle(Entity entity, EntityUniverseFacade facade)
		{
			RunAnimation(entity, "dornenor.emote.Wardrobe.idle", "Idle");
		}

		private void EndUpdate(Entity entity, EntityUniverseFacade facade)
		{
			if (!entity.Controller.ControlState(ControlAxis.Alt).DownClick) return;
			Vector3I tile;
			Vector3I face;
			Tile itemTile;
			var player = entity.PlayerEntityLogic;
			if (!player.LookingAtTile(out tile, out face)) return;
			// A compound tile is resolved to its core before its configuration is read.
			if (!facade.FindCompoundTileCore(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tile)) return;
			if (!facade.ReadTile(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out itemTile)) return;
			if (itemTile.Configuration.InteractActionTrigger != KindCode()) return;
			Start(entity, facade);
			// The cookie is reset after Start, so IdleLoop waits again rather than closing at
			// once.
			player.SetActionCookie("vanityDone", false);
		}

		private void IdleLoop(Entity entity, EntityUniverseFacade facade)
		{
			var player = entity.PlayerEntityLogic;
			// Idling continues until the cookie is true or the player is Transformed.
			if (!player.GetActionCookie("vanityDone", false) && !player.StatusManager.HasEffect(PlayerStatusEffects.Transformed)) return;
			RunAnimation(entity, "dornenor.emote.Wardrobe.close", "End");
		}

		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			var player = entity.PlayerEntityLogic;
			// The cookie is removed so a later open doesn't see a stale value.
			player.DeleteActionCookie("vanityDone");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			OnCancel(entity);
		}
	}
}
