/*
 * Dialogue command that sets the talking player as the postbox owner. It takes no arguments,
 * Verify accepts any input and Execute yields nothing.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class MarkPlayerAsPostboxOwnerCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "markPlayerAsPostboxOwner";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.PlayerEntity.PlayerEntityLogic.SetPostBoxOwner();
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			
		}
	}
}
