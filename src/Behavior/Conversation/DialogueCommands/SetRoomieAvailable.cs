/*
 * Dialogue command "setRoomieAvailable": marks the speaking villager as an available roomie on the
 * player's logic, then sends the player the roomie mail through the speaker's facade. It takes no
 * arguments.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetRoomieAvailable : IDialogueCommandBuilder {

		public string Kind { get { return "setRoomieAvailable"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var villager = api.Speaker.GetNameCode();
			var pel = api.PlayerEntity.PlayerEntityLogic;
			
			pel.SetRoomieAvailable(villager);

			var mail = GameContext.MailDatabase.CreateMail("dornenor.mail.RoomieMail");
			api.Speaker.GetFacade().SendMail(pel.Uid(), mail, true);
			
			yield break;
		}
		
		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			// Nothing to verify
		}
	}
}
