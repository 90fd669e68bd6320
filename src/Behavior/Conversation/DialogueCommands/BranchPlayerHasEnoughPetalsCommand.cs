/*
 * Dialogue command that branches when the player's money reaches a given amount. Verify requires
 * an int amount and an existing target node. Execute compares the inventory's money with the
 * amount and restarts the dialogue at the target when there is enough.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class BranchPlayerHasEnoughPetalsCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "branchPlayerHasEnoughPetals";
			}
		}


		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var target = bits[2];
			var amount = int.Parse(bits[1]);

			// The absolute value is used, so an amount of -50 and an amount of 50 both need at
			// least 50. A player holding exactly 50 branches.
			if (api.PlayerEntity.PlayerEntityLogic.Inventory().GetMoney() >= Math.Abs(amount))
			{
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 3)
			{
				throw new Exception("Incorrect number of arguments for branchPlayerHasEnoughPetals. Needs: amount, targetNode");
			}

			int val;
			if (!int.TryParse(bits[1], out val))
			{
				throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
			}

			var bit2 = bits[2];
			if (!dialogue.NodeExists(bit2))
			{
				throw new Exception("Unable to find the dialogue node: " + bit2);
			}
		}
	}
}
