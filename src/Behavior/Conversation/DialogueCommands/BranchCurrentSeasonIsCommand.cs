/*
 * Dialogue command that jumps to another node when the current season matches a season argument.
 * Verify requires a season and a target node, and it checks that the node exists. Execute reads
 * the season from the day/night cycle of the speaker's village. On a match it restarts the
 * dialogue at the target node, and it yields no timesteps.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class BranchCurrentSeasonIsCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "branchCurrentSeasonIs";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var target = bits[2];
			Season season = SeasonHelper.FromString(bits[1]);

			Season currentSeason = SeasonHelper.FromInt(api.Speaker.GetVillage().VillageDirector.UniverseFacade.DayNightCycle().GetSeason());

			if (SeasonHelper.HasFlag(season, currentSeason))
			{
				api.RestartDialog(target);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			if (bits.Length < 3)
			{
				throw new Exception("Incorrect number of arguments for branchCurrentSeasonIs. Needs: season, targetNode.");
			}

			// The parsed value is discarded. The call is here only so that season parsing also
			// runs at verify time.
			SeasonHelper.FromString(bits[1]);

			var bit2 = bits[2];
			if (!dialogue.NodeExists(bit2))
			{
				throw new Exception("Unable to find the dialogue node: " + bit2);
			}
		}
	}
}
