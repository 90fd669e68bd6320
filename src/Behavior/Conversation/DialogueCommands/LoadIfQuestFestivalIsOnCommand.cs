/*
 * Dialogue command that stores in a Yarn variable whether the speaker's facade reports the given
 * festival as started, using the same HasQuestFestivalStarted check as branchIfQuestFestivalOn.
 * Verify needs three parts and a variable argument that begins with $.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadIfQuestFestivalIsOnCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "loadIfQuestFestivalIsOn";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            api.SetDialogueVariable(bits[2], new Value(api.Speaker.GetFacade().HasQuestFestivalStarted(bits[1])), false);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for loadIfQuestFestivalIsOn. Needs: Festival Code, variable.");
            if (!bits[2].StartsWith("$")) throw new Exception("The first argument must be a variable (Starts with $). Was: " + bits[2]);
        }
    }
}
