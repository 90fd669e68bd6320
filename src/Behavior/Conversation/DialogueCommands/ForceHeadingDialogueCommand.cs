/*
 * Locks the player in conversation facing the speaker and flags the locked heading for reset. The
 * heading comes from the vector pointing from the player's position to the speaker's.
 */
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Core;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class ForceHeadingDialogueCommand : IDialogueCommandBuilder {

		public string Kind { get { return "forceHeading"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var targetHeading = Heading.FromVector(api.Speaker.Physics().Position - api.PlayerEntity.Physics.Position);
			// The player keeps their current position; only the heading, the speaker's id and the
			// speaker's current step are passed to the lock.
			api.PlayerEntity.PlayerEntityLogic.SetLockedInConversation(api.PlayerEntity.Physics.Position, targetHeading, api.Speaker.Entity().Id, api.Speaker.GetStep(), false);
			api.PlayerEntity.PlayerEntityLogic.SetResetLockedInConversationHeading(true);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {

		}
	}
}
