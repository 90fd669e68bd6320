/*
 * Gives the player a placer item for the tile that belongs to the village's active arrival quest
 * totem. The item is built from a blob, then dropped from the speaker's position along its
 * heading, between the two halves of a dock-item emote.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Items;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class GiveActiveVillagerArrivalQuestTotemCommand : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "giveActiveVillagerArrivalQuestTotem";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var speaker = api.Speaker;
			var arrivalTotem = speaker.GetVillage().ActiveVillagerArrivalQuest;
			// With no active arrival quest, an error is logged and no steps are yielded, so no
			// emote plays.
			if (arrivalTotem.IsNullOrEmpty()) {
				Logger.WriteLine("Error: No active villager arrival quest");
				yield break;
			}

			var tileCode = GameContext.TileDatabase.GetTileForTotem(arrivalTotem).Code;

			var itemBlob = BlobAllocator.Blob(true);
			itemBlob.SetString("kind", "dornenor.item.Placer");
			itemBlob.SetString("tile", tileCode);

			var item = GameContext.ItemDatabase.SpawnItem(itemBlob, null);
			// The blob is needed only for SpawnItem and is deallocated right after.
			Blob.Deallocate(ref itemBlob);

			// Each yield hands the caller a timestep made of the speaker's step plus an emote. The
			// drop happens between them, once the caller resumes enumeration past the first step.
			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.begin");
			ServerContext.VillageDirector.UniverseFacade.SpawnDroppedItem(api.PlayerEntity, new ItemStack(item, 1), speaker.Physics().Position, speaker.Heading().ToVector(), Vector3D.Zero, true, true);
			yield return speaker.GetStep() + speaker.Emote("dornenor.emote.DockItem.end");
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}
}
