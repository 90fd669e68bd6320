/*
 * Dialogue command that copies the player's farm license ownership into the $is_license_owner
 * dialogue variable. It passes true as the last argument of SetDialogueVariable and yields
 * nothing.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class UpdatePersistedQuestVariablesCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "updatePersistedQuestVariables";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.SetDialogueVariable("$is_license_owner", new Yarn.Value(api.PlayerEntity.PlayerEntityLogic.IsFarmLicenseOwner), true);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
