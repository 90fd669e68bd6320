/*
 * Dialogue command that sends players holding neither the admin right nor the tutorial right to a
 * target node. Verify requires one argument naming an existing node. Execute checks both rights by
 * the player's username and uid.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class BranchNotServerrOwnerCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "branchNotServerOwner";
			}
		}


		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var target = bits[1];
			PlayerEntityLogic logic = api.PlayerEntity.PlayerEntityLogic;

			// The branch needs both rights to be missing. Holding either one keeps the dialogue on
			// its current path.
			if (!ServerContext.RightsManager.HasRight(logic.GetUsername(), logic.Uid(), "admin") && !ServerContext.RightsManager.HasRight(logic.GetUsername(), logic.Uid(), "tutorial"))
			{
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new Exception("Incorrect number of arguments for branchNotServerOwner. Needs: targetNode.");
			}

			var bit1 = bits[1];
			if (!dialogue.NodeExists(bit1))
			{
				throw new Exception("Unable to find the dialogue node: " + bit1);
			}
		}
	}
}
