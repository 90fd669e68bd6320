/*
 * Opens the mail counter for a player looking at a mail writer tile. Start checks the target and
 * builds a blob holding the player's money. When the consume cookie is set, the blob also holds
 * the held mail item's contents. Start then triggers the counter effect with the blob and ends the
 * action at once. Any failed check cancels instead.
 */
using System;
using Plukit.Base;
using Dornenor.Effects;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.TileStates;
using Dornenor.TileStates.Mail;

namespace Dornenor.EntityActions
{
	internal sealed class WriteMailEntityAction : EntityActionDriver
	{
		public WriteMailEntityAction()
		{
			this.RegisterState("Do", new Action<Entity, EntityUniverseFacade>(this.Do), true, null, false);
			this.RegisterState("End", new Action<Entity, EntityUniverseFacade>(this.End), true, null, false);
		}

		public static string KindCode()
		{
			return "dornenor.entityAction.WriteMail";
		}

		public override string Kind()
		{
			return WriteMailEntityAction.KindCode();
		}

		public override void Start(Entity entity, EntityUniverseFacade facade)
		{
			Vector3I tile;
			Vector3I dummy;
			if (!entity.PlayerEntityLogic.LookingAtTile(out tile, out dummy))
			{
				this.Cancel(entity);
				return;
			}
			TileStateEntityLogic tileState;
			if (!facade.TryFetchTileStateEntityLogic(tile, TileAccessFlags.None, ChunkFetchKind.PlayerAction, EntityId.NullEntityId, out tileState))
			{
				this.Cancel(entity);
				return;
			}
			if (!(tileState is MailWriterTileStateEntityLogic))
			{
				Logger.WriteLine("Not looking at Mail Writer while attempting to Write Mail");
				this.Cancel(entity);
				return;
			}
			// playerPetals holds the inventory money converted to a long.
			Blob info = BlobAllocator.Blob(true);
			info.SetLong("playerPetals", (long)entity.PlayerEntityLogic.Inventory().GetMoney());
			// The consume cookie is read once and then reset to false, so the next Start does not
			// consume again. containsMail follows the cookie whether or not the held item was
			// mail.
			if (entity.PlayerEntityLogic.ActionFacade.GetActionCookie("consume", false))
			{
				ItemStack stack = entity.Inventory.ActiveItem();
				PhysicalMailItem mailItem = stack.Item as PhysicalMailItem;
				if (mailItem != null)
				{
					// The mail is stored into the "mail" child blob, then its uid is set to the
					// receiver. The item is consumed only when it was a PhysicalMailItem.
					mailItem.Mail.Store(info.FetchBlob("mail"));
					info.FetchBlob("mail").SetString("uid", mailItem.Reciever);
					entity.Inventory.ConsumeItem(stack, "");
				}
				info.SetBool("containsMail", true);
			}
			else info.SetBool("containsMail", false);
			entity.PlayerEntityLogic.ActionFacade.SetActionCookie("consume", false);
			entity.Effects.Trigger(ShowMailCounterEffectBuilder.BuildTrigger(info));
			this.End(entity, facade);
		}

		public void Do(Entity entity, EntityUniverseFacade facade)
		{
			this.RunAnimation(entity, "dornenor.emote.UseObject.end", "End");
		}

		/// <summary>
		/// Forwards to the private overload, which schedules no next action and then runs OnCancel.
		/// </summary>
		public void End(Entity entity, EntityUniverseFacade facade)
		{
			this.End(entity);
		}

		private void End(Entity entity)
		{
			entity.Logic.ActionFacade.NoNextAction();
			this.OnCancel(entity);
		}
	}
}
