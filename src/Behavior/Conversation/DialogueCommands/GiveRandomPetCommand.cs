/*
 * Dialogue command that gives the player a pet totem for a template drawn at random from the pet
 * database, using the shared game random source. It follows the same steps as
 * GivePlayerPetCommand: build the blob, spawn the item, notify if the inventory is full, and drop
 * the item between the emotes. It takes no arguments, and Verify accepts anything.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.FarmAnimals.Pets;
using Dornenor.Items;
using Dornenor.Logic;
using Dornenor.Notifications;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class GiveRandomPetCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "giveRandomPet";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			// Each execution draws a fresh template, so running the command again can give a
			// different pet.
			PetSpecificationTemplate template = GameContext.PetDatabase.GetRandomTemplate(GameContext.RandomSource);

			var itemBlob = BlobAllocator.Blob(true);
			var player = api.PlayerEntity;
			var speaker = api.Speaker;
			itemBlob.SetString("kind", "dornenor.item.PetTotem");
			itemBlob.SetString("tile", template.PetHouse);
			itemBlob.SetString("petType", template.Code);
			var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
			Blob.Deallocate(ref itemBlob);

			var giveStack = new ItemStack(item, 1);
			// A full inventory only shows a notification. The totem is still dropped in front of
			// the speaker afterwards.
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

		}
	}
}
