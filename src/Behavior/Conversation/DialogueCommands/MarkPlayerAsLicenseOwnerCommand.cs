/*
 * Dialogue command that records the talking player as the farm license owner.
 * UpdatePersistedQuestVariablesCommand copies this flag into a dialogue variable.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class MarkPlayerAsLicenseOwnerCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "markPlayerAsLicenseOwner";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.PlayerEntity.PlayerEntityLogic.SetFarmLicenseOwner();
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			
		}
	}
}
