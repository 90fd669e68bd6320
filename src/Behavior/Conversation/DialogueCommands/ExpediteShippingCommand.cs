/*
 * Dialogue command that has the universe facade free the player's expedite orders. It takes no
 * arguments and yields no timesteps, and Verify accepts any input.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class ExpediteShippingCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "expediteShipping";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			ServerContext.VillageDirector.UniverseFacade.FreeExpediteOrders(api.PlayerEntity);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			
		}
	}
}
