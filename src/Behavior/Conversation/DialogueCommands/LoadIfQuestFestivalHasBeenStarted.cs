/*
 * Two festival dialogue commands that use the speaker's facade. One writes the facade's
 * IsQuestFestivalActive result for a festival code into a Yarn variable. The other starts the
 * festival only when HasQuestFestivalStarted reports false.
 */
using System;
using System.Collections.Generic;
using Plukit.Base;
using Yarn;

namespace Dornenor.Behavior.Conversation.DialogueCommands {
    public class LoadIfQuestFestivalHasBeenStartedCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "loadIfQuestFestivalHasBeenStarted";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // The variable receives the active check, not the started check that
            // loadIfQuestFestivalIsOn uses.
            api.SetDialogueVariable(bits[2], new Value(api.Speaker.GetFacade().IsQuestFestivalActive(bits[1])), false);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 3) throw new Exception("Incorrect number of arguments for loadIfQuestFestivalHasBeenStarted. Needs: Festival Code, variable.");
            if (!bits[2].StartsWith("$")) throw new Exception("The first argument must be a variable (Starts with $). Was: " + bits[2]);
        }
    }

    public class ForceStartFestivalIfNotStartedCommand : IDialogueCommandBuilder {
        public string Kind {
            get {
                return "forceStartFestivalIfNotStarted";
            }
        }

        public IEnumerable<Timestep> Execute(String[] bits, IDialogueCommandsApi api) {
            // The result of TryStartQuestFestival is discarded, so a failed start is silent here,
            // unlike startQuestFestival, which logs it.
            if (!api.Speaker.GetFacade().HasQuestFestivalStarted(bits[1])) api.Speaker.GetFacade().TryStartQuestFestival(bits[1]);
            yield break;
        }

        public void Verify(String[] bits, Yarn.Dialogue dialogue) {
            if (bits.Length < 2) throw new Exception("Incorrect number of arguments for forceStartFestivalIfNotStarted. Needs: Festival Code.");
        }
    }
}
