/*
 * Dialogue command "placeQuestTileObjectsAtTotem": asks the speaker's village to place count quest
 * tile objects of tile code bits[2] within radius of totem bits[1]. Verify requires five entries,
 * validates the totem and tile codes by lookup, and checks that count and radius parse as
 * integers.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
	public class PlaceQuestTileObjectsAtTotem : IDialogueCommandBuilder {

		public string Kind { get { return "placeQuestTileObjectsAtTotem"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			var totemCode = bits[1];
			var tileCode = bits[2];
			// Both values use int.Parse, so they depend on Verify's TryParse of the same text
			// having passed. Negative numbers such as "-3" parse as well.
			var count = int.Parse(bits[3]);
			var radius = int.Parse(bits[4]);
			api.Speaker.GetVillage().PlaceQuestTileObjectsAtTotem(totemCode, tileCode, count, radius);
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 5) {
				throw new Exception("Incorrect number of arguments for placeQuestTileObjectsAtTotem. Needs: totemCode, tileCode, count, radius");
			}
			var totemCode = bits[1];
			// The lookup result is unused; a missing code surfaces as whatever exception the
			// database throws.
			GameContext.TotemDatabase.GetTotemConfiguration(totemCode);

			var tileCode = bits[2];
			GameContext.TileDatabase.GetTileConfiguration(tileCode);
			
			int count;
			if (!int.TryParse(bits[3], out count)) {
				throw new Exception("Could not parse int from count: " + bits[3]);
			}
		
			int radius;
			if (!int.TryParse(bits[4], out radius)) {
				throw new Exception("Could not parse int from radius: " + bits[4]);
			}
		}
	}
}
