/*
 * Dialogue command that makes the speaker flee. It sets a walk speed boost of 3.0 first, then
 * forwards every timestep from api.RunAway.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class RunawayCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "runAway";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
		    api.Speaker.WalkQuickly(3.0);

            foreach (var moveResponse in api.RunAway()) {
				yield return moveResponse;
			}
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
