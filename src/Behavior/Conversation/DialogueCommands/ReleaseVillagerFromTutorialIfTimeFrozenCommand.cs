/*
 * Dialogue command that undoes the tutorial lock only while time is paused. When the village
 * facade reports paused time, it clears the speaker's refusal of night teleports and resumes time;
 * otherwise it does nothing. Verify accepts any input.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class ReleaseVillagerFromTutorialIfTimeFrozenCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "releaseVillagerFromTutorialIfTimeFrozen";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			if (api.Speaker.GetVillage().VillageDirector.UniverseFacade.IsTimePaused())
            {
			    api.Speaker.ClearRefuseNightTeleport();
			    api.Speaker.GetVillage().VillageDirector.UniverseFacade.ResumeTime();
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
