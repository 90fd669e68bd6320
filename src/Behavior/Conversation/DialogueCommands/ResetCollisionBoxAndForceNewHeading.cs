/*
 * Resets the speaker's bounding box to its body type, locks the player facing the speaker, and
 * after a pause flags the locked heading for reset.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class ResetCollisionBoxAndForceNewHeading : IDialogueCommandBuilder {

		public string Kind { get { return "resetCollisionBoxAndForceNewHeading"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			api.Speaker.Physics().ResetVillagerBoundingBox(
				api.Speaker.Entity().VillagerEntityLogic.CharacterDesign().ResolveBodyType()
			);

			var targetHeading = Heading.FromVector(api.Speaker.Physics().Position - api.PlayerEntity.Physics.Position);
			api.PlayerEntity.PlayerEntityLogic.SetLockedInConversation(api.PlayerEntity.Physics.Position, targetHeading, api.Speaker.Entity().Id, api.Speaker.GetStep(), false);
			// Waits 250 milliseconds' worth of timesteps from the speaker's current step; the
			// heading reset only runs if the caller keeps enumerating after that.
			yield return api.Speaker.GetStep() + Constants.TimestepsPerMilliSecond * 250;
			api.PlayerEntity.PlayerEntityLogic.SetResetLockedInConversationHeading(true);
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {

		}
	}
}
