/*
 * Dialogue command that forwards, one by one, the timesteps of api.ResumeProgress. It takes no
 * arguments, and Verify accepts anything.
 */
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class ResumeProgressCommand : IDialogueCommandBuilder
	{
		public string Kind
		{
			get
			{
				return "resumeProgress";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var el = api.ResumeProgress();
			foreach (var timestep in el)
			{
				yield return timestep;
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
		}
	}
}
