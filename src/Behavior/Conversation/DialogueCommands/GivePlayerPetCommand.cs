/*
 * Dialogue command that gives the player a pet totem item for a named pet template. It builds an
 * item blob from the template's pet house tile and code and spawns one item. The stack of one is
 * dropped from the speaker's position along its heading, between the begin and end dock emotes.
 * Verify repeats the same spawn, so an unknown or failing template is rejected when the dialogue
 * is checked rather than in the middle of a conversation.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class GivePlayerPetCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "givePlayerPet";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var player = api.PlayerEntity;
			var speaker = api.Speaker;
			PetSpecificationTemplate template = GameContext.PetDatabase.GetTemplate(bits[1]);

			var itemBlob = BlobAllocator.Blob(true);
			itemBlob.SetString("kind", "dornenor.item.PetTotem");
			itemBlob.SetString("tile", template.PetHouse);
			itemBlob.SetString("petType", template.Code);
			var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
			// The blob is released right after the spawn, which is the only call that reads it.
			Blob.Deallocate(ref itemBlob);

			var giveStack = new ItemStack(item, 1);
			// A full inventory only raises a notification here, and the stack is still dropped
			// below. CheckInvAndTotemsAndGiveMissingCommand differs: it can mail the stack
			// instead.
			if (!player.PlayerEntityLogic.CanFitSomeOfStackInInventory(giveStack))
			{
				var note = GameContext.NotificationDatabase.CreateNotificationFromCode("dornenor.notifications.inventoryFull", player.Step, NotificationParams.EmptyParams);
				player.PlayerEntityLogic.ShowNotification(note);
			}

			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
			ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(player, giveStack, speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new System.Exception("Incorrect number of arguments for givePlayerPet. Needs: petCode.");
			}

			var bit1 = GameContext.PetDatabase.GetTemplate(bits[1]);
			//Make sure we try to create a pet
			var itemBlob = BlobAllocator.Blob(true);
			itemBlob.SetString("kind", "dornenor.item.PetTotem");
			itemBlob.SetString("tile", bit1.PetHouse);
			itemBlob.SetString("petType", bit1.Code);
			var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
			Blob.Deallocate(ref itemBlob);

			// A failed spawn is detected by comparing the result with Item.NullItem. The probe
			// item is discarded either way.
			if (item == Item.NullItem)
			{
				throw new System.Exception("Tried to spawn a NullItem. See Console for an error message.");
			}
		}
	}
}
