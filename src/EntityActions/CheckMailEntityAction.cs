/*
 * Drives the mailbox interaction. Start shows the mailbox effect and plays the wardrobe-open
 * animation, then Begin and Idle keep replaying the idle animation. Each Idle update reads the
 * player's checkMailDone action cookie, and once it is true the close animation plays and End
 * cancels the action, deleting the cookie. While End updates, an Alt click on a tile whose trigger
 * is this kind code reopens the mailbox.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Tiles;
using Dornenor.Player;

namespace Dornenor.EntityActions
{
	internal sealed class CheckMailEntityAction : EntityActionDriver
	{
		public CheckMailEntityAction()
		{
			this.RegisterState("Begin", new Action<Entity, EntityUniverseFacade>(this.Begin), false, null, true);
			this.RegisterState("Idle", new Action<Entity, EntityUniverseFacade>(this.Idle), false, new Action<Entity, EntityUniverseFacade>(this.IdleLoop), true);
			this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), true, new Action<Entity, EntityUniverseFacade>(this.EndUpdate), true);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.CheckMail";
		}

		public override string Kind()
		{
			return CheckMailEntityAction.KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			entity.Effects.Trigger(ShowMailboxEffectBuilder.BuildTrigger());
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
			// DownClick fires once per press, so holding Alt does not reopen the mailbox on every
			// update.
			if (entity.Controller.ControlState(ControlAxis.Alt).DownClick)
			{
				Vector3I tileKey;
				Vector3I tile;
				Tile coreTile;
				PlayerEntityLogic player = entity.PlayerEntityLogic;
				// Finds the compound core of the looked-at tile and then reads it; if any step
				// fails the action stays in End.
				if (player.LookingAtTile(out tile, out var item) && facade.FindCompoundTileCore(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileKey) && facade.ReadTile(tileKey, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out coreTile))
				{
					if (coreTile.Configuration.InteractActionTrigger == CheckMailEntityAction.KindCode())
					{
						this.Start(entity, facade);
						// Setting the cookie to false after Start keeps IdleLoop from closing the
						// new session until the cookie is set true again.
						player.SetActionCookie("checkMailDone", false);
					}
				}
			}
		}

		private void IdleLoop(Entity entity, EntityUniverseFacade facade)
		{
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			if (player.GetActionCookie("checkMailDone", false))
			{
				this.RunAnimation(entity, "dornenor.emote.Wardrobe.close", "End");
			}	
		}
		
		/// <summary>
		/// Deleting the cookie makes a later GetActionCookie fall back to its false default.
		/// </summary>
		protected override void OnCancel(Entity entity)
		{
			base.OnCancel(entity);
			entity.Logic.ActionFacade.NoNextAction();
			PlayerEntityLogic player = entity.PlayerEntityLogic;
			player.DeleteActionCookie("checkMailDone");
		}

		public void End(Entity entity, EntityUniverseFacade facade)
		{
			this.OnCancel(entity);
		}
	}
}
