/*
 * Dialogue command that tops a player up to a required count of placer items for a tile. It first
 * counts the totems of the given type already placed in the speaker's village, then the matching
 * items in the player's inventory and mail. It gives only the shortfall, as one placer stack
 * dropped from the speaker between two emote timesteps. If the inventory cannot take the stack, a
 * notification is shown, and depending on the optional flag the stack may be mailed instead of
 * dropped. Verify looks up the tile and totem configurations and checks the numeric and boolean
 * arguments.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
    public class CheckInvAndTotemsAndGiveMissingCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "CheckInvAndTotemsAndGiveMissing";
			}
		}
        
        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
        {
            var player = api.PlayerEntity;
            var speaker = api.Speaker;

            var tileCode = bits[1];
            var totemCode = bits[2];
            // The arguments are tile code, totem code, target count and an optional mail flag in
            // bits[4].
            var count = Int32.Parse(bits[3]);


            int placed = 0;
            Lyst<Totem> totems = new Lyst<Totem>();
            // If the lookup fails, placed stays 0 and the whole count is measured against
            // inventory and mail alone.
            if (api.Speaker.GetVillage().TryGetAllTotemsOfType(totemCode, totems))
            {
                placed = totems.Count;
            }
            // player already has enough
            if (placed >= count)
            {
                yield break;
            }

            var inInventory = player.Inventory.CountItemsWithCode(tileCode);

            // Items waiting in mail count as already held, so a mailed batch that has not been
            // claimed is not given a second time.
            inInventory += api.Speaker.GetFacade().CountItemsWithCodeInMail(player.PlayerEntityLogic.Uid(), tileCode);
            // player already has enough in totems and inventory
            if (placed + inInventory >= count)
            {
                yield break;
            }

            // The mail flag defaults to true when the fourth argument is absent.
            var mailItemIfFull = true;
            if (bits.Length > 4)
            {
                mailItemIfFull = Boolean.Parse(bits[4]);
            }

            var itemBlob = BlobAllocator.Blob(true);
            itemBlob.SetString("kind", "dornenor.item.Placer");
            itemBlob.SetString("tile", tileCode);
            // Only the shortfall is spawned. With a count of 5, 2 totems placed and 1 item held,
            // the stack holds 2.
            itemBlob.SetLong("quantity", count - (placed + inInventory));

            var itemStack = GameContext.ItemDatabase.SpawnItemStack(itemBlob, null);
            Blob.Deallocate(ref itemBlob);
            var dontGiveStack = false;

            if (!player.PlayerEntityLogic.CanFitSomeOfStackInInventory(itemStack))
            {
                var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", player.Step, NotificationParams.EmptyParams, false);
                player.PlayerEntityLogic.ShowNotification(note);

                if (mailItemIfFull)
                {
                    // The stack is mailed unless it is a quest item that the inventory can force
                    // in. In that case it still drops from the speaker like a normal give.
                    if (!itemStack.Item.GetComponents().Contains<Dornenor.Items.ItemComponents.QuestItemComponent>() || !player.Inventory.CanForceQuestItem())
                    {
                        dontGiveStack = true;
                        api.AddToItemMail(itemStack);
                    }
                }
            }

            // Each yield returns the speaker's current step plus the value from Emote as the point
            // to resume. This puts the drop between the begin and end emotes.
            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");

            // When the stack went to mail, both emotes still play but nothing is dropped.
            if (!dontGiveStack)
            {
                ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(player, itemStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
            }

            yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
        }

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 4)
			{
				throw new Exception("Incorrect number of arguments for CheckInvAndTotemsAndGiveMissing. Needs: tileCode, totemCode, quantity,  [opt]mailItemIfFull.");
			}

			// Both lookups run only for their side effects during verification, and their results
			// are not used.
			GameContext.TileDatabase.GetTileConfiguration(bits[1]);
			GameContext.TotemDatabase.GetTotemConfiguration(bits[2]);

            int val;
			if (!Int32.TryParse(bits[3], out val))
			{
				throw new Exception("Unable to parse the third argument as an int. Was: " + bits[3]);
			}

			if (bits.Length > 4)
			{
                bool valBool;
				if (!Boolean.TryParse(bits[4], out valBool))
				{
					throw new Exception("Unable to parse the fourth argument as an bool. Was: " + bits[4]);
				}
			}
		}
	}
}
