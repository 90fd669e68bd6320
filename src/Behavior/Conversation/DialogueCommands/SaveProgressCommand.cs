/*
 * Dialogue command that passes an optional stage name to api.SaveProgress and forwards the
 * timesteps it returns.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands
{
	public class SaveProgressCommand : IDialogueCommandBuilder
	{

		public string Kind
		{
			get
			{
				return "saveProgress";
			}
		}

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api)
		{
			var stage = "";
			if (bits.Length > 1)
			{
				stage = bits[1];
			}

			var el = api.SaveProgress(stage);
			foreach (var timestep in el)
			{
				yield return timestep;
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue)
		{
			// A third token, when given, must name an existing dialogue node.
			if (bits.Length > 2)
			{
				if (!dialogue.NodeExists(bits[2]))
				{
					throw new Exception("Unable to find the dialogue node: " + bits[2]);
				}
			}
		}
	}
}
