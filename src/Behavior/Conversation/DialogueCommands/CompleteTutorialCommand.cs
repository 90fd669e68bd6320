/*
 * Dialogue command that marks the talking player as having completed the tutorial. It takes no
 * arguments, checks none and yields no timesteps.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class CompleteTutorialCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "completeTutorial";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.PlayerEntity.PlayerEntityLogic.SetCompletedTutorial();
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			
		}
	}
}
