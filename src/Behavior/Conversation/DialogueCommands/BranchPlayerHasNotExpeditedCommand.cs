/*
 * Dialogue command that branches to a target node when the player has not expedited the given item
 * code. The arguments are itemCode and then targetNode. Execute asks the universe facade and
 * restarts the dialogue when the answer is no.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class BranchPlayerHasNotExpeditedCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "branchPlayerHasNotExpedited";
			}
		}


		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var target = bits[2];
			var itemCode = bits[1];

			if (!ServerContext.VillageDirector.UniverseFacade.HasExpeditedItem(api.PlayerEntity, itemCode))
			{
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 3)
			{
				throw new Exception("Incorrect number of arguments for branchPlayerHasNotExpedited. Needs: itemCode, targetNode.");
			}

			var bit1 = bits[2];
			if (!dialogue.NodeExists(bit1))
			{
				throw new Exception("Unable to find the dialogue node: " + bit1);
			}
		}
	}
}
