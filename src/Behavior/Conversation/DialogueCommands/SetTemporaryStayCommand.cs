/*
 * Records on the speaking villager, tagged with the current in-game day, that the current player
 * asked it to stay; branchNoTemporaryStayRequested checks this record for the same day.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class SetTemporaryStayCommand : IDialogueCommandBuilder {

		public string Kind { get { return "setTemporaryStay"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			((Villager)api.Speaker).SetTemporaryStay(api.PlayerEntity.PlayerEntityLogic, api.GetFacade().DayNightCycle().Day);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
		}
	}
}
