/*
 * Writes into the dialogue variable bits[1] whether the player's logic reports the player as off
 * map. Verify requires at least that one argument, and it must start with "$".
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class LoadIfPlayerIsAtOffmapCommand : IDialogueCommandBuilder {

		public string Kind { get { return "loadIfPlayerIsAtOffmap"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			api.SetDialogueVariable(bits[1], new Yarn.Value(api.PlayerEntity.PlayerEntityLogic.IsOffMap), true);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 2) {
				throw new Exception("Incorrect number of arguments for loadIfPlayerIsAtOffmap. Needs: variable");
			}
			if (!bits[1].StartsWith("$")) {
				throw new Exception("The first argument must be a variable (Starts with $). Was: " + bits[1]);
			}
		}
	}
}
