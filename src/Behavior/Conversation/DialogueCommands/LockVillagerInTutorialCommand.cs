/*
 * Dialogue command that keeps the speaking villager in place for the tutorial. It stops night
 * teleports for the speaker and freezes time through the village facade, and
 * ReleaseVillagerFromTutorialCommand undoes both.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class LockVillagerInTutorialCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "lockVillagerInTutorial";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.Speaker.SetRefuseNightTeleport();
			api.Speaker.GetVillage().VillageDirector.UniverseFacade.FreezeTime(true);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
