/*
 * Stores a random integer in a named dialogue variable, drawn from the game's random source with
 * the first argument as the bound. Verify checks only the argument count and that the bound parses
 * as an int.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadRandomNumberDialogueCommand : IDialogueCommandBuilder {
        public string Kind {
            get { return "loadRandomNumber"; }
        }

        public IEnumerable<Timestep> Execute(string[] bits, IDialogueCommandsApi api) {
            // The usage text calls this bound exclusive, so "loadRandomNumber 3 $roll" is meant to
            // store 0, 1 or 2.
            var maxValue = int.Parse(bits[1]);
            var random = GameContext.RandomSource.Next(maxValue);
            var variable = bits[2];
            api.SetDialogueVariable(variable, new Yarn.Value(random));
            yield break;
        }

        public void Verify(string[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) {
                throw new Exception("Incorrect number of arguments for loadRandomNumber. Needs: maxValueExclusive, variablename.");
            }
            int val;
            if (!int.TryParse(bits[1], out val)) {
                throw new Exception("Unable to parse the first argument as an int. Was: " + bits[1]);
            }
        }
    }
}
