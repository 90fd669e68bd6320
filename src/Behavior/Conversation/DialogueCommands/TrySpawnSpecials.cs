/*
 * Asks the village to spawn its special villagers, at a valid airship landing if there is one and
 * otherwise at a randomly picked totem. The flag saying which of the two was chosen is passed
 * along.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class TrySpawnSpecials : IDialogueCommandBuilder {
		public string Kind {
			get {
				return "trySpawnSpecials";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			Totem totem;
			var validAirshipLanding = api.Speaker.GetVillage().TryGetValidAirshipLanding(out totem);
			if (!validAirshipLanding) {
				totem = api.Speaker.GetVillage().PickRandomTotem();
			}
			api.Speaker.GetVillage().TrySpawnSpecials(totem, validAirshipLanding);
			yield break;
		}
		public void Verify(string[] bits, Yarn.Dialogue dialogue) { }
	}
}
