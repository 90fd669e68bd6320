/*
 * Dialogue command that sends the conversation to a target node when the player has no shipping
 * box registered with the universe facade. Verify needs one argument naming an existing node.
 * Execute looks up the shipping box through ServerContext's village director.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Player;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class BranchPlayerHasNoShippingStationCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "branchPlayerHasNoShippingStation";
			}
		}


		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var target = bits[1];

			if (!ServerContext.VillageDirector.UniverseFacade.HasRegisteredShippingBox(api.PlayerEntity))
			{
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 2)
			{
				throw new Exception("Incorrect number of arguments for branchPlayerHasNoShippingStation. Needs: targetNode.");
			}

			var bit1 = bits[1];
			if (!dialogue.NodeExists(bit1))
			{
				throw new Exception("Unable to find the dialogue node: " + bit1);
			}
		}
	}
}
