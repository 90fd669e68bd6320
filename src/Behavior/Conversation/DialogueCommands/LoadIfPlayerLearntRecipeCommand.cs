/*
 * Writes into the dialogue variable bits[2] whether the player's recipe book has learnt the recipe
 * with code bits[1].
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Dornenor.Crafting;
using Dornenor.Logic;

namespace Dornenor.Behavior.Conversation.DialogueCommands {

	public class LoadIfPlayerLearntRecipeCommand : IDialogueCommandBuilder {

		public string Kind { get { return "loadIfPlayerLearntRecipe"; } }

		public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
			// True and false are written through separate branches, but this has the same effect
			// as writing the HasLearntRecipe result directly.
			if (api.PlayerEntity.RecipeBook.HasLearntRecipe(GameContext.RecipeDatabase.GetRecipeDefinition(bits[1]))) {
				api.SetDialogueVariable(bits[2], new Yarn.Value(true), true);
			} else {
				api.SetDialogueVariable(bits[2], new Yarn.Value(false), true);
			}
			yield break;
		}

		public void Verify(string[] bits, Yarn.Dialogue dialogue) {
			if (bits.Length < 3) {
				throw new Exception("Incorrect number of arguments for loadIfPlayerLearntRecipe. Needs: recipeCode, variable");
			}
			// Called only to look the code up; any exception it raises makes verification fail.
			GameContext.RecipeDatabase.GetRecipeDefinition(bits[1]);
			if (!bits[2].StartsWith("$")) {
				throw new Exception("The second argument must be a variable (Starts with $). Was: " + bits[2]);
			}
		}
	}
}
