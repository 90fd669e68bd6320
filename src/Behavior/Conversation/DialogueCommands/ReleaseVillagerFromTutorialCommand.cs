/*
 * Dialogue command that reverses LockVillagerInTutorialCommand without any condition. It lets the
 * speaker be night-teleported again and resumes time through the village facade.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class ReleaseVillagerFromTutorialCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "releaseVillagerFromTutorial";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			api.Speaker.ClearRefuseNightTeleport();
			api.Speaker.GetVillage().VillageDirector.UniverseFacade.ResumeTime();
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
